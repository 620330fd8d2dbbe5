/*
 * Presents an updater's state to an Avalonia view as commands and read-only properties that turn
 * that state into localized texts, release details, channel choices and paged history. The
 * operation commands wrap their calls in RunAsync, which turns exceptions into a feedback key
 * shown by Status and then refreshes. Property changes from the updater, the localization service
 * and several commands arrive in Changed. On the UI thread it refreshes at once. From other
 * threads it merges a refresh reason under a lock and posts one refresh to the dispatcher. Refresh
 * compares the new state with the last one seen: a change to Progress alone raises only Progress,
 * while any other change re-raises every derived property and re-evaluates every command's
 * CanExecute.
 */
using System.ComponentModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Ixvidor.Avalonia;
using Ixvidor.Updater.Internal;

namespace Ixvidor.Updater;

/// <summary>更新の確認、準備、適用を操作する ViewModel です。</summary>
public sealed partial class UpdateViewModel : ObservableObject, IDisposable {
    /// <summary>
    /// Reasons a refresh is needed, merged as bits. State means the updater's State changed and
    /// must be compared with the last seen state. Full re-raises all derived properties.
    /// ClearFeedback drops the command feedback key. ProgressChanged raises only Progress. None
    /// marks the refresh posted by Changed.
    /// </summary>
    [Flags]
    private enum RefreshReason {
        None = 0,
        State = 1,
        Full = 2,
        ClearFeedback = 4,
        ProgressChanged = 8
    }

    private readonly IUpdater _updater;
    private readonly ILocalizationService _texts;
    private readonly ILogger<UpdateViewModel> _logger;
    private readonly Dispatcher _dispatcher;
    private readonly IRelayCommand[] _commands;
    /// <summary>
    /// Guards _pending, _refreshQueued, _lastState and _lastScheduledRelease, which are touched
    /// from both Changed off the UI thread and Refresh on it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// State and scheduled release seen by the last Refresh; GetStateChanges compares against them
    /// to choose a progress-only or full refresh.
    /// </summary>
    private UpdateState? _lastState;
    private UpdateRelease? _lastScheduledRelease;
    /// <summary>
    /// Reasons collected from off-thread changes that the next Refresh drains and clears.
    /// </summary>
    private RefreshReason _pending;
    /// <summary>
    /// True while a posted refresh has not yet run, so a burst of off-thread changes posts only
    /// one.
    /// </summary>
    private bool _refreshQueued;
    private bool _restart = true;
    /// <summary>
    /// Localization key for the result of the last command; Status shows it when no stage, failure
    /// or startup condition takes priority.
    /// </summary>
    private string? _feedbackKey;
    /// <summary>
    /// Channel the user picked while a release was prepared or scheduled; it waits here until
    /// ConfirmChannelCommand or CancelChannelCommand resolves it.
    /// </summary>
    private string? _pendingChannel;
    private bool _catalogFailed;
    private IReadOnlyList<UpdateChannel> _channels = Array.Empty<UpdateChannel>();
    /// <summary>
    /// Channel and version pairs that have already opened the optional notice, so each available
    /// version opens it at most once per channel for this instance.
    /// </summary>
    private readonly HashSet<(string Channel, string Version)> _notified = [];
    private bool _noticeVisible;
    private string? _noticeVersion;
    /// <summary>
    /// Volatile because Changed reads it off the UI thread while Dispose sets it.
    /// </summary>
    private volatile bool _disposed;
    private string? _historyChannel;
    /// <summary>
    /// Incremented on each channel change so a history page still in flight for the old channel is
    /// dropped when it returns.
    /// </summary>
    private int _historyGeneration;
    /// <summary>
    /// Paging cursor: 0 means nothing loaded yet, a positive value is the next page's offset, and
    /// null means the end was reached or history is unsupported.
    /// </summary>
    private int? _nextHistoryOffset = 0;
    private IReadOnlyList<UpdateHistoryItem> _history = Array.Empty<UpdateHistoryItem>();
    private string? _historyError;
    private bool _historyExpanded;
    /// <summary>
    /// Set when the updater returns no page at all, which hides the history section.
    /// </summary>
    private bool _historyUnsupported;

    /// <summary>Avalonia の UI スレッド用の ViewModel を作成します。</summary>
    public UpdateViewModel(
        IUpdater updater,
        ILocalizationService texts,
        ILogger<UpdateViewModel> logger) : this(updater, texts, logger, Dispatcher.UIThread) {
    }

