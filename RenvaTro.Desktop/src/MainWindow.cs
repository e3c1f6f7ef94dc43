/*
 * Wires the user account into the main window and declares the window's state fields.
 * InitializeAccountAsync builds the account session, subscribes to its Changed event, and installs
 * the two write gates on ToolClient. It then restores the saved account and starts a loop that
 * refreshes the account every 30 seconds. AccountChanged moves every notification onto the UI
 * thread; when the snapshot's generation changes, it cancels the planning conversation and
 * discards any pending plan. CloseAccount undoes this wiring in reverse order. The account code
 * shares the _closed, _planning and _executing flags and the _lifetime token with the rest of the
 * window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using ShapeEllipse = System.Windows.Shapes.Ellipse;
using WpfBrush = System.Windows.Media.Brush;
using WpfProgressBar = System.Windows.Controls.ProgressBar;
namespace RenvaTro.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Owned by this window and used only by the account client; CloseAccount disposes it after the
    /// session.
    /// </summary>
    private readonly HttpClient _accountHttp = new();
    /// <summary>
    /// Stays null until InitializeAccountAsync runs, so the write gate and OpenAccountClicked both
    /// allow for null.
    /// </summary>
    private AccountSession _account;
    private AccountRechargeSession _recharge;
    /// <summary>
    /// Starts at 0, so the first snapshot that arrives with a nonzero Generation also counts as a
    /// change and resets the conversation.
    /// </summary>
    private long _seenAccountGeneration;
    private bool _followLatestChat;
    private string _renderedConversationId;
    private async Task InitializeAccountAsync()
    {
        _account = new AccountSession(new GalmeniaClient(_accountHttp), new WindowsCredentialStore(), null);
        _recharge = new AccountRechargeSession(_account);
        // The planning session may use the cloud planner only while this account allows AI.
        _conversation = new PlanningConversationSession(remoteAccess: new AccountPlanningAccessGate(_account), allowMultiStep: true);
        _account.Changed += AccountChanged;
        // Comparing with == true makes the gate return false both when _account is null and when
        // the snapshot cannot write.
        ToolClient.WriteAuthorized = () => _account?.Snapshot.CanWrite == true;
        // A write is allowed only while the plugin is ready and the caller's process id and
        // session both match the current status; writes aimed at any other CAD process or session
        // are refused.
        ToolClient.WriteContextAuthorized = (pid, session) =>
            PluginReady && _status?.ProcessId == pid && _status.SessionId == session;
        // Shows the initial snapshot before the restore is awaited, so the button has a label
        // while the restore runs.
        UpdateAccountButton(_account.Snapshot);
        try
        {
            // Bound to the window lifetime token, so closing the window cancels the restore; that
            // cancellation lands in the catch below.
            await _account.RestoreAsync(_lifetime.Token);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidDataException or
                                         UnauthorizedAccessException or OperationCanceledException or
                                         GalmeniaException)
        {
            // Only the listed exception types are caught here; any other type propagates to the
            // caller. Once the window is closed, nothing is logged.
            if (!_closed) AddLog("账号恢复未完成：" + exception.Message);
        }
        // Fire-and-forget: the refresh loop starts even when the restore failed, but never after
        // the window has closed.
        if (!_closed) _ = RefreshAccountInBackgroundAsync(_lifetime.Token);
    }
    /// <summary>
    /// PeriodicTimer waits a full period before its first tick, so the first refresh comes about 30
    /// s after start. A tick does nothing while a plan is being prepared or run, or while the
    /// session is already checking.
    /// </summary>
    private async Task RefreshAccountInBackgroundAsync(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        try
        {
            // Cancelling _lifetime ends the loop through OperationCanceledException.
            // ObjectDisposedException is swallowed only when _closed is set; otherwise it escapes
            // the loop.
            while (await timer.WaitForNextTickAsync(token))
            {
                // Re-checked after every tick, because the window may have closed during the wait.
                if (_closed) return;
                if (!_planning && !_executing &&
                    _account is not null && _account.Snapshot.State != AccountState.Verifying)
                {
                    await _account.RefreshAsync(token);
                    if (!_closed) UpdateAccountButton(_account.Snapshot);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException) when (_closed)
        {
        }
    }
    /// <summary>
    /// Changed may be raised on any thread. The method re-posts itself to the dispatcher and
    /// returns, so everything below it runs only on the UI thread.
    /// </summary>
    private void AccountChanged(AccountSnapshot snapshot)
    {
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke(() => AccountChanged(snapshot));
            return;
        }
        if (_closed) return;
        // A new generation cancels the conversation and clears the pending plan, so a plan
        // prepared under the previous account state cannot be executed.
        if (snapshot.Generation != _seenAccountGeneration)
        {
            _seenAccountGeneration = snapshot.Generation;
            _conversation.Cancel();
            ClearPendingPlan("账号已改变，之前的计划需重新准备。");
        }
        UpdateAccountButton(snapshot);
        RefreshOnboarding();
    }
    private void UpdateAccountButton(AccountSnapshot snapshot)
    {
        // Ready and Unavailable show the username and remaining quota when an identity is known,
        // and a waiting message for a restored sign-in not yet checked; Verifying does the same
        // when the account can write (the second Verifying branch is never reached).
        // ExpiredOrDisabled shows an expired notice, and every other
        // state shows a login prompt. The ! operator assumes Identity is set whenever CanWrite is
        // true. Example: state Ready, CanWrite true, username "a", quota 12 gives "a · 12 次".
        AccountButton.Content = snapshot.State is AccountState.Ready or AccountState.Unavailable
            ? snapshot.Identity is not null
                ? $"{snapshot.Identity!.Username} · {snapshot.Identity.QuotaRemaining} 次"
                : "账号待核验"
            : snapshot.State == AccountState.Verifying
                ? snapshot.CanWrite
                    ? $"{snapshot.Identity!.Username} · {snapshot.Identity.QuotaRemaining} 次"
                    : "正在核验账号"
                : snapshot.State == AccountState.Verifying
                    ? snapshot.CanWrite ? snapshot.Identity!.Username + " · 待刷新" : "正在恢复账号"
                    : snapshot.State == AccountState.ExpiredOrDisabled
                        ? "登录已失效"
                        : "登录";
        // Falls back to a fixed tooltip when the snapshot carries no message.
        AccountButton.ToolTip = snapshot.Message ?? "账号与额度";
    }
    private void OpenAccountClicked(object sender, RoutedEventArgs e)
    {
        // A click that arrives before InitializeAccountAsync has created the session only logs a
        // notice.
        if (_account is null)
        {
            AddLog("账号服务正在初始化，请稍后打开。");
            return;
        }
        // Modal: the dialog shares this window's account and recharge sessions and blocks the
        // window until it closes.
        new AccountWindow(this, _account, _recharge).ShowDialog();
    }
    /// <summary>
    /// The gates are cleared first so ToolClient stops consulting this account, and the event is
    /// unsubscribed before Dispose so no late notification reaches a closing window. The HTTP
    /// client is disposed last, after the session that used it.
    /// </summary>
    private void CloseAccount()
    {
        ToolClient.WriteAuthorized = null;
        ToolClient.WriteContextAuthorized = null;
        if (_account is not null)
        {
            _account.Changed -= AccountChanged;
            _account.Dispose();
        }
        _accountHttp.Dispose();
    }
    /// <summary>
    /// Async void event handler: an exception from OpenBomEditorPanel is raised on the dispatcher
    /// rather than returned to a caller.
    /// </summary>
    private async void BomEditorClicked(object sender, RoutedEventArgs e)
    {
        await OpenBomEditorPanel();
    }
    private bool _compactTaskActive;
    private bool _stopAfterCurrentStep;
    private string _compactRequest;
    private CompactTaskState _compactState;
    private bool _compactNotified;
    private readonly List<string> _compactSteps = [];

    private DrawingTask _drawingTask;
    private string _taskChatId;
    private DateTimeOffset _taskActivityStarted;

    /// <summary>
    /// Cancelled by AccountChanged whenever the account generation changes.
    /// </summary>
    private PlanningConversationSession _conversation = new();
    private readonly HttpClient _planningHttp = new();
    private string _conversationPlanId;
    /// <summary>
    /// Read by the refresh loop, which skips its tick while this is true.
    /// </summary>
    private bool _planning;
    private long _conversationViewGeneration;

    /// <summary>
    /// Keys are compared ordinally, so case or culture differences produce separate entries.
    /// </summary>
    private readonly Dictionary<string, PlanningUsageNotice> _cloudUsageNotices = new(StringComparer.Ordinal);
    private readonly OperationJournalStore _operationJournal = new();

    /// <summary>
    /// Given a one-second timeout, so an unresponsive target fails quickly instead of waiting on
    /// the default timeout.
    /// </summary>
    private readonly HttpClient _diagnosticHttp = new() { Timeout = TimeSpan.FromSeconds(1) };
    private string _lastProbeSummary;

    private CadSelectionSnapshot _editingSelection;
    private readonly Dictionary<string, TextBox> _editFields = [];
    private readonly Dictionary<string, TextBox> _drawingFields = [];
    private bool _frameControlBusy;
    private readonly LocalWorkspaceStore _localWorkspaceStore = new();
    private readonly System.Windows.Threading.DispatcherTimer _workspaceSaveTimer = new();
    private LocalWorkspaceState _localWorkspace;
    private bool _restoringConversation;
    private readonly ObservableCollection<ChatMessageView> _chatViews = [];
    private readonly StatusClient _client;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new();
    /// <summary>
    /// Its token cancels both the account restore and the refresh loop.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private bool _reading;
    /// <summary>
    /// Read by the refresh loop together with _planning to postpone refreshes during execution.
    /// </summary>
    private bool _executing;
    private bool _outcomeUnknown;
    private CadStatus _status;
    private readonly ToolClient _tools;
    /// <summary>
    /// The account code checks this after every await and before touching the window.
    /// </summary>
    private bool _closed;
    private int? _processId;
    private string _session;
    private string _lastDisplay;
    private string _lastConnectionFailure;
    private DateTimeOffset _nextDiscovery;
    private CadForegroundHotkey _cadForegroundHotkey;
    private readonly ObservableCollection<string> _activityLines = [];
    private string _theme;
    private readonly bool _initializeServices;
    private bool _servicesStarted;
    private MiniBarWindow _miniBar;
    /// <summary>
    /// A fixed multi-step drafting request (a stepped shaft with chamfers, a keyway, a title frame
    /// and two views), kept as one constant built from concatenated parts.
    /// </summary>
    internal const string OnboardingNextPrompt =
        "阶梯轴，三段直径30/45/30，段长50/60/50，两端倒角C1；第一段开封闭键槽，" +
        "槽左端距轴左端5，槽长30、槽宽8、槽深4；A3图框，画轴向视图和左端视图";
    private readonly OnboardingStore _onboardingStore = new();
    private OnboardingState _onboarding;
    private System.Windows.Controls.Border _onboardingCard;
    private System.Windows.Controls.StackPanel _onboardingRows;
    private System.Windows.Controls.TextBlock _onboardingProgress;
    private OnboardingView _onboardingShown;
    private IntroOverlay _intro;
    private bool _onboardingReview;

    private readonly ToolPlanRunner _planRunner = new();
    private ToolPlan _pendingPlan;
    private int _currentTaskNumber;
    private bool _submissionPending;
    private bool _installing;
    private AutomaticPluginUpdate _automaticPluginUpdate;
    private DateTimeOffset _nextPluginCheck;
    private string _pluginInspectionFailure;
    private bool _pluginInstalledAwaitingCad;
    private readonly Dictionary<int, Process> _updateCadWatchers = [];
    private string _verifiedPluginSession;
    private string _observedPluginSession;
    private string _loadedPluginHash;
    private string _loadedDomainHash;
    private string _inspectedPluginSession;
    private readonly ConnectionEvidenceStore _connectionEvidence = new();
    private string _lastPluginDiagnostic;
    private DateTimeOffset _nextLoadedPluginCheck;
    private string _pluginReadinessMessage;
    private string _drawerFamilyId;
    private string _drawerEmptyCategory;
    private BuiltInPart _drawerSelectedPart;
    private TextBlock _drawerPartDetails;
    private Button _drawerInsertButton;
    private ToolPlan _sheetWorkflowPlan;
    private bool _sheetWorkflowStarting;
    private DesktopTray _tray;
    private AssistantRestartServer _restartServer;
    private bool _exitRequested;
    private string _lastAssistantView;
    private ToolPlan _viewFollowPlan;
    private string _viewFollowMessage;
    private bool _viewFollowing;
    private bool _viewControlBusy;
    private string _viewControlFailure;
    private ToolPlan _lastViewPlan;
    private bool _hasTaskGeometry;
    private string _engineSession;
    private int _engineProcess;
    private string _viewControlErrorCode;
    private ToolExecutionResult _engineAdmissionFailure;
    private WorkflowRunner _workflowRunner;
    private Action<WorkflowSnapshot> _workflowObserver;
    private long _workflowRevision;
}
