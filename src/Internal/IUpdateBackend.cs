/*
 * Contract an update backend implements to check for, prepare and install releases; optional
 * members have defaults, so a minimal backend supplies only install capability, checking,
 * preparation, prepared-update support and its current version.
 */
namespace Ixvidor.Updater.Internal;

internal interface IUpdateBackend
{
    bool CanInstallUpdates { get; }
    /// <summary>
    /// Defaults to the install capability, so a backend that cannot install also reports it cannot
    /// check unless it overrides this.
    /// </summary>
    bool CanCheckForUpdates => CanInstallUpdates;
    string? UnavailableReason => null;
    Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken);
    Task<IPreparedUpdate> PrepareAsync(UpdateRelease release, IProgress<int>? progress, CancellationToken cancellationToken);
    bool SupportsPrepared(UpdateRelease release, UpdateCheckResult previous, UpdateCheckResult current);
    string CurrentVersion { get; }
    string? Channel => null;
    Task<IReadOnlyList<string>> GetChannelsAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<string>>([]);
    /// <summary>
    /// The default throws NotSupportedException, matching the default GetChannelsAsync that returns
    /// an empty list.
    /// </summary>
    void SelectChannel(string channel) => throw new NotSupportedException("This backend does not support channel selection.");
    Task<UpdateHistoryPage?> GetHistoryAsync(int offset, CancellationToken cancellationToken) => Task.FromResult<UpdateHistoryPage?>(null);
}