    /// <summary>
    /// Takes the dispatcher explicitly; the public constructor passes Avalonia's UI thread
    /// dispatcher.
    /// </summary>
    internal UpdateViewModel(
        IUpdater updater,
        ILocalizationService texts,
        ILogger<UpdateViewModel> logger,
        Dispatcher dispatcher) {
        _dispatcher = dispatcher;
        _updater = updater;
        _texts = texts;
        _logger = logger;
        // Starts from the current channel so the first Refresh does not see a channel change and
        // reset the history.
        _historyChannel = updater.State.Channel;
        CheckCommand = new AsyncRelayCommand(
            async ct => await RunAsync(async () => await _updater.CheckAsync(ct)), CanCheck);
        LoadChannelsCommand = new AsyncRelayCommand(LoadChannelsAsync, () => CanSelectChannel);
        SwitchChannelCommand = new AsyncRelayCommand<string?>(async (channel, ct) => await RunAsync(async () => {
            // The switch discards the prepared or scheduled release only when it is the confirmed
            // pending channel; a direct switch with nothing pending passes false. The pending
            // choice is cleared before awaiting so the confirmation UI closes at once.
            var discard = _pendingChannel == channel;
            _pendingChannel = null;
            await _updater.SwitchChannelAsync(channel!, discard, ct).ConfigureAwait(true);
        }), channel => CanSelectChannel && channel is not null);
        // Executes the switch with the pending id, which makes the switch body see a match and
        // pass discard as true.
        ConfirmChannelCommand = new RelayCommand(
            () => SwitchChannelCommand.Execute(_pendingChannel), () => CanCheck() && _pendingChannel is not null);
        // Clearing the pending id and refreshing makes SelectedChannel fall back to the updater's
        // current channel.
        CancelChannelCommand = new RelayCommand(() => {
            _pendingChannel = null;
            Refresh();
        }, () => _pendingChannel is not null);
        SwitchChannelCancelCommand = new RelayCommand(
            SwitchChannelCommand.Cancel, () => SwitchChannelCommand.CanBeCanceled);
        // Reads State.Available at execution time, so the download targets whatever candidate is
        // current when the button is pressed.
        DownloadCommand = new AsyncRelayCommand(
            async ct => await RunAsync(() => _updater.PrepareAsync(
                _updater.State.Available, cancellationToken: ct)),
            CanDownload);
        // Restarts only when the user asked for it and the prepared package allows it. A false
        // result means the updater declined to exit; the key set here survives because RunAsync
        // refreshes with preserveFeedback.
        ApplyCommand = new AsyncRelayCommand(
            async ct => await RunAsync(async () => {
                if (!await _updater.RequestInstallAsync(
                        _updater.State.Prepared, RestartAfterUpdate && CanRestartTarget, ct)) {
                    _feedbackKey = "Updater.ExitBusy";
                }
            }),
            CanApply);
        // Unlike ApplyCommand, this restarts whenever the target allows it, ignores
        // RestartAfterUpdate, and falls back to the available release when nothing is prepared.
        InstallCommand = new AsyncRelayCommand(
            async ct => await RunAsync(async () => {
                if (!await _updater.RequestInstallAsync(
                        _updater.State.Prepared ?? _updater.State.Available, CanRestartTarget, ct)) {
                    _feedbackKey = "Updater.ExitBusy";
                }
            }),
            () => _updater.CanInstallUpdates && CanCheck() && _updater.State.Target is not null);
        UpdateCancelCommand = new RelayCommand(InstallCommand.Cancel, () => InstallCommand.CanBeCanceled);
        // Hides only the optional notice; it is disabled for required updates because
        // IsNoticeVisible shows the required gate regardless of _noticeVisible.
        DismissNoticeCommand = new RelayCommand(() => {
            _noticeVisible = false;
            Refresh();
        }, () => !IsRequired);
        SaveNotificationPreferenceCommand = new AsyncRelayCommand<bool>(
            async (value, ct) => await RunAsync(
                () => _updater.SetNotificationsEnabledAsync(value, ct)), value => !IsBusy);
        LoadHistoryCommand = new AsyncRelayCommand(LoadHistoryAsync, () => CanBrowseHistory);
        // Shares CanApply with ApplyCommand, so scheduling is also blocked while a channel switch
        // awaits confirmation.
        ScheduleOnExitCommand = new AsyncRelayCommand(async () => await RunAsync(
            () => _updater.ScheduleInstallOnExitAsync(_updater.State.Prepared)),
            CanApply);
        CancelScheduledApplyCommand = new AsyncRelayCommand(async () => await RunAsync(
            () => _updater.CancelScheduledInstallAsync()),
            () => CanCheck() && _updater.ScheduledRelease is not null);
        CheckCancelCommand = new RelayCommand(CheckCommand.Cancel, () => CheckCommand.CanBeCanceled);
        DownloadCancelCommand = new RelayCommand(DownloadCommand.Cancel, () => DownloadCommand.CanBeCanceled);
        // Every command created above is listed once; Refresh calls NotifyCanExecuteChanged on
        // each, so a new command must be added here or its enabled state will go stale.
        _commands = [
            CheckCommand, DownloadCommand, ApplyCommand, ScheduleOnExitCommand,
            CancelScheduledApplyCommand, CheckCancelCommand, DownloadCancelCommand, LoadChannelsCommand,
            SwitchChannelCommand, ConfirmChannelCommand, CancelChannelCommand, SwitchChannelCancelCommand,
            InstallCommand, UpdateCancelCommand, DismissNoticeCommand, LoadHistoryCommand,
            SaveNotificationPreferenceCommand
        ];
        // Language changes and the running state of these commands both feed the derived texts and
        // CanCheck, so each raises a refresh; Dispose removes the same set of handlers.
        _updater.PropertyChanged += Changed;
        _texts.PropertyChanged += Changed;
        CheckCommand.PropertyChanged += Changed;
        DownloadCommand.PropertyChanged += Changed;
        SwitchChannelCommand.PropertyChanged += Changed;
        InstallCommand.PropertyChanged += Changed;
        LoadHistoryCommand.PropertyChanged += Changed;
        // Populates channels, notice and texts from the updater's state as it stands at
        // construction.
        Refresh();
    }

