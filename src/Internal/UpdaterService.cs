/*
 * Coordinates update checks, release-history reads, channel switching, preparation of update
 * material and its hand-off to application shutdown, with all mutable state guarded by one lock
 * and backend calls serialized by a semaphore. Public entry points validate and claim a slot under
 * the lock, then RunAsync executes the work, waits for cancellation callbacks to settle and
 * publishes the outcome. AcceptAsync is the single point where a finished backend result becomes
 * visible, and it refuses once the operation is cancelled or stopping has begun. Install requests
 * prepare material and ask the shutdown coordinator to exit, and the material passes to the exit
 * action when PrepareExit and an accepted CompleteExit run. A background loop checks once the
 * desktop is ready and then at the check interval, and stopping cancels pending work and waits for
 * every settlement.
 */
using Confio;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using Ixvidor.Avalonia;

namespace Ixvidor.Updater.Internal;

// Owns automatic checks, direct installation, and scheduled installation as one local-operation state machine.
internal sealed class UpdaterService : IUpdater, INotifyPropertyChanged, IHostedService, IApplicationExitParticipant, IAsyncDisposable
{
    /// <summary>
    /// Minimum spacing between automatic checks, measured from the last recorded attempt, which can
    /// come from a manual check, an automatic check or a channel switch.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(2);

    private readonly IUpdateBackend _backend;
    private readonly IApplicationShutdown _shutdown;
    private readonly ISettings<UpdatePreferences>? _preferences;
    private readonly IDisposable? _preferenceSubscription;
    private readonly Func<CancellationToken, Task>? _waitForDesktop;
    private readonly TimeProvider _clock;
    private readonly ILogger<UpdaterService>? _logger;
    /// <summary>
    /// Guards every mutable field below; it is a reentrant Monitor lock, so CheckAsync can be
    /// started while the automatic loop already holds it.
    /// </summary>
    private readonly object _gate = new();
    private readonly CancellationTokenRegistration _hostStopping;
    /// <summary>
    /// Serializes calls into the backend so a check, a history read and a preparation never run
    /// against it concurrently; preparation keeps it until discarded or unaccepted material has
    /// been disposed.
    /// </summary>
    private readonly SemaphoreSlim _backendAccess = new(1, 1);
    /// <summary>
    /// Cancelled by stopping; it ends the automatic loop and shared channel-catalog reads, which
    /// follow no single caller's token.
    /// </summary>
    private readonly CancellationTokenSource _automaticCancellation = new();
    /// <summary>
    /// The one active local operation; while it is non-null, other operations are refused and the
    /// automatic check skips its round.
    /// </summary>
    private Operation? _operation;
    // Channel changes cancel the one running history read.
    private Operation? _history;
    /// <summary>
    /// Shared in-flight channel read; concurrent GetChannelsAsync callers await the same task while
    /// it runs.
    /// </summary>
    private Task<IReadOnlyList<string>>? _catalogRead;
    /// <summary>
    /// Last history failure shown in State; a read cancelled through its own token leaves it null
    /// unless a cancellation callback failed.
    /// </summary>
    private Exception? _historyFailure;
    /// <summary>
    /// True between PrepareExit and CompleteExit; while set, failed or declined install requests
    /// leave _confirmingExit alone so the pending exit decision stays visible.
    /// </summary>
    private bool _exitPreparationEntered;
    /// <summary>
    /// The material the backend produced and the release it belongs to; this service disposes it
    /// unless an accepted CompleteExit hands it to an exit action.
    /// </summary>
    private Prepared? _prepared;
    /// <summary>
    /// Release being prepared, exposed in State before any progress arrives; RunAsync clears it
    /// when the operation ends.
    /// </summary>
    private UpdateRelease? _preparing;
    /// <summary>
    /// Release to install on exit; it must be the prepared release by reference, and every discard
    /// of the prepared material clears it too.
    /// </summary>
    private UpdateRelease? _scheduled;
    /// <summary>
    /// Set while an exit is being confirmed or an install request is ready to submit; it blocks new
    /// operations and makes RequestInstallAsync return false.
    /// </summary>
    private bool _confirmingExit;
    /// <summary>
    /// The current install request, explicit or created implicitly for a scheduled release; after
    /// release it stays here until VerifyRunning or the automatic loop sees its Submitted task
    /// complete and clears it.
    /// </summary>
    private ApplyRequest? _request;
    /// <summary>
    /// Set once by BeginStopping; non-null means no new work is accepted and AcceptAsync rejects
    /// results.
    /// </summary>
    private Task? _stopTask;
    private UpdateStage _stage;
    /// <summary>
    /// Preparation percentage: 0 to 99 while the backend reports, 100 only once material has been
    /// accepted.
    /// </summary>
    private int _progress;
    private Exception? _failure;
    private UpdateCheckResult? _checkResult;
    private Task? _automaticChecks;
    /// <summary>
    /// Null until the first check or channel switch, which makes the automatic loop check as soon
    /// as the desktop is ready.
    /// </summary>
    private DateTimeOffset? _lastCheckAttempt;
    /// <summary>
    /// Lasts until the first check result is accepted or any operation finishes; history reads are
    /// refused meanwhile.
    /// </summary>
    private bool _startupChecking;
    /// <summary>
    /// Set only by the startup check when its result is required; later checks can clear it but
    /// never set it.
    /// </summary>
    private bool _startupBlocked;
    /// <summary>
    /// Local notification choice, reported only when no preference store is supplied.
    /// </summary>
    private bool _notifyUpdates = true;
    /// <summary>
    /// Last channel catalog read; empty until a GetChannelsAsync read completes.
    /// </summary>
    private IReadOnlyList<string> _channels = [];

