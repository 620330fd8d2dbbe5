/*
 * Record whose values change only by copying it with a with-expression; Available and Target are
 * computed on each read rather than stored.
 */
using System;
using System.Collections.Generic;

namespace Ixvidor.Updater;

public sealed record UpdateState(UpdateRelease? Prepared, UpdateStage Stage, int Progress, bool ConfirmingExit, Exception? Failure)
{
    public static UpdateState Empty { get; } = new(null, UpdateStage.Idle, 0, false, null);
    /// <summary>
    /// Null when there is no check result or the result carries no update.
    /// </summary>
    public UpdateRelease? Available { get => CheckResult?.Update; }
    public UpdateRelease? Preparing { get; init; }
    /// <summary>
    /// Picks the release being prepared first, then the prepared one, then the one from the last
    /// check, so it is null only when all three are null.
    /// </summary>
    public UpdateRelease? Target { get => Preparing ?? Prepared ?? Available; }
    public bool? PreparedCanRestart { get; init; }
    public bool HistoryLoading { get; init; }
    public Exception? HistoryFailure { get; init; }
    public bool NotifyUpdates { get; init; } = true;
    public bool StartupChecking { get; init; }
    public bool StartupBlocked { get; init; }
    public DateTimeOffset? LastCheckAttempt { get; init; }
    public UpdateCheckResult? CheckResult { get; init; }
    public string? Channel { get; init; }
    public IReadOnlyList<string> Channels { get; init; } = Array.Empty<string>();
    public string? UnavailableReason { get; init; }
}