    /// <summary>更新操作を提供する Updater を取得します。</summary>
    public IUpdater Updates => _updater;

    /// <summary>最新版を確認するコマンドを取得します。</summary>
    public IAsyncRelayCommand CheckCommand { get; }

    /// <summary>確認可能なチャンネルを読み込むコマンドを取得します。</summary>
    public IAsyncRelayCommand LoadChannelsCommand { get; }

    /// <summary>チャンネルディレクトリの読み込みに失敗したかを取得します。</summary>
    public bool HasChannelError => _catalogFailed;

    /// <summary>チャンネル読み込み失敗時のエラー文言を取得します。</summary>
    public string? ChannelError => _catalogFailed ? _texts.GetText("Updater.ChannelsFailed") : null;

    /// <summary>利用可能な候補を準備するコマンドを取得します。</summary>
    public IAsyncRelayCommand DownloadCommand { get; }

    /// <summary>準備済みの更新を適用するコマンドを取得します。</summary>
    public IAsyncRelayCommand ApplyCommand { get; }

    /// <summary>準備済みまたは利用可能な候補をインストールするコマンドを取得します。</summary>
    public IAsyncRelayCommand InstallCommand { get; }

    /// <summary>インストール操作のキャンセルコマンドを取得します。</summary>
    public IRelayCommand UpdateCancelCommand { get; }

    /// <summary>通知を閉じるコマンドを取得します。</summary>
    public IRelayCommand DismissNoticeCommand { get; }

    /// <summary>更新通知の設定を保存するコマンドを取得します。</summary>
    public IAsyncRelayCommand<bool> SaveNotificationPreferenceCommand { get; }

    /// <summary>次の履歴ページを読み込むコマンドを取得します。</summary>
    public IAsyncRelayCommand LoadHistoryCommand { get; }

    /// <summary>表示済みの履歴項目を取得します。</summary>
    public IReadOnlyList<UpdateHistoryItem> History => _history;

    /// <summary>更新確認が可能で履歴がサポートされている場合に履歴を表示するかを取得します。</summary>
    public bool IsHistoryVisible => _updater.CanCheckForUpdates && !_historyUnsupported;

    /// <summary>履歴を閲覧できるかを取得します。</summary>
    public bool CanBrowseHistory => _updater.State is { StartupChecking: false } state && CanCheck(state);

    /// <summary>履歴セクションが展開されているかを取得または設定します。</summary>
    public bool IsHistoryExpanded {
        get => _historyExpanded;
        set {
            // Expanding loads the first page only if nothing has been loaded and no error is
            // shown; later pages and retries go through LoadHistoryCommand. Collapsing does not
            // cancel a load.
            if (SetProperty(ref _historyExpanded, value) && value && _nextHistoryOffset == 0 && _historyError is null
                && LoadHistoryCommand.CanExecute(null)) {
                LoadHistoryCommand.Execute(null);
            }
        }
    }

    /// <summary>初回と追加ページのいずれかの履歴を読み込み中であるかを取得します。</summary>
    public bool HistoryLoading => _updater.State.HistoryLoading || LoadHistoryCommand.IsRunning;

    /// <summary>読み込み完了後に表示する履歴がないかを取得します。</summary>
    public bool IsHistoryEmpty => !_historyUnsupported && _nextHistoryOffset is null && _history.Count == 0;

    /// <summary>「もっと見る」または再読み込みの操作を表示するかを取得します。</summary>
    public bool ShowHistoryAction => _nextHistoryOffset > 0 || _historyError is not null;

    /// <summary>履歴読み込み失敗の文言を取得します。</summary>
    public string HistoryError => _historyError is { } key ? _texts.GetText(key) : "";

    /// <summary>更新通知が有効であるかを取得または設定します。</summary>
    public bool NotifyUpdates {
        get => _updater.State.NotifyUpdates;
        set {
            // The getter reads the updater's state, so the checkbox reflects the new value only
            // after the save updates State and a refresh follows.
            if (value != NotifyUpdates) {
                SaveNotificationPreferenceCommand.Execute(value);
            }
        }
    }

    /// <summary>必須更新がブロック中であるかを取得します。</summary>
    public bool IsRequired => _updater.State.CheckResult?.IsRequired == true;

    /// <summary>起動時の確認中またはブロック状態を全面表示するかを取得します。</summary>
    public bool IsStartupGateVisible {
        get {
            var state = _updater.State;
            return state.StartupChecking || state.StartupBlocked;
        }
    }