    public UpdaterService(
        IUpdateBackend backend,
        IApplicationShutdown shutdown,
        IHostApplicationLifetime lifetime,
        ISettings<UpdatePreferences>? preferences = null,
        Func<CancellationToken, Task>? waitForDesktop = null,
        TimeProvider? clock = null,
        ILogger<UpdaterService>? logger = null)
    {
        _backend = backend;
        _shutdown = shutdown;
        _preferences = preferences;
        // Preference changes can change State.NotifyUpdates, so each change raises a State
        // notification.
        _preferenceSubscription = preferences?.OnChange(_ => NotifyStateChanged());
        _waitForDesktop = waitForDesktop;
        _clock = clock ?? TimeProvider.System;
        _logger = logger;
        // Startup checking is announced only when the automatic loop can run (a desktop wait
        // exists) and the backend can install updates.
        _startupChecking = waitForDesktop is not null && backend.CanInstallUpdates;
        // Host shutdown starts stopping even before StopAsync is called; UnsafeRegister skips
        // capturing the execution context, and DisposeAsync disposes this registration.
        _hostStopping = lifetime.ApplicationStopping.UnsafeRegister(
            static state => ((UpdaterService)state!).BeginStopping(), this);
    }

    public bool CanInstallUpdates => _backend.CanInstallUpdates;
    public bool CanCheckForUpdates => _backend.CanCheckForUpdates;
    public string CurrentVersion => _backend.CurrentVersion;

    public UpdateRelease? ScheduledRelease
    {
        get { lock (_gate) return _scheduled; }
    }

    public UpdateState State
    {
        get
        {
            // Builds one consistent snapshot under the lock; the stored NotifyUpdates preference
            // wins over the local field when a store exists.
            lock (_gate)
                return new(_prepared?.Release, _stage, _progress, _confirmingExit, _failure) {
                    CheckResult = _checkResult, Preparing = _preparing, Channel = _backend.Channel, Channels = _channels,
                    UnavailableReason = _backend.UnavailableReason, StartupChecking = _startupChecking, StartupBlocked = _startupBlocked,
                    PreparedCanRestart = _prepared?.Material.CanRestart, LastCheckAttempt = _lastCheckAttempt,
                    HistoryLoading = _history is not null, HistoryFailure = _historyFailure,
                    NotifyUpdates = _preferences?.Read().NotifyUpdates ?? _notifyUpdates
                };
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Task<UpdateHistoryPage> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        Operation operation;
        // Requires no running operation or exit confirmation; a running history read itself blocks
        // only another history read and the automatic check, not other operations.
        lock (_gate) { VerifyCanOperate(cancellationToken);
            if (_startupChecking)
                throw new InvalidOperationException("The startup update check has not finished.");
            if (_history is not null)
                throw new InvalidOperationException("A release history request is already running.");
            // Clearing the earlier failure here lets State show loading without a stale error.
            operation = _history = new(); _historyFailure = null; }
        return ReadHistoryAsync(operation, offset, cancellationToken);
    }

    private async Task<UpdateHistoryPage> ReadHistoryAsync(Operation operation, int offset, CancellationToken caller)
    {
        operation.CallerToken = caller;
        // Caller cancellation is forwarded through Cancel to the read's own token source, so it
        // has no effect once the read starts finishing.
        operation.Caller = caller.UnsafeRegister(_ => Cancel(operation), null);
        UpdateHistoryPage? page = null;
        Exception? failure = null, finish;
        try
        {
            NotifyStateChanged(); var token = operation.Cancellation.Token;
            await _backendAccess.WaitAsync(token);
            try { page = await _backend.GetHistoryAsync(offset, token); }
            finally { _backendAccess.Release(); }
            // An empty acceptance still rejects a page that arrives after cancellation or after
            // stopping began, turning it into an OperationCanceledException.
            await AcceptAsync(operation, () => { });
        }
        catch (Exception error) { failure = error; }
        // Waits for the caller registration and any cancel callbacks and returns their failure
        // instead of throwing; if AcceptAsync already threw it, the same exception object comes
        // back, which the reference check below uses to avoid reporting it twice.
        finish = await FinishCancellationAsync(operation);
        var stopping = operation.Cancellation.IsCancellationRequested;
        operation.Cancellation.Dispose();
        // A cancellation through the read's own token is not recorded as a failure: a channel
        // switch cancels the read, failure is an OperationCanceledException, finish is null, so
        // _historyFailure stays null. Any other failure is recorded, falling back to a callback
        // failure.
        lock (_gate) { _history = null; _historyFailure = failure is OperationCanceledException && stopping ? finish : failure ?? finish; }
        // CancelHistoryAsync and BeginStopping wait on Settled, so it completes only after
        // _history has been cleared.
        CompleteSettlement(operation.Settled, finish);
        NotifyStateChanged();
        // A callback failure distinct from the read's own outcome is thrown alone or combined with
        // it; otherwise the read's failure is rethrown with its original stack trace.
        if (finish is not null && !ReferenceEquals(finish, failure))
            throw failure is null ? finish : new AggregateException(failure, finish);
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return page!;
    }

    public Task<IReadOnlyList<string>> GetChannelsAsync(CancellationToken cancellationToken = default)
    {
        Task<IReadOnlyList<string>> read;
        lock (_gate) { VerifyRunning(cancellationToken);
            if (_backend.Channel is null)
                throw new NotSupportedException("This updater does not provide channels.");
            read = _catalogRead;
            // A new catalog read starts only when none is running, and it follows stopping rather
            // than the caller.
            if (read is null || read.IsCompleted) _catalogRead = ReadCatalogAsync(_automaticCancellation.Token);
            // Each caller's token only abandons that caller's wait; the shared read keeps running
            // for others.
            read = _catalogRead.WaitAsync(cancellationToken); }
        return read;
    }

    private async Task<IReadOnlyList<string>> ReadCatalogAsync(CancellationToken stopping)
    {
        // Copies the backend sequence into a read-only array so the published list cannot change
        // afterwards.
        var result = (await _backend.GetChannelsAsync(stopping)).ToArray().AsReadOnly();
        // Checked under the lock so a read that completes after stopping began faults instead of
        // publishing channels.
        lock (_gate) { stopping.ThrowIfCancellationRequested(); _channels = result; }
        NotifyStateChanged();
        return result;
    }

    public Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        Operation operation;
        lock (_gate)
        {
            VerifyCanOperate(cancellationToken);
            // Stage and attempt time are set before running, so State and the automatic loop's
            // interval reflect the check at once.
            operation = _operation = new(); _stage = UpdateStage.Checking;
            _lastCheckAttempt = _clock.GetUtcNow();
            _failure = null;
        }
        return RunAsync(operation, token => CheckCoreAsync(operation, token), cancellationToken);
    }

