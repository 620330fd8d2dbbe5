namespace Ixvidor.Updater;

public enum UpdateCheckStatus {
    UpdateAvailable,
    NoUpdateAvailable,
    Current,
    InstalledNewer,
    NoRelease
}

/// <summary>
/// One check's answer: Latest is the newest release of the channel, Update the one offered for
/// installation, and IsRequired whether it must be installed before the app is used.
/// </summary>
public sealed class UpdateCheckResult(UpdateCheckStatus status, UpdateRelease? update, UpdateRelease? latest, bool isRequired) {
    public UpdateCheckStatus Status { get; } = status;
    public UpdateRelease? Update { get; } = update;
    public UpdateRelease? Latest { get; } = latest;
    public bool IsRequired { get; } = isRequired;
}