    /// <summary>任意通知または必須ゲートを表示するかを取得します。</summary>
    public bool IsNoticeVisible {
        // The startup gate covers the screen, so both notices hide during startup checking or
        // blocking. A required update shows even with notifications off; an optional one needs
        // notifications on and no dismissal.
        get {
            var state = _updater.State;
            return !state.StartupChecking
                && !state.StartupBlocked
                && (state.CheckResult?.IsRequired == true
                    || (state.NotifyUpdates && _noticeVisible));
        }
    }

    /// <summary>通知文言を取得します。</summary>
    public string Notice {
        // For a required update the text depends on whether this install can apply updates at all
        // and, if so, whether a target was found; otherwise it names the version that opened the
        // notice.
        get {
            var state = _updater.State;
            return state.CheckResult?.IsRequired == true
                ? _texts.GetText(_updater.CanInstallUpdates
                    ? (state.Target is null ? "Updater.RequiredUnavailable" : "Updater.Required")
                    : "Updater.RequiredCheckOnly")
                : _texts.FormatText("Updater.NewVersion", _noticeVersion);
        }
    }

    /// <summary>
    /// Prefers the release the updater targets and falls back to the latest release from the last
    /// check.
    /// </summary>
    private static UpdateRelease? GetDisplayRelease(UpdateState state) =>
        state.Target ?? state.CheckResult?.Latest;

    /// <summary>表示対象リリースの公開日時とサイズの要約を取得します。</summary>
    public string ReleaseDetails {
        // Joins the local publish time and the size in megabytes (bytes divided by 2^20) with " ·
        // ", skipping missing parts. For example, 3,670,016 bytes gives "3.5 MB". The result is
        // empty when both are missing.
        get {
            var release = GetDisplayRelease(_updater.State);
            return string.Join(" · ", new[] {
                release?.PublishedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
                release?.PackageSize is { } size ? $"{size / 1_048_576d:0.##} MB" : null
            }.Where(value => value is not null));
        }
    }

    /// <summary>終了時の適用を予約するコマンドを取得します。</summary>
    public IAsyncRelayCommand ScheduleOnExitCommand { get; }

    /// <summary>予約済みの適用を取り消すコマンドを取得します。</summary>
    public IAsyncRelayCommand CancelScheduledApplyCommand { get; }

    /// <summary>確認操作のキャンセルコマンドを取得します。</summary>
    public IRelayCommand CheckCancelCommand { get; }

    /// <summary>ダウンロード操作のキャンセルコマンドを取得します。</summary>
    public IRelayCommand DownloadCancelCommand { get; }

    /// <summary>更新対象のチャンネルを切り替えるコマンドを取得します。</summary>
    public IAsyncRelayCommand<string?> SwitchChannelCommand { get; }

    /// <summary>保留中のチャンネル切り替えを確定するコマンドを取得します。</summary>
    public IRelayCommand ConfirmChannelCommand { get; }

    /// <summary>保留中のチャンネル切り替えを取り消すコマンドを取得します。</summary>
    public IRelayCommand CancelChannelCommand { get; }

    /// <summary>進行中のチャンネル切り替えを中止するコマンドを取得します。</summary>
    public IRelayCommand SwitchChannelCancelCommand { get; }

    /// <summary>表示可能なチャンネルの一覧を取得します。</summary>
    public IReadOnlyList<UpdateChannel> Channels => _channels;

    /// <summary>現在のチャンネルが設定されているかを取得します。</summary>
    public bool HasChannels => _updater.State.Channel is not null;

    /// <summary>更新状態と操作状態からチャンネル操作の可否を取得します。</summary>
    public bool CanSelectChannel => _updater.State is { Channel: not null } state
        && (state.CheckResult?.IsRequired != true || !_updater.CanInstallUpdates)
        && CanCheck(state);

    /// <summary>表示中のチャンネルを取得または設定します。</summary>
    public UpdateChannel? SelectedChannel {
        // A pending channel is shown as selected so the picker matches the confirmation prompt.
        get {
            var selected = _pendingChannel ?? _updater.State.Channel;
            // Returns null when the id is not in the current channel list.
            return _channels.FirstOrDefault(channel => channel.Id == selected);
        }
        set {
            // Ignores null and any selection made while an operation runs or a required update
            // blocks channel changes.
            if (value is null || !CanSelectChannel) {
                return;
            }
            // Picking the current channel again withdraws any pending confirmation.
            if (value.Id == _updater.State.Channel) {
                if (_pendingChannel is not null) {
                    _pendingChannel = null;
                    Refresh();
                }
            } else if (_updater.State.Prepared is not null || _updater.ScheduledRelease is not null) {
                _pendingChannel = value.Id;
                Refresh();
            } else {
                // Nothing is prepared or scheduled, so the switch runs at once without discarding.
                SwitchChannelCommand.Execute(value.Id);
            }
        }
    }

    /// <summary>チャンネル切り替えの確認が必要かを取得します。</summary>
    public bool HasChannelConfirmation => _pendingChannel is not null;