    private async Task<UpdateCheckResult> CheckCoreAsync(Operation operation, CancellationToken token)
    {
        UpdateCheckResult result;
        await _backendAccess.WaitAsync(token);
        try { result = await _backend.CheckAsync(token); }
        finally { _backendAccess.Release(); }
        // Links the offered release to the result that produced it; VerifyRelease requires this
        // link before the release can be prepared or installed.
        if (result.Update is { } candidate) candidate.CheckResult = result;
        Prepared? invalidated = null;
        await AcceptAsync(operation, () =>
        {
            // Existing material is judged against both the previous and the new result, before the
            // new result replaces the old one.
            var supported = _prepared is null || _backend.SupportsPrepared(_prepared.Release, _checkResult, result);
            _checkResult = result;
            // Only the startup check can set the block; later a non-required result clears it and
            // a required one leaves it as is. Startup required gives blocked; later not required
            // gives unblocked; a later required result keeps it unblocked.
            if (_startupChecking) _startupBlocked = result.IsRequired;
            else if (!result.IsRequired) _startupBlocked = false;
            _startupChecking = false;
            // Incompatible material is detached under the lock and disposed after leaving it, so
            // state never points at disposed material.
            if (!supported)
            {
                invalidated = _prepared;
                _prepared = null;
                _scheduled = null;
                _progress = 0;
            }
        });
        if (invalidated is not null)
        {
            NotifyScheduledReleaseChanged();
            await DisposePreparedAsync(operation, invalidated.Material);
        }
        return result;
    }

