/*
 * Declares the updater the view model drives. Because it inherits INotifyPropertyChanged, a view
 * model can follow State, the snapshot the tests read for Channel, Prepared, CheckResult and
 * StartupBlocked.
 */
using System.ComponentModel;

namespace Ixvidor.Updater;

/// <summary>
/// The updater the view model drives: checks, channel changes, preparation, installation now or on
/// exit, the notification preference and the release history.
/// </summary>
public interface IUpdater : INotifyPropertyChanged {
    bool CanInstallUpdates { get; }
    bool CanCheckForUpdates { get; }
    string CurrentVersion { get; }
    UpdateRelease? ScheduledRelease { get; }
    UpdateState State { get; }

    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// A returned page's NextOffset is the offset for the next call, and null means no older
    /// releases remain.
    /// </summary>
    Task<UpdateHistoryPage> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetChannelsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// discardPrepared defaults to false; in the tests, confirming a switch while an update is
    /// prepared leaves State.Prepared null.
    /// </summary>
    Task SwitchChannelAsync(string channel, bool discardPrepared = false, CancellationToken cancellationToken = default);
    Task SetNotificationsEnabledAsync(bool enabled, CancellationToken cancellationToken = default);
    Task PrepareAsync(UpdateRelease release, IProgress<int>? progress = null, CancellationToken cancellationToken = default);
    Task<bool> RequestInstallAsync(UpdateRelease release, bool restart = true, CancellationToken cancellationToken = default);
    Task ScheduleInstallOnExitAsync(UpdateRelease release, CancellationToken cancellationToken = default);
    Task CancelScheduledInstallAsync(CancellationToken cancellationToken = default);
}