    /// <summary>チャンネル移行確認の文言を取得します。</summary>
    public string ChannelConfirmation => _texts.FormatText(
        "Updater.ChannelConfirmation",
        _updater.State.Prepared?.Version ?? _updater.ScheduledRelease?.Version,
        ChannelName(_pendingChannel ?? ""));

    /// <summary>対象リリースのノートを取得します。</summary>
    public string ReleaseNotes => GetDisplayRelease(_updater.State)?.ReleaseNotes ?? "";

    /// <summary>ダウンロード進捗を取得します。</summary>
    public int Progress => _updater.State.Progress;

    /// <summary>進行中の操作があるかを取得します。</summary>
    public bool IsBusy => IsOperationInProgress(_updater.State);
    /// <summary>
    /// Busy while the updater is in any stage other than Idle or is waiting on exit confirmation.
    /// </summary>
    private static bool IsOperationInProgress(UpdateState state) =>
        state.Stage is not UpdateStage.Idle || state.ConfirmingExit;

    /// <summary>対象バージョン文言を取得します。</summary>
    public string TargetVersion =>
        GetDisplayRelease(_updater.State) is { } release
            ? (release.IsDowngrade
                ? _texts.FormatText("Updater.Downgrade", release.Version)
                : release.Version)
            : _texts.GetText(_updater.State.CheckResult?.Status switch {
                UpdateCheckStatus.NoUpdateAvailable => "Updater.NoUpdate",
                UpdateCheckStatus.NoRelease => "Updater.NoRelease",
                _ => "Updater.NotChecked"
            });

    /// <summary>準備済みと異なる候補があるかを取得します。</summary>
    public bool HasOtherCandidate => GetOtherCandidate(_updater.State) is not null;

    /// <summary>準備済みと異なる候補の文言を取得します。</summary>
    public string OtherCandidate =>
        GetOtherCandidate(_updater.State) is { } release
            ? _texts.FormatText("Updater.OtherCandidate", release.Version)
            : "";

    /// <summary>
    /// Reports the available release only when it differs from the prepared one and no download is
    /// running. For example, prepared 2.1.0 and available 2.2.0 yields 2.2.0.
    /// </summary>
    private static UpdateRelease? GetOtherCandidate(UpdateState state) =>
        state.Prepared is { } prepared
        && state.Available is { } available
        && available.Version != prepared.Version
        && state.Preparing is null
            ? available
            : null;

    /// <summary>ダウンロードボタンの文言を取得します。</summary>
    public string DownloadText =>
        _updater.State.Available is { } release
            ? _texts.FormatText("Updater.DownloadTarget", release.Version)
            : _texts.GetText("Updater.Download");

    /// <summary>クライアントを終了してインストールするボタンの文言を取得します。</summary>
    public string InstallText {
        get {
            var state = _updater.State;
            return GetInstallText(state, CanRestart(state));
        }
    }

    /// <summary>準備済み対象の文言を取得します。</summary>
    public string PreparedTarget =>
        _updater.State.Prepared is { } release
            ? _texts.FormatText("Updater.PreparedTarget", release.Version)
            : _texts.GetText("Updater.NoPreparedTarget");

    /// <summary>更新機能の利用状態と現在バージョンの文言を取得します。</summary>
    public string InstallationStatus =>
        _updater.CanCheckForUpdates
            ? _texts.FormatText(_updater.CanInstallUpdates ? "Updater.CurrentVersion" : "Updater.CheckOnlyVersion",
                _updater.CurrentVersion)
            : _texts.GetText(_updater.State.UnavailableReason is null
                ? "Updater.Unavailable"
                : "Updater.ConfigurationUnavailable");

    /// <summary>再起動を希望するかを取得または設定します。</summary>
    public bool RestartAfterUpdate {
        get => _restart;
        set {
            if (SetProperty(ref _restart, value)) {
                OnPropertyChanged(nameof(ApplyText));
            }
        }
    }

    /// <summary>再起動可否と再起動希望からクライアントを終了してインストールするボタンの文言を取得します。</summary>
    public string ApplyText => GetInstallText(_updater.State, RestartAfterUpdate && CanRestart(_updater.State));

    /// <summary>現在の状態で対象を再起動できるかを取得します。</summary>
    private bool CanRestartTarget => CanRestart(_updater.State);
    /// <summary>
    /// False only when nothing is preparing and the prepared package says it cannot restart; any
    /// other state, including an active download, counts as restartable.
    /// </summary>
    private static bool CanRestart(UpdateState state) =>
        state is not { Preparing: null, PreparedCanRestart: false };
    /// <summary>
    /// Uses the target's version in the button text when there is a target, and generic restart or
    /// exit wording otherwise.
    /// </summary>
    private string GetInstallText(UpdateState state, bool restart) =>
        state.Target is { } release
            ? _texts.FormatText(restart ? "Updater.RestartTarget" : "Updater.ExitTarget", release.Version)
            : _texts.GetText(restart ? "Updater.Restart" : "Updater.Exit");