    public Task SetNotificationsEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        Operation operation;
        lock (_gate)
        {
            // Only VerifyIdle is used, so notifications can be changed even where checks are
            // unavailable; it still refuses while anything else runs.
            VerifyIdle(cancellationToken);
            operation = _operation = new();
            _stage = UpdateStage.SavingPreferences;
            _failure = null;
        }
        return RunAsync(operation, async token =>
        {
            if (_preferences is not null)
                await _preferences.UpdateAsync(value => value.NotifyUpdates = enabled, token);
            // With a store the value is already persisted, so the local field is updated even if
            // cancelled; without a store, cancellation or stopping discards the change.
            await AcceptAsync(operation, () => _notifyUpdates = enabled, honorCancellation: _preferences is null);
            return true;
        }, cancellationToken);
    }

    public Task SwitchChannelAsync(string channel, bool discardPrepared = false, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        Operation operation;
        lock (_gate)
        {
            VerifyCanOperate(cancellationToken);
            // When installation is possible and the current channel has a required update,
            // switching is refused so that update is taken first.
            if (CanInstallUpdates && _checkResult?.IsRequired == true)
                throw new InvalidOperationException("Update the current channel before switching channels.");
            if (_backend.Channel is null || _preferences is null)
                throw new NotSupportedException("This updater does not support persistent channel selection.");
            // The same channel, compared ordinally, completes at once without starting an
            // operation.
            if (string.Equals(_backend.Channel, channel, StringComparison.Ordinal)) return Task.CompletedTask;
            // A switch discards prepared and scheduled material, so the caller must confirm with
            // discardPrepared.
            if ((_prepared is not null || _scheduled is not null) && !discardPrepared)
                throw new InvalidOperationException("Confirm discarding the prepared update before changing channels.");
            operation = _operation = new();
            // Recording the attempt here also postpones the next automatic check, since the switch
            // ends with a check.
            _stage = UpdateStage.SwitchingChannel; _lastCheckAttempt = _clock.GetUtcNow(); _failure = null;
        }
        return RunAsync(operation, async token =>
        {
            bool known;
            // The cached catalog is consulted first; the catalog is read only when the name is
            // missing from it.
            lock (_gate) known = _channels.Contains(channel, StringComparer.Ordinal);
            if (!known)
            {
                var choices = await GetChannelsAsync(token);
                known = choices.Contains(channel, StringComparer.Ordinal);
            }
            if (!known)
                throw new ArgumentException("Select a channel from the current directory.", nameof(channel));
            // A running history read belongs to the old channel, so it is cancelled and awaited
            // before anything changes.
            await CancelHistoryAsync();
            // The choice is persisted before the backend switches, so a failed save leaves the
            // backend on the old channel.
            await _preferences!.UpdateAsync(value => value.Channel = channel, token);
            Prepared? invalidated;
            lock (_gate)
            {
                // Backend channel, prepared material, schedule, check result and history error
                // change together under the lock, so no State snapshot mixes two channels.
                _backend.SelectChannel(channel);
                invalidated = _prepared;
                _prepared = null; _scheduled = null; _checkResult = null;
                _historyFailure = null;
                _progress = 0;
            }
            NotifyScheduledReleaseChanged();
            if (invalidated is not null) await DisposePreparedAsync(operation, invalidated.Material);
            // Checked after disposal so a cancellation during cleanup does not start the new
            // check; the check's result on the new channel completes the task.
            token.ThrowIfCancellationRequested();
            return await CheckCoreAsync(operation, token);
        }, cancellationToken);
    }

    private async Task CancelHistoryAsync()
    {
        Task read;
        // Cancel only requests cancellation; awaiting Settled waits until ReadHistoryAsync has
        // cleared _history, and it rethrows a callback failure recorded there.
        lock (_gate) { if (_history is not { } operation) return; Cancel(operation); read = operation.Settled.Task; }
        await read;
    }

    public Task PrepareAsync(UpdateRelease release, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        Operation operation;
        lock (_gate)
        {
            VerifyCanOperate(cancellationToken);
            VerifyRelease(release);
            operation = _operation = new(); _stage = UpdateStage.Preparing; _preparing = release;
            _failure = null;
        }
        return RunAsync(operation, async token => { await PrepareCoreAsync(operation, release, progress, token); return true; }, cancellationToken);
    }

    private async Task PrepareCoreAsync(Operation operation, UpdateRelease release, IProgress<int>? progress, CancellationToken token)
    {
        // The backend slot is held across discarding old material, preparing and disposing
        // unaccepted material; the innermost finally releases it on every path.
        await _backendAccess.WaitAsync(token);
        IPreparedUpdate? prepared = null;
        Exception? failure = null;
        try
        {
            token.ThrowIfCancellationRequested();
            Prepared? invalidated;
            lock (_gate)
            {
                // Old material is dropped before preparing, so a failed preparation leaves nothing
                // prepared rather than the previous release.
                invalidated = _prepared;
                _prepared = null; _scheduled = null;
                _progress = 0;
            }
            NotifyScheduledReleaseChanged();
            if (invalidated is not null)
                await DisposePreparedAsync(operation, invalidated.Material);
            prepared = await _backend.PrepareAsync(release, new PreparationProgress(this, operation, progress), token);
            // The caller's observer hears 100 here, while State reaches 100 only if acceptance
            // succeeds.
            progress?.Report(100);
            await AcceptAsync(operation, () =>
            {
                _prepared = new(release, prepared); _progress = 100;
            });
            // Ownership moved into _prepared; nulling the local keeps the finally block from
            // disposing accepted material.
            prepared = null;
        }
        catch (Exception error) { failure = error; throw; }
        finally
        {
            try
            {
                // Material that AcceptAsync rejected, for example because stopping began, is
                // disposed here; a disposal error after an earlier failure becomes an
                // AggregateException of both.
                if (prepared is not null) await DisposePreparedAsync(operation, prepared);
            }
            catch (Exception cleanup) when (failure is not null)
            {
                throw new AggregateException(failure, cleanup);
            }
            finally { _backendAccess.Release(); }

        }
    }

    // Provider progress mutates updater state.
    private sealed class PreparationProgress(UpdaterService owner, Operation operation, IProgress<int>? observer) : IProgress<int>
    {
        /// <summary>
        /// Wraps the caller's observer and feeds backend progress into State for the current
        /// operation only.
        /// </summary>
        public void Report(int value)
        {
            bool changed;
            lock (owner._gate)
            {
                // Reports from an operation that is no longer current or is finishing are dropped
                // entirely, including for the caller's observer.
                if (!ReferenceEquals(owner._operation, operation) || operation.Finishing) return;
                // A report of 120 shows 99 and -3 shows 0, leaving 100 for accepted material; the
                // observer still receives the raw value.
                var clamped = Math.Clamp(value, 0, 99);
                changed = owner._progress != clamped;
                if (changed) owner._progress = clamped;
            }
            // Raised outside the lock, and only when the clamped value actually changed.
            if (changed) owner.NotifyStateChanged();
            observer?.Report(value);
        }
    }

    public Task ScheduleInstallOnExitAsync(UpdateRelease release, CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            VerifyCanOperate(cancellationToken);
            VerifyRelease(release);
            // Only the currently prepared release, compared by reference, can be scheduled;
            // scheduling it again returns without a notification.
            if (!ReferenceEquals(_prepared?.Release, release))
                throw new InvalidOperationException("Prepare the requested update before scheduling installation.");
            if (ReferenceEquals(_scheduled, release)) return Task.CompletedTask;
            _scheduled = release;
        }
        NotifyScheduledReleaseChanged();
        return Task.CompletedTask;
    }

    public Task CancelScheduledInstallAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            VerifyCanOperate(cancellationToken);
            if (_scheduled is null) return Task.CompletedTask;
            _scheduled = null;
        }
        NotifyScheduledReleaseChanged();
        return Task.CompletedTask;
    }

    public IApplicationExitAction? PrepareExit(bool hasExitAction)
    {
        IApplicationExitAction? implicitAction = null;
        lock (_gate)
        {
            // Marks the exit decision as pending, so until CompleteExit failed install requests
            // leave _confirmingExit set.
            _exitPreparationEntered = true;
            _confirmingExit = true;
            // When the shutdown already has an exit action, a request that finished preparation
            // joins as participant so an accepted CompleteExit hands it the material.
            if (hasExitAction && _request is { ReadyToSubmit: true } and var request)
                request.Participating = true;
            // Without any exit action, an idle service with a scheduled release creates an
            // already-submitted, non-restarting request and returns it for the exit to run.
            if (!hasExitAction && _operation is null && _scheduled is { } release)
            {
                _request = new(release, false, scheduled: true) { Participating = true };
                _request.Submitted.SetResult(true);
                _request.Settled.SetResult();
                implicitAction = _request;
            }
        }
        NotifyStateChanged();
        return implicitAction;
    }

    public void CompleteExit(bool accepted)
    {
        bool notifyScheduled;
        lock (_gate)
        {
            _exitPreparationEntered = false;
            // A rejected exit clears _confirmingExit so new operations can start; an accepted one
            // keeps it set.
            _confirmingExit = accepted;
            // A participating request that has not been released takes the prepared material, and
            // _prepared is cleared so DisposeAsync leaves it to the exit action.
            if (accepted && _request is { IsReleased: false, Participating: true } request)
            {
                request.Material = _prepared!.Material;
                _prepared = null;
            }
            notifyScheduled = accepted && _scheduled is not null;
            // Accepting an exit consumes the schedule.
            if (accepted) _scheduled = null;
        }
        if (notifyScheduled) NotifyScheduledReleaseChanged();
        NotifyStateChanged();
    }

    private void NotifyScheduledReleaseChanged()
    {
        // ScheduledRelease is raised first, then State, which also includes schedule-related
        // values.
        PropertyChanged?.Invoke(this, new(nameof(ScheduledRelease)));
        NotifyStateChanged();
    }

    private void NotifyStateChanged() => PropertyChanged?.Invoke(this, new(nameof(State)));

    public Task<bool> RequestInstallAsync(UpdateRelease release, bool restart = true, CancellationToken cancellationToken = default)
    {
        ApplyRequest request;
        Operation operation;
        bool prepareFirst;
        lock (_gate)
        {
            // VerifyRunning rather than VerifyCanOperate, so a repeated request for the same
            // target can join the pending one instead of failing.
            VerifyRunning(cancellationToken); VerifyRelease(release);
            if (_request is { } existing)
            {
                // A scheduled implicit request already owns the exit, so explicit requests get
                // false.
                if (existing.Scheduled) return Task.FromResult(false);
                // The same release and restart option return the same pending task; any other
                // combination conflicts.
                if (ReferenceEquals(existing.Release, release) && existing.Restart == restart) return existing.Submitted.Task;
                throw new InvalidOperationException("Another update target or restart option is already being confirmed.");
            }
            // An exit already being confirmed makes a new request return false without error.
            if (_confirmingExit) return Task.FromResult(false);
            if (_operation is not null) throw new InvalidOperationException("An update operation is already running.");
            request = _request = new(release, restart);
            operation = _operation = new();
            // Preparation is skipped when this release is already prepared; the stage then stays
            // Idle for the short acceptance step.
            prepareFirst = !ReferenceEquals(_prepared?.Release, release);
            _stage = prepareFirst ? UpdateStage.Preparing : UpdateStage.Idle;
            _preparing = prepareFirst ? release : null;
            _failure = null;
        }
        // Not awaited; results and failures reach the caller only through Submitted.
        _ = PrepareAndSubmitAsync(request, operation, prepareFirst, cancellationToken);
        return request.Submitted.Task;
    }

    private async Task PrepareAndSubmitAsync(ApplyRequest request, Operation operation, bool prepare, CancellationToken caller)
    {
        try
        {
            // RunAsync clears _operation before SubmitAsync runs, so while shutdown decides only
            // _request and _confirmingExit keep other work out.
            if (await RunAsync(operation, async token =>
            {
                // Without preparation, an empty acceptance still turns cancellation or stopping
                // into an OperationCanceledException.
                if (prepare) await PrepareCoreAsync(operation, request.Release, null, token);
                else await AcceptAsync(operation, () => { });
                lock (_gate)
                {
                    // An exit already being confirmed, or stopping, ends the request with false
                    // instead of an error.
                    if (_confirmingExit || _stopTask is not null) return false;
                    // A restart needs material able to restart; otherwise
                    // UpdateRestartUnavailableException is thrown and nothing is submitted.
                    if (request.Restart && !_prepared!.Material.CanRestart)
                        throw new UpdateRestartUnavailableException();
                    // ReadyToSubmit lets PrepareExit enlist this request, and _confirmingExit
                    // blocks other operations while shutdown is asked.
                    request.ReadyToSubmit = true;
                    _confirmingExit = true;
                    return true;
                }
            }, caller))
                await SubmitAsync(request, caller);
            else
            {
                // The request holds no material yet, so disposing only marks it released, which
                // lets VerifyRunning clear it later.
                await request.DisposeAsync();
                CompleteSettlement(request.Settled, null);
                request.Submitted.TrySetResult(false);
            }
        }
        catch (Exception error)
        {
            Exception? cleanup = null;
            try { await request.DisposeAsync(); } catch (Exception failure) { cleanup = failure; }
            // Unless PrepareExit has made an exit decision pending, the confirmation flag is
            // dropped so new operations can start.
            lock (_gate) { if (!_exitPreparationEntered) _confirmingExit = false; }
            CompleteSettlement(request.Settled, cleanup);
            if (cleanup is not null) error = new AggregateException(error, cleanup);
            // Cancellation surfaces as a cancelled Submitted task; other failures, combined with
            // any cleanup error, fault it.
            if (error is OperationCanceledException canceled) request.Submitted.TrySetCanceled(canceled.CancellationToken);
            else request.Submitted.TrySetException(error);
        }
    }

    private async Task SubmitAsync(ApplyRequest request, CancellationToken cancellationToken)
    {
        var submitted = false;
        Exception? failure = null, cleanup = null;
        try
        {
            NotifyStateChanged();
            cancellationToken.ThrowIfCancellationRequested();
            // True means the shutdown coordinator accepted this request as its exit action.
            submitted = await _shutdown.TryRequestShutdownAsync(request, cancellationToken);
        }
        catch (Exception error) { failure = error; }
        // A declined or failed submission releases the request and the confirmation flag; an
        // accepted one leaves both for PrepareExit and CompleteExit.
        if (!submitted)
        {
            try { await request.DisposeAsync(); }
            catch (Exception error) { cleanup = error; }
            lock (_gate) { if (!_exitPreparationEntered) _confirmingExit = false; }
            NotifyStateChanged();
        }
        // Settled completes on every path, so BeginStopping never waits on a request whose
        // submission is over.
        CompleteSettlement(request.Settled, cleanup);
        if (cleanup is not null) failure = failure is null ? cleanup : new AggregateException(failure, cleanup);
        // Submitted ends cancelled, faulted with any cleanup error combined, or with the
        // coordinator's answer.
        if (failure is OperationCanceledException canceled) request.Submitted.TrySetCanceled(canceled.CancellationToken);
        else if (failure is not null) request.Submitted.TrySetException(failure);
        else request.Submitted.TrySetResult(submitted);
    }

    private async Task<T> RunAsync<T>(Operation operation, Func<CancellationToken, Task<T>> execute, CancellationToken caller)
    {
        operation.CallerToken = caller;
        // Caller cancellation is routed to the operation's own source, so callers and
        // BeginStopping cancel the same token and the work sees only that token.
        operation.Caller = caller.UnsafeRegister(
            _ => Cancel(operation), null);
        T result = default!;
        Exception? failure = null;
        try
        {
            NotifyStateChanged();
            // A caller token already cancelled at registration runs Cancel immediately, and this
            // stops the work before it starts.
            operation.Cancellation.Token.ThrowIfCancellationRequested();
            result = await execute(operation.Cancellation.Token);
        }
        catch (Exception error) { failure = error; }

        // An exception already thrown by AcceptAsync returns as the same object and is not added
        // twice; a work failure plus a different callback failure becomes an AggregateException.
        var finish = await FinishCancellationAsync(operation);
        if (finish is not null && !ReferenceEquals(finish, failure))
            failure = failure is null ? finish : new AggregateException(failure, finish);
        // Disposed only after Finishing was set and callbacks settled, so no later Cancel reaches
        // the disposed source.
        operation.Cancellation.Dispose();
        lock (_gate)
        {
            _operation = null;
            _preparing = null;
            // The stage returns to Idle unless stopping began during the operation.
            _stage = _stopTask is null ? UpdateStage.Idle : UpdateStage.Stopping;
            _failure = failure;
            // Any finished operation ends the startup phase, even a failed one or a preference
            // save.
            _startupChecking = false;
        }
        // Settled carries only cleanup and callback errors, not the operation's own failure, so
        // waiters such as BeginStopping treat ordinary failures as settled.
        CompleteSettlement(operation.Settled, operation.CleanupFailure ?? finish);
        NotifyStateChanged();
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        return result;
    }

    private async Task AcceptAsync(Operation operation, Action accept, bool honorCancellation = true)
    {
        // Settling first sets Finishing, so afterwards neither callers nor stopping can cancel the
        // operation and progress reports are ignored; the check under the lock is then final.
        var finish = await FinishCancellationAsync(operation);
        if (finish is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(finish).Throw();
        lock (_gate)
        {
            // Stopping counts as cancellation too, so no result is published once BeginStopping
            // has run.
            if (honorCancellation && (operation.Cancellation.IsCancellationRequested || _stopTask is not null))
                throw new OperationCanceledException(operation.Cancellation.Token);
            accept();
        }
    }

    // Terminal operation status must not be published until caller and owned cancellation callbacks settle.
    private Task<Exception?> FinishCancellationAsync(Operation operation)
    {
        lock (_gate)
        {
            // AcceptAsync and RunAsync both call this; the second call gets the first call's task.
            if (operation.FinishTask is not null) return operation.FinishTask;
            // A caller cancellation whose callback has not run yet is applied here, before
            // Finishing turns Cancel into a no-op.
            if (operation.CallerToken.IsCancellationRequested) Cancel(operation);
            operation.Finishing = true;
            // Disposing the registration waits for a running callback, and failures from it or the
            // cancel task become the returned exception.
            return operation.FinishTask = SettleCancellationAsync(operation.Caller, operation.CancelTask ?? Task.CompletedTask);
        }
    }

    private static async Task DisposePreparedAsync(Operation operation, IPreparedUpdate material)
    {
        // Records the disposal failure so RunAsync settles the operation with it, and still throws
        // to the current step.
        try { await material.DisposeAsync(); }
        catch (Exception error) { operation.CleanupFailure = error; throw; }
    }

    private static async Task<Exception?> SettleCancellationAsync(CancellationTokenRegistration registration, Task cancellation)
    {
        Exception? error = null;
        // Both steps run even if the first fails; two failures are combined.
        try { await registration.DisposeAsync(); }
        catch (Exception failure) { error = failure; }
        try { await cancellation; }
        catch (Exception failure) { error = error is null ? failure : new AggregateException(error, failure); }
        return error;
    }

    private void VerifyRelease(UpdateRelease release)
    {
        if (!CanInstallUpdates) throw new InvalidOperationException("This deployment does not support preparing or installing updates.");
        ArgumentNullException.ThrowIfNull(release);
        if (!ReferenceEquals(release.Backend, _backend))
            throw new ArgumentException("The update release belongs to another updater.", nameof(release));
        if (release.SourceChannel != _backend.Channel)
            throw new ArgumentException("The update release belongs to a previous channel.", nameof(release));
        // Only a release that is the Update of its own check result is accepted; CheckCoreAsync
        // creates that link.
        if (!ReferenceEquals(release.CheckResult?.Update, release))
            throw new InvalidOperationException("The source did not authorize this release for installation.");
        // A release from an older check is still accepted if the backend says it meets the current
        // result.
        if (!ReferenceEquals(release.CheckResult, _checkResult))
        {
            if (_checkResult is { } snapshot && !_backend.SupportsPrepared(release, release.CheckResult, snapshot))
                throw new InvalidOperationException("The update release no longer meets the current support requirement.");
        }
    }

    private void VerifyRunning(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_stopTask is not null) throw new InvalidOperationException("The updater is stopping and cannot accept new operations.");
        if (!CanCheckForUpdates) throw new InvalidOperationException("The selected updater is unavailable in this deployment.");
        // Forgets a request that was released and whose outcome is known, and drops the
        // confirmation flag unless an exit decision is pending.
        if (_request is { IsReleased: true, Submitted.Task.IsCompleted: true })
        {
            _request = null;
            if (!_exitPreparationEntered)
                _confirmingExit = false;
        }
    }

    private void VerifyCanOperate(CancellationToken cancellationToken)
    {
        VerifyRunning(cancellationToken);
        VerifyIdle(cancellationToken);
    }

    private void VerifyIdle(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_stopTask is not null) throw new InvalidOperationException("The updater is stopping.");
        // A released request no longer counts as busy, but _confirmingExit still does.
        if (_operation is not null || _request is not null and not { IsReleased: true } || _confirmingExit)
            throw new InvalidOperationException("An update operation or shutdown confirmation is already in progress.");
    }

    private static void CompleteSettlement(TaskCompletionSource settled, Exception? failure)
    {
        // Reading Exception marks the faulted task as observed, so a Settled nobody awaits does
        // not raise the unobserved task exception event.
        if (failure is null) settled.TrySetResult();
        else { settled.TrySetException(failure); _ = settled.Task.Exception; }
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The loop starts once, only with a desktop wait and an available backend; StartAsync
        // returns without waiting for it.
        if (_waitForDesktop is not null && CanCheckForUpdates && _automaticChecks is null)
            _automaticChecks = RunAutomaticChecksAsync(_automaticCancellation.Token);
        return Task.CompletedTask;
    }

    private async Task RunAutomaticChecksAsync(CancellationToken token)
    {
        try
        {
            // No check runs before the desktop is ready; cancellation during this wait ends the
            // loop quietly.
            await _waitForDesktop!(token);
            while (!token.IsCancellationRequested)
            {
                Task<UpdateCheckResult>? check = null;
                TimeSpan wait;
                lock (_gate)
                {
                    // Same cleanup as VerifyRunning, since the loop may run when no caller does.
                    if (_request is { IsReleased: true, Submitted.Task.IsCompleted: true })
                    {
                        _request = null;
                        if (!_exitPreparationEntered)
                            _confirmingExit = false;
                    }
                    // Never checked gives MinValue plus interval minus now, far below zero, so the
                    // check runs now; a last attempt at 10:00 with now at 11:30 gives a 30-minute
                    // wait.
                    wait = (_lastCheckAttempt ?? DateTimeOffset.MinValue) + CheckInterval - _clock.GetUtcNow();
                    if (wait <= TimeSpan.Zero)
                    {
                        // A busy service skips this round and waits a full interval instead of
                        // retrying sooner.
                        if (_operation is null && _history is null && !_confirmingExit && _request is null && _stopTask is null)
                            check = CheckAsync(token);
                        wait = CheckInterval;
                    }
                }
                if (check is not null)
                {
                    // A failed check is logged and the loop continues; a cancellation caused by
                    // stopping ends the loop.
                    try { await check; }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
                    catch (Exception error) { _logger?.LogWarning(error, "Automatic update check failed."); }
                    // After a check the wait is recomputed from the attempt time that CheckAsync
                    // recorded.
                    continue;
                }
                // The injected TimeProvider drives the delay, so a substituted clock controls the
                // schedule.
                await Task.Delay(wait, _clock, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    /// <summary>
    /// The host's token is ignored; stopping always waits for every settlement.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => BeginStopping();

    private Task BeginStopping()
    {
        Task stop;
        bool notifyScheduled;
        lock (_gate)
        {
            // Calls from the host, StopAsync and DisposeAsync share the first stop task.
            if (_stopTask is not null) return _stopTask;
            _stage = UpdateStage.Stopping;
            var automaticCancellation = _automaticCancellation.CancelAsync();
            // An operation already finishing cannot be cancelled; its settlement is still awaited.
            if (_operation is { Finishing: false } operation) Cancel(operation);
            if (_history is { } history) Cancel(history);
            notifyScheduled = _scheduled is not null;
            // Stopping drops the schedule, so PrepareExit creates no implicit install afterwards.
            _scheduled = null;
            // Completes when the operation, request, history read, catalog read and automatic loop
            // have settled; a fault in any of them faults it.
            stop = _stopTask = Task.WhenAll(
                _operation?.Settled.Task ?? Task.CompletedTask,
                _request?.Settled.Task ?? Task.CompletedTask,
                _history?.Settled.Task ?? Task.CompletedTask,
                DrainCatalogAsync(_catalogRead), _automaticChecks ?? Task.CompletedTask, automaticCancellation);
        }
        if (notifyScheduled) NotifyScheduledReleaseChanged();
        else NotifyStateChanged();
        return stop;
    }

    private static async Task DrainCatalogAsync(Task? read)
    {
        // A catalog read cancelled or failed by stopping is awaited without throwing, so it cannot
        // fault the stop task.
        if (read is not null) await read.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
    }

    private void Cancel(Operation operation)
    {
        lock (_gate)
        {
            // The first Cancel starts cancellation and later calls reuse its task; once finishing,
            // nothing is cancelled.
            if (!operation.Finishing)
                operation.CancelTask ??= operation.Cancellation.CancelAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        List<Exception>? failures = null;
        // Each cleanup step runs even if an earlier one failed; one failure is rethrown as is,
        // several are aggregated.
        try { await BeginStopping(); }
        catch (Exception error) { (failures ??= []).Add(error); }
        try { _preferenceSubscription?.Dispose(); }
        catch (Exception error) { (failures ??= []).Add(error); }
        Prepared? prepared;
        // Material handed to an exit action was already removed from _prepared by CompleteExit, so
        // only material still owned here is disposed.
        lock (_gate) { prepared = _prepared; _prepared = null; }
        try { if (prepared is not null) await prepared.Material.DisposeAsync(); }
        catch (Exception error) { (failures ??= []).Add(error); }
        try { await _hostStopping.DisposeAsync(); }
        catch (Exception error) { (failures ??= []).Add(error); }
        _automaticCancellation.Dispose();
        _backendAccess.Dispose();
        if (failures is [var failure]) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        if (failures is not null) throw new AggregateException(failures);
    }

    private sealed record Prepared(UpdateRelease Release, IPreparedUpdate Material);

    /// <summary>
    /// Per-operation cancellation and settlement state; RunAsync or ReadHistoryAsync disposes its
    /// token source after settling.
    /// </summary>
    private sealed class Operation
    {
        public CancellationTokenSource Cancellation { get; } = new();
        /// <summary>
        /// Task of the first CancelAsync call; FinishCancellationAsync awaits it to surface
        /// callback failures.
        /// </summary>
        public Task? CancelTask { get; set; }
        /// <summary>
        /// Set when the result is being finalized; Cancel and progress reports then have no effect.
        /// </summary>
        public bool Finishing { get; set; }
        public CancellationTokenRegistration Caller { get; set; }
        public CancellationToken CallerToken { get; set; }
        /// <summary>
        /// Completes after shared state is cleared; it faults only with cleanup or callback errors.
        /// </summary>
        public TaskCompletionSource Settled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task<Exception?>? FinishTask { get; set; }
        /// <summary>
        /// Disposal failure of prepared material, used as the Settled error.
        /// </summary>
        public Exception? CleanupFailure { get; set; }
    }

    /// <summary>
    /// Exit action for one install request; it holds material only after an accepted CompleteExit
    /// and applies it with the requested restart option.
    /// </summary>
    private sealed class ApplyRequest(UpdateRelease release, bool restart, bool scheduled = false) : IApplicationExitAction, IAsyncDisposable
    {
        /// <summary>
        /// Becomes 1 in DisposeAsync; volatile access because IsReleased is read by other threads.
        /// </summary>
        private int _released;
        public UpdateRelease Release { get; } = release;
        public bool Restart { get; } = restart;
        public bool Scheduled { get; } = scheduled;
        /// <summary>
        /// Submitted answers RequestInstallAsync callers, while Settled tells stopping when the
        /// request needs no more waiting.
        /// </summary>
        public TaskCompletionSource<bool> Submitted { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Settled { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public IPreparedUpdate? Material { get; set; }
        public bool ReadyToSubmit { get; set; }
        public bool Participating { get; set; }
        public bool IsReleased => Volatile.Read(in _released) != 0;
        public ValueTask ExecuteAsync() => Material!.ApplyAsync(Restart);
        public async ValueTask DisposeAsync()
        {
            // The request counts as released even if disposing the material throws.
            try { if (Material is not null) await Material.DisposeAsync(); }
            finally { Volatile.Write(ref _released, 1); }
        }
    }
}
