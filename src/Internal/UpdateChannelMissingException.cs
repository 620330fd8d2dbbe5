/*
 * Defines an InvalidOperationException whose message is built from the channel name and feed URI,
 * marking a feed that lacks this platform's channel binary.
 */
using System;

namespace Ixvidor.Updater.Internal;

/// <summary>
/// Thrown when an update feed is missing the exact channel binary needed for the
/// running platform/architecture.
/// </summary>
internal sealed class UpdateChannelMissingException(string channel, Uri feedUri)
    : InvalidOperationException(
        $"The '{channel}' update channel for this platform is unavailable in the development release feed at {feedUri}. " +
        "The manual release channel has been left disabled so the installed app can be corrected for the next update check.")
{
    /// <summary>
    /// Holds the constructor's channel argument unchanged, so handlers can read it without parsing
    /// the message.
    /// </summary>
    internal string Channel { get; } = channel;
}