    /// <summary>現在の進捗または結果の文言を取得します。</summary>
    public string Status {
        get {
            var state = _updater.State;
            // Arms are checked in order: an active stage wins, then startup checking, exit
            // confirmation, a failure recorded in state, command feedback, a scheduled install, a
            // prepared release, an available release, and finally the last check result.
            var key = state.Stage switch {
                UpdateStage.Checking => "Updater.Checking",
                UpdateStage.Preparing => "Updater.Preparing",
                UpdateStage.SwitchingChannel => "Updater.SwitchingChannel",
                UpdateStage.SavingPreferences => "Updater.SavingPreferences",
                UpdateStage.Stopping => "Updater.Stopping",
                _ when state.StartupChecking => "Updater.Checking",
                _ when state.ConfirmingExit => "Updater.Confirming",
                _ when state.Failure is not null => state.Failure is OperationCanceledException
                    ? "Updater.Cancelled" : "Updater.Failed",
                _ when _feedbackKey is not null => _feedbackKey,
                _ when _updater.ScheduledRelease is not null => "Updater.Scheduled",
                _ when state.Prepared is not null => "Updater.Prepared",
                _ when state.Available is not null => "Updater.Available",
                _ when state.CheckResult?.Status == UpdateCheckStatus.NoUpdateAvailable =>
                    "Updater.NoUpdate",
                _ when state.CheckResult?.Status == UpdateCheckStatus.Current => "Updater.Current",
                _ when state.CheckResult?.Status == UpdateCheckStatus.InstalledNewer => "Updater.InstalledNewer",
                _ when state.CheckResult?.Status == UpdateCheckStatus.NoRelease => "Updater.NoRelease",
                _ => "Updater.Idle"
            };
            // These failure types override the chosen key when idle, even over command feedback. A
            // missing target names the channel and uses the required wording only when this
            // install can apply updates.
            if (state.Stage is UpdateStage.Idle
                && state.Failure is UpdateChannelMissingException targetMissing) {
                return _texts.FormatText(state.CheckResult?.IsRequired == true && _updater.CanInstallUpdates
                    ? "Updater.TargetMissingRequired" : "Updater.TargetMissing", targetMissing.Channel);
            }
            if (state.Stage is UpdateStage.Idle
                && state.Failure is UpdateManifestVerificationException) {
                return _texts.GetText("Updater.SignatureFailed");
            }
            if (state.Stage is UpdateStage.Idle
                && state.Failure is UpdateRestartUnavailableException) {
                return _texts.GetText("Updater.RestartUnavailable");
            }
            return _texts.GetText(key);
        }
    }

    private bool CanCheck() => CanCheck(null);

    /// <summary>
    /// Lets callers that already read the state pass it in. Checks are blocked while any of the
    /// check, download, switch or install commands runs, so these operations never overlap.
    /// </summary>
    private bool CanCheck(UpdateState? state) =>
        _updater.CanCheckForUpdates
        && !IsOperationInProgress(state ?? _updater.State)
        && !CheckCommand.IsRunning
        && !DownloadCommand.IsRunning
        && !SwitchChannelCommand.IsRunning
        && !InstallCommand.IsRunning;
    private bool CanDownload() =>
        _updater.CanInstallUpdates && CanCheck()
        && _updater.State.Available is not null;

    /// <summary>
    /// Also blocked while a channel switch awaits confirmation, because the prepared release may be
    /// discarded by it.
    /// </summary>
    private bool CanApply() =>
        _updater.CanInstallUpdates && CanCheck()
        && _pendingChannel is null
        && _updater.State.Prepared is not null;

    /// <summary>
    /// Only the two known ids get localized names; any other id is shown as is.
    /// </summary>
    private string ChannelName(string id) => id switch {
        "stable" => _texts.GetText("Updater.Stable"),
        "preview" => _texts.GetText("Updater.Preview"),
        _ => id
    };

    private async Task LoadHistoryAsync(CancellationToken token) {
        // A null offset means the end was reached or history is unsupported, so nothing is
        // requested.
        if (_nextHistoryOffset is not { } offset) {
            return;
        }
        // Captured before awaiting so the result can be dropped if the channel changes meanwhile.
        var generation = _historyGeneration;
        try {
            // Continuing on the captured context keeps the field writes and the final Refresh on
            // the thread that started the load.
            var page = await _updater.GetHistoryAsync(offset, token).ConfigureAwait(true);
            // A page for an old channel or a cancelled load must not be appended, or the list
            // would mix channels.
            if (generation != _historyGeneration || token.IsCancellationRequested) {
                return;
            }
            // A null page means the updater offers no history; the offset becomes null as well, so
            // no further loads are attempted.
            _historyUnsupported = page is null;
            if (page is not null) {
                _history = [.. _history, .. page.Items];
            }
            // A missing next offset ends paging, which turns ShowHistoryAction off and can make
            // IsHistoryEmpty true.
            _nextHistoryOffset = page?.NextOffset;
            _historyError = null;
        } catch (OperationCanceledException) when (_updater.State.HistoryFailure is null) {
        } catch (Exception exception) {
            // Cancellation is silent unless the updater has recorded a history failure, in which
            // case it lands here. The offset is kept, so a retry reloads the same page.
            _logger.LogWarning(exception, "Release history could not be loaded.");
            // A failure from an old channel must not show an error on the new channel's list.
            if (generation == _historyGeneration) {
                _historyError = "Updater.HistoryFailed";
            }
        } finally {
            // Runs on success, cancellation and failure alike, so the loading flag and action
            // button always update.
            Refresh();
        }
    }

