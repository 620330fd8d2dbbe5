/*
 * Record pairing a release channel's identifier with its user-facing display name.
 */
namespace Ixvidor.Updater;

public sealed record UpdateChannel(string Id, string DisplayName);