    private async Task LoadChannelsAsync(CancellationToken token) {
        try {
            // The returned value is not used here; the list shown comes from State.Channels in
            // Refresh.
            await _updater.GetChannelsAsync(token).ConfigureAwait(true);
            _catalogFailed = false;
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
        } catch (Exception exception) {
            _logger.LogWarning(exception, "Update channel directory could not be loaded.");
            _catalogFailed = true;
        }
        // Only the error properties are raised here, not a full refresh.
        OnPropertyChanged(nameof(ChannelError));
        OnPropertyChanged(nameof(HasChannelError));
    }

    /// <summary>
    /// Clears the old feedback first so a stale result is not shown while the new action runs.
    /// </summary>
    private async Task RunAsync(Func<Task> action) {
        _feedbackKey = null;
        try {
            await action();
        } catch (OperationCanceledException) {
            // Any cancellation of the action, including a user's cancel command, shows as
            // cancelled rather than failed.
            _feedbackKey = "Updater.Cancelled";
        } catch (UpdateRestartUnavailableException) {
            _feedbackKey = "Updater.RestartUnavailable";
        } catch (Exception exception) {
            _logger.LogWarning(exception, "Update command failed.");
            _feedbackKey = "Updater.Failed";
        } finally {
            // preserveFeedback keeps the key just set from being wiped by a ClearFeedback reason
            // already pending from state changes raised during the action.
            Refresh(preserveFeedback: true);
        }
    }

    private void Changed(object? sender, PropertyChangedEventArgs args) {
        if (_disposed) {
            return;
        }
        // Texts and commands only need the derived properties re-raised. A State change is
        // classified later by comparison. Any other updater property change also drops command
        // feedback.
        var reason = sender != _updater ? RefreshReason.Full
            : args.PropertyName == nameof(IUpdater.State)
                ? RefreshReason.State
                : RefreshReason.Full | RefreshReason.ClearFeedback;
        if (_dispatcher.CheckAccess()) {
            Refresh(reason);
            return;
        }
        // State and scheduled release are read before taking the lock so the updater is not called
        // while _gate is held.
        var state = reason == RefreshReason.State ? _updater.State : null;
        var scheduled = state is null ? null : _updater.ScheduledRelease;
        lock (_gate) {
            if (_disposed) {
                return;
            }
            if (state is not null) {
                // Classifies the change against the last refreshed state. _lastState is not
                // updated here, so several progress events before the refresh all compare to the
                // same baseline.
                reason |= GetStateChanges(state, scheduled);
            }
            _pending |= reason;
            if (_refreshQueued) {
                return;
            }
            _refreshQueued = true;
        }
        // Posts with None so Refresh can tell it is the queued call and clear _refreshQueued.
        _dispatcher.Post(() => Refresh(RefreshReason.None), DispatcherPriority.Normal);
    }

    private RefreshReason GetStateChanges(UpdateState state, UpdateRelease? scheduled) {
        // Full with ClearFeedback when nothing has been seen yet, the scheduled release changed,
        // or any field besides Progress differs. ProgressChanged when only Progress differs, and
        // None when equal. For example, 40 to 55 percent with all else equal raises only Progress.
        return _lastState is null || _lastScheduledRelease != scheduled
            || _lastState with { Progress = state.Progress } != state
            ? RefreshReason.Full | RefreshReason.ClearFeedback
            : _lastState.Progress == state.Progress ? RefreshReason.None : RefreshReason.ProgressChanged;
    }

    private void Refresh(RefreshReason reason = RefreshReason.Full, bool preserveFeedback = false) {
        lock (_gate) {
            // Only the posted call clears the flag, and it does so before draining, so a change
            // arriving after the drain posts a fresh refresh.
            if (reason == RefreshReason.None) {
                _refreshQueued = false;
            }
            // Direct calls also absorb queued reasons; the posted call that follows then finds
            // nothing and returns early.
            reason |= _pending;
            _pending = RefreshReason.None;
        }
        if (_disposed || reason == RefreshReason.None) {
            return;
        }
        var state = _updater.State;
        var scheduled = _updater.ScheduledRelease;
        lock (_gate) {
            // A State reason is resolved here into Full, ProgressChanged or nothing, using the
            // state just read.
            if (reason.HasFlag(RefreshReason.State)) {
                reason |= GetStateChanges(state, scheduled);
            }
            _lastState = state;
            _lastScheduledRelease = scheduled;
        }
        // The progress-only path avoids re-raising every property and re-checking every command
        // during downloads.
        if (!reason.HasFlag(RefreshReason.Full)) {
            if (reason.HasFlag(RefreshReason.ProgressChanged)) {
                OnPropertyChanged(nameof(Progress));
            }
            return;
        }
        // Feedback is dropped only for real state changes, unless RunAsync has just set it.
        if (!preserveFeedback && reason.HasFlag(RefreshReason.ClearFeedback)) {
            _feedbackKey = null;
        }
        // Turning notifications off hides any optional notice already showing.
        if (!state.NotifyUpdates) {
            _noticeVisible = false;
        }
        // On a channel change, bumping the generation and cancelling drops any page in flight. The
        // list then resets to the unloaded state, and it is collapsed so that expanding it again
        // loads the first page.
        if (_historyChannel != state.Channel) {
            _historyChannel = state.Channel;
            _historyGeneration++;
            LoadHistoryCommand.Cancel();
            _history = Array.Empty<UpdateHistoryItem>();
            _nextHistoryOffset = 0;
            _historyError = null;
            _historyUnsupported = false;
            IsHistoryExpanded = false;
            _noticeVisible = false;
        }
        // An optional notice opens only for a version not yet seen on this channel. For example,
        // 2.3.0 opens it once, a dismissal stays dismissed across refreshes, and a later 2.4.0
        // opens it again.
        if (state.CheckResult?.IsRequired != true && state.NotifyUpdates
            && state.Available is { } available && _notified.Add((state.Channel!, available.Version))) {
            _noticeVersion = available.Version;
            _noticeVisible = true;
        }
        if (state.Available is null) {
            _noticeVisible = false;
        }
        // Keeps the current channel listed even when the updater's list lacks it, so
        // SelectedChannel can resolve it. For example, ["stable"] with current "beta" becomes
        // ["stable", "beta"].
        var channelIds = state.Channels.AsEnumerable();
        if (state.Channel is { } current && !channelIds.Contains(current, StringComparer.Ordinal)) {
            channelIds = channelIds.Append(current);
        }
        // Names are rebuilt on every full refresh, so a language change yields new display names.
        var channels = channelIds.Select(id => new UpdateChannel(id, ChannelName(id))).ToArray();
        if (!_channels.SequenceEqual(channels)) {
            _channels = channels;
            OnPropertyChanged(nameof(Channels));
        }
        OnPropertyChanged(nameof(SelectedChannel));
        OnPropertyChanged(nameof(HasChannels));
        OnPropertyChanged(nameof(ChannelError));
        OnPropertyChanged(nameof(CanSelectChannel));
        OnPropertyChanged(nameof(HasChannelConfirmation));
        OnPropertyChanged(nameof(ChannelConfirmation));
        OnPropertyChanged(nameof(ReleaseNotes));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(TargetVersion));
        OnPropertyChanged(nameof(HasOtherCandidate));
        OnPropertyChanged(nameof(OtherCandidate));
        OnPropertyChanged(nameof(DownloadText));
        OnPropertyChanged(nameof(InstallText));
        OnPropertyChanged(nameof(PreparedTarget));
        OnPropertyChanged(nameof(InstallationStatus));
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(ApplyText));
        OnPropertyChanged(nameof(NotifyUpdates));
        OnPropertyChanged(nameof(IsRequired));
        OnPropertyChanged(nameof(IsStartupGateVisible));
        OnPropertyChanged(nameof(IsNoticeVisible));
        OnPropertyChanged(nameof(Notice));
        OnPropertyChanged(nameof(ReleaseDetails));
        OnPropertyChanged(nameof(History));
        OnPropertyChanged(nameof(IsHistoryVisible));
        OnPropertyChanged(nameof(CanBrowseHistory));
        OnPropertyChanged(nameof(HistoryLoading));
        OnPropertyChanged(nameof(IsHistoryEmpty));
        OnPropertyChanged(nameof(ShowHistoryAction));
        OnPropertyChanged(nameof(HistoryError));
        // The flag is checked before each notification because a handler run by an earlier one can
        // dispose this view model.
        foreach (var command in _commands) {
            if (_disposed) {
                return;
            }
            command.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Blocks every notification after disposal, including those raised through SetProperty.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e) {
        if (!_disposed) {
            base.OnPropertyChanged(e);
        }
    }

    /// <summary>
    /// The flag is set first so concurrent Changed calls and an already posted refresh return
    /// early. The handlers are then removed and the two loads that are not run through RunAsync are
    /// cancelled.
    /// </summary>
    public void Dispose() {
        _disposed = true;
        _updater.PropertyChanged -= Changed;
        _texts.PropertyChanged -= Changed;
        CheckCommand.PropertyChanged -= Changed;
        DownloadCommand.PropertyChanged -= Changed;
        SwitchChannelCommand.PropertyChanged -= Changed;
        InstallCommand.PropertyChanged -= Changed;
        LoadHistoryCommand.PropertyChanged -= Changed;
        LoadHistoryCommand.Cancel();
        LoadChannelsCommand.Cancel();
    }
}
