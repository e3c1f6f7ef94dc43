/*
 * Drives the path from a prepared drawing plan to AutoCAD, and keeps track of whether the AutoCAD
 * plugin is healthy enough to draw. A plan is previewed and either run at once or left for
 * confirmation. It then runs through the sheet workflow or the tool client, and the result goes to
 * the local archive or to the conversation. A separate maintenance check, limited in how often it
 * runs, inspects the installed plugin package. It watches running acad processes so an update can
 * proceed once they exit, and it launches an elevated PowerShell installer. When a CAD session is
 * ready, the loaded plugin's reported component hashes are compared with the bundle files and the
 * desktop's own assemblies; the result sets the readiness message and the build badge.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Text.Json;
using System.IO;
using Microsoft.Win32;
using RenvaTro.Contracts;
using RenvaTro.Transport;
using RenvaTro.Domain;
using System.Net.Http;
using System.Diagnostics;

namespace RenvaTro.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// Shows a prepared plan and decides whether it runs without confirmation. archive marks
    /// locally produced plans, which are logged and switch the header to local-tool mode; confirmed
    /// forces the automatic path.
    /// </summary>
    private void ShowPreparedPlan(PlanPreparation prepared, CadSelectionSnapshot? selection = null, bool archive = true, string source = "本地工具", string? requestText = null, bool confirmed = false)
    {
        // A failed preparation only shows its message and fails the current task; _pendingPlan
        // keeps its previous value.
        if (!prepared.Ready) { PlanPreview.Text = prepared.Message; _drawingTask?.Update(DrawingTaskStatus.Failed, prepared.Message, prepared.ErrorCode); return; }
        _pendingPlan = prepared.Plan!;
        // A new drawing task starts only when none exists or the last one reached a terminal
        // status, so follow-up plans attach to the running task. The request text falls back to
        // the input box.
        if (_drawingTask is null || DrawingTask.Terminal(_drawingTask.Snapshot.Status)) _drawingTask = new DrawingTask(requestText ?? PlanInput.Text);
        _drawingTask.BindPlan(_pendingPlan.Id);
        _drawingTask.SetTarget(new(_pendingPlan.ProcessId, _pendingPlan.SessionId, _pendingPlan.DocumentId, _pendingPlan.DocumentName));
        // Steps are numbered from 1. A single archived step whose tool runs immediately gets the
        // submitted note; any other plan is asked to be checked first. Plans with more than one
        // step also get the stop-on-failure note.
        PlanPreview.Text = $"{source}\n图纸：{_pendingPlan.DocumentName}\n{(selection is null ? "" : $"将处理选中的 {selection.Objects.Length} 个对象。\n")}" + string.Join("\n", _pendingPlan.Steps.Select((step, index) => $"{index + 1}. {PlanPresentation.Step(step)}")) + (archive && _pendingPlan.Steps.Count == 1 && LocalInteractionPolicy.ExecuteImmediately(_pendingPlan.Step.ToolId) ? "\n已提交本地绘图请求。" : "\n核对内容后执行。") + (_pendingPlan.Steps.Count > 1 ? "按序执行，失败停止；已完成部分会保留。" : "");
        PlanDiagnostics.Text = $"计划 {_pendingPlan.Id} · CAD {_pendingPlan.ProcessId}\n" + string.Join("\n", _pendingPlan.Steps.Select(s => $"{s.ToolId} · {s.Arguments.GetRawText()}"));
        if (_pendingPlan.GeometryDesign is { } geometryDesign) PlanDiagnostics.Text += "\n声明的几何约束 · " + geometryDesign.GetRawText();
        // && binds tighter than ||. Examples: an archived two-step plan is automatic whatever its
        // tools are; an archived one-step plan is automatic only if LocalInteractionPolicy allows
        // its tool. A non-archived plan is automatic only when its source is the cloud AI label
        // and AiInteractionPolicy approves it for the selection size (0 with no selection).
        var automatic = confirmed ||
                        archive && (_pendingPlan.Steps.Count > 1 || LocalInteractionPolicy.ExecuteImmediately(_pendingPlan.Step.ToolId)) ||
                        !archive && source == "云端 AI" && AiInteractionPolicy.ExecuteAutomatically(_pendingPlan, selection?.Objects.Length ?? 0);
        // Automatic plans get a short progress line; all others get a review list of the same
        // numbered steps.
        PlanPreview.Text = automatic ? "正在准备绘图…" : "请核对以下修改：\n" + string.Join("\n", _pendingPlan.Steps.Select((step, index) => $"{index + 1}. {PlanPresentation.Step(step)}"));
        ExecutePlanButton.IsEnabled = true;
        ExecutePlanButton.Visibility = Visibility.Visible;
        PlanDiagnosticsExpander.IsExpanded = false;
        SetTaskState("待执行");
        if (archive) SetPlanningMode("本地工具 · 不扣 AI 次数", "本次没有调用 AI 模型；核对计划后由 AutoCAD 接口执行。");
        // The archived text is the preview as rewritten above, not the first composed summary.
        if (archive) ArchiveLocalPlan(_pendingPlan, PlanPreview.Text, requestText);
        // Only plans that need confirmation open the compact confirmation card.
        if (!automatic) ShowCompactTask(new(CompactTaskKind.Confirmation, "请核对这项操作", PlanPreview.Text, PlanPreview.Text), true);
    }


    /// <summary>
    /// The _submissionPending guard blocks re-entry while a submission, execution or planning is
    /// under way. It is cleared in finally, so an exception cannot leave the button dead. The plan
    /// runs only when WaitForStatusReadAsync returns true.
    /// </summary>
    private async void ExecutePlanClicked(object? sender, RoutedEventArgs e)
    {
        if (_submissionPending || _executing || _planning) return;
        _submissionPending = true;
        BeginCompactTask(PlanInput.Text);
        try
        {
            if (await WaitForStatusReadAsync()) await ExecutePendingPlanAsync();
        }
        finally
        {
            _submissionPending = false;
            CompleteCompactSubmission();
        }
    }

    /// <summary>
    /// Runs the pending plan and returns its result, or null when a precondition fails or no result
    /// was produced. conversationPlan decides how the outcome is recorded: conversation plans
    /// refresh and save the conversation, and other plans are archived locally.
    /// </summary>
    private async Task<ToolExecutionResult?> ExecutePendingPlanAsync()
    {
        // Returns null with no UI change when closed, busy, reading, with nothing pending or with
        // no CAD status.
        if (_closed || _executing || _reading || _pendingPlan is null || _status is null) return null;
        var plan = _pendingPlan;
        var conversationPlan = _conversationPlanId == plan.Id;
        // The plan is already held in a local variable, so everything below works on that copy.
        ClearPendingPlan(null);
        // A null account counts as not allowed to write. The condition checks the whole catalog
        // for any tool not executed as LocalUi, not just this plan's steps.
        if (_account?.Snapshot.CanWrite != true && ToolCatalog.Definitions.Any(t => t.Execution != ToolExecution.LocalUi))
        {
            PlanPreview.Text = "请先登录并等待账号核验完成，再执行绘图。";
            SetTaskState("未完成");
            ShowCompactTask(new(CompactTaskKind.Attention, "请先登录", PlanPreview.Text, PlanPreview.Text), true);
            if (!conversationPlan) ArchiveLocalResult(plan, PlanPreview.Text, false);
            // The failure carries the code account_required and the text that was shown.
            return ToolExecutionResult.Failed("account_required", PlanPreview.Text);
        }
        // A lone drawing.sheet.create step bypasses the tool client. Conversation plans run it
        // through _conversation.ExecuteAsync with no cancel, progress or step callbacks and
        // ExecuteSheetWorkflowAsync as the executor.
        if (plan.Steps.Count == 1 && plan.Step.ToolId == "drawing.sheet.create")
        {
            var result = conversationPlan
                ? await _conversation.ExecuteAsync(_lifetime.Token, null, null, null, ExecuteSheetWorkflowAsync)
                : await ExecuteSheetWorkflowAsync(plan, _lifetime.Token);
            if (conversationPlan) RefreshConversationRecords();
            if (conversationPlan && result.Success) AppendTaskNotes(_conversation.Snapshot.Message);
            return result;
        }
        // Set inside the SubmitAsync callback; it stays null when the callback never produced a
        // result, which the archiving below treats as not completed.
        ToolExecutionResult? ownFinalResult = null;
        // The label is the step count for multi-step plans, otherwise the catalog name of the
        // single tool; Single throws unless exactly one catalog entry has that id. Single steps
        // use the live session and document id, so Document must be non-null here. The final flag
        // is true only for conversation plans from the cloud planner.
        // PlanExecutionScope runs the plan (through the conversation for its own plans, otherwise
        // through the plan runner) with view follow, step markers and the result card.
        var execution = new PlanExecutionScope { plan = plan, owner = this, conversationPlan = conversationPlan };
        await SubmitAsync(_status, plan.Steps.Count > 1 ? $"绘图：{plan.Steps.Count}步" : ToolCatalog.Definitions.Single(t => t.Id == plan.Step.ToolId).Name, async token =>
            ownFinalResult = await execution.ExecutePlanAsync(token),
            conversationPlan && _conversation.Snapshot.Provider == "云端规划");
        // Local plans are archived as failed only when no result came back and the window is still
        // open.
        if (!conversationPlan && ownFinalResult is null && !_closed) ArchiveLocalResult(plan, PlanPreview.Text, false);
        if (conversationPlan && !_closed)
        {
            DisplayConversation(_conversation.Snapshot);
            // Appends the collected compact step lines when there is more than one.
            if (_compactSteps.Count > 1) PlanPreview.Text += "\n" + string.Join("\n", _compactSteps);
            // The plan is saved with the snapshot only after a successful run; otherwise null is
            // passed.
            SaveConversationSnapshot(_conversation.Snapshot, ownFinalResult?.Success == true ? plan : null);
        }
        return ownFinalResult;
    }
    /// <summary>
    /// Returns whether any acad process is running, and makes sure each one has an exit watcher so
    /// a pending update can continue as soon as AutoCAD closes. For ids already watched, the newly
    /// obtained Process object is disposed, so the dictionary holds one handle per id.
    /// </summary>
    private bool CadRunningForUpdate()
    {
        Process[] running = Process.GetProcessesByName("acad");
        foreach (Process process in running)
        {
            if (_updateCadWatchers.ContainsKey(process.Id))
            {
                process.Dispose();
                continue;
            }
            int id = process.Id;
            try
            {
                // Exited may fire off the UI thread. The handler returns early during close or
                // dispatcher shutdown; otherwise it marshals to the dispatcher, disposes the
                // watched handle and resets _nextPluginCheck to MinValue so the next maintenance
                // call passes the time check at once.
                process.Exited += (_, _) =>
                {
                    if (_closed || Dispatcher.HasShutdownStarted) return;
                    Dispatcher.BeginInvoke((Delegate)(() =>
                    {
                        if (_updateCadWatchers.Remove(id, out var watched)) watched.Dispose();
                        if (_closed) return;
                        _nextPluginCheck = DateTimeOffset.MinValue;
                        _ = MaintainPluginPackageAsync();
                    }), Array.Empty<object>());
                };
                // The entry is added before EnableRaisingEvents so an exit that fires right away
                // still finds it. If enabling throws because the process is gone or access is
                // denied, the entry is removed and the handle disposed.
                _updateCadWatchers.Add(id, process);
                process.EnableRaisingEvents = true;
            }
            catch (InvalidOperationException)
            {
                _updateCadWatchers.Remove(id);
                process.Dispose();
            }
            catch (Win32Exception)
            {
                _updateCadWatchers.Remove(id);
                process.Dispose();
            }
        }
        // Counts every acad process found, watched or not.
        return running.Length > 0;
    }

    /// <summary>
    /// Skips work while services are off, the window is closed, an install is running or the
    /// 15-second interval has not passed; callers force a check by resetting _nextPluginCheck.
    /// AutomaticPluginUpdate is built once with inspection, CAD-running and installer callbacks, so
    /// its state carries across calls.
    /// </summary>
    private async Task MaintainPluginPackageAsync()
    {
        if (!_initializeServices || _closed || _installing ||
            DateTimeOffset.UtcNow < _nextPluginCheck) return;
        _nextPluginCheck = DateTimeOffset.UtcNow.AddSeconds(15);
        // Trimming the trailing separator makes GetParent climb one folder: a base directory like
        // C:\X\App\ gives C:\X rather than C:\X\App.
        string packageRoot = Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!.FullName;
        string globalInstall = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Autodesk", "ApplicationPlugins");
        _automaticPluginUpdate ??= new AutomaticPluginUpdate(
            () => AutomaticPluginUpdate.Inspect(packageRoot, globalInstall),
            CadRunningForUpdate,
            async () =>
            {
                // _installing is set only around the installer, which blocks nested maintenance
                // runs and manual clicks; finally clears it even if the installer throws.
                _installing = true;
                try
                {
                    return await RunPluginInstallerAsync(
                        Path.Combine(packageRoot, "RenvaTro.bundle"),
                        Path.Combine(packageRoot, "Install", "install-autocad-plugin.ps1"));
                }
                finally
                {
                    _installing = false;
                }
            },
            null);
        try
        {
            string? automaticMessage = await _automaticPluginUpdate.CheckAsync();
            if (!_closed && automaticMessage is not null) AddLog(automaticMessage);
            // After an install, per-session verification is reset so the next ready CAD session is
            // checked from scratch.
            if (_automaticPluginUpdate.InstallationCompleted)
            {
                _pluginInstalledAwaitingCad = true;
                _pluginReadinessMessage = null;
                _verifiedPluginSession = null;
                _nextLoadedPluginCheck = DateTimeOffset.MinValue;
            }
            _pluginInspectionFailure = null;
            // While an update is still needed, the next check comes after 2 seconds instead of 15.
            if (_automaticPluginUpdate.NeedsUpdate) _nextPluginCheck = DateTimeOffset.UtcNow.AddSeconds(2);
            if (!_closed) ApplyPluginReadiness();
        }
        catch (Exception ex) when (ex is IOException or
                                       UnauthorizedAccessException or
                                       System.Xml.XmlException or
                                       Win32Exception or
                                       JsonException)
        {
            string failure = "配套插件检查暂未完成，将自动重试：" + ex.Message;
            // Each distinct failure text is logged once, and retries follow every 5 seconds;
            // exception types not listed here propagate.
            if (!_closed && _pluginInspectionFailure != failure) AddLog(failure);
            _pluginInspectionFailure = failure;
            _nextPluginCheck = DateTimeOffset.UtcNow.AddSeconds(5);
            if (!_closed) ApplyPluginReadiness();
        }
    }

    /// <summary>
    /// Runs the install script elevated (the runas verb needs UseShellExecute) and reads the
    /// outcome from a unique temp JSON file. Success needs exit code 0 and a true success field.
    /// The third result flag is set when a failure message starts with either AutoCAD-running
    /// prefix, the fourth only on the cancel path. The temp file is deleted in finally.
    /// </summary>
    private static async Task<PluginInstallResult> RunPluginInstallerAsync(string bundle, string script)
    {
        string resultPath = Path.Combine(Path.GetTempPath(), "RenvaTro-install-" + Guid.NewGuid().ToString("N") + ".json");
        var startInfo = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Normal };
        // Adding each argument separately lets the runtime quote paths that contain spaces.
        foreach (string argument in new[] { "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", script, "-BundleSource", bundle, "-ResultFile", resultPath }) startInfo.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(startInfo)!;
            await process.WaitForExitAsync();
            if (!File.Exists(resultPath)) return new(false, "安装程序未完成，请核对系统授权和配套文件。", false, false);
            // GetProperty throws when success or message is missing from the result file.
            using var result = JsonDocument.Parse(await File.ReadAllTextAsync(resultPath));
            bool success = process.ExitCode == 0 && result.RootElement.GetProperty("success").GetBoolean();
            string displayMessage = result.RootElement.GetProperty("message").GetString() ?? "安装未完成。";
            return new(success, displayMessage, !success && (displayMessage.StartsWith("Close AutoCAD before installing.", StringComparison.Ordinal) || displayMessage.StartsWith("AutoCAD started during installation.", StringComparison.Ordinal)), false);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return new(false, "系统安装授权已取消。", false, true);
        }
        finally { if (File.Exists(resultPath)) File.Delete(resultPath); }
    }

    private async void InstallPluginClicked(object? sender, RoutedEventArgs e)
    {
        // Ignored while an install or check is running; otherwise it clears the updater's retry
        // state and bypasses the time limit.
        if (_installing || _automaticPluginUpdate?.IsChecking == true) return;
        _automaticPluginUpdate?.Retry();
        _nextPluginCheck = DateTimeOffset.MinValue;
        await MaintainPluginPackageAsync();
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the desktop assembly. On a read failure it returns an empty string,
    /// which the badge shows as unknown because it is shorter than 8 characters.
    /// </summary>
    private static string ReadDesktopBinaryHash()
    {
        try
        {
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(typeof(MainWindow).Assembly.Location)));
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
    /// <summary>
    /// Always ready when services are not initialized; otherwise the current session must be
    /// verified, with no pending update and no inspection failure.
    /// </summary>
    private bool PluginReady => !_initializeServices || (_status is not null && _verifiedPluginSession == _status.SessionId && _automaticPluginUpdate?.NeedsUpdate != true && _pluginInspectionFailure is null);
    /// <summary>
    /// Example: a version of 1.2.3+abc shows as v1.2.3. Hashes appear as their first 8 characters
    /// in lowercase. Loaded hashes count only when observed in the current session, and needsReload
    /// marks a session where a hash was observed but not verified.
    /// </summary>
    private void UpdateBuildBadge(CadStatus? status)
    {
        string assistantBuild = ProductBuild.Version.Split('+')[0];
        string? fingerprint = status is not null && _observedPluginSession == status.SessionId ? _loadedPluginHash : null;
        bool needsReload = fingerprint is not null && _verifiedPluginSession != status?.SessionId;
        string localFingerprint = DesktopBinaryHash.Length >= 8 ? DesktopBinaryHash[..8].ToLowerInvariant() : "未知";
        string? loadedDomainHash = status is not null && _observedPluginSession == status.SessionId ? _loadedDomainHash : null;
        string loadedFingerprintText = fingerprint is not null && fingerprint.Length >= 8
            ? fingerprint[..8].ToLowerInvariant() + (loadedDomainHash is not null && loadedDomainHash.Length >= 8 ? "/" + loadedDomainHash[..8].ToLowerInvariant() : "") + (needsReload ? " 待更新" : "")
            : status is null ? "未连接" : "核验中";
        string statusText = status is null ? "未连接" : PluginReady ? "已核验" : needsReload ? "待更新生效" : "待核验";
        BuildBadge.Text = $"v{assistantBuild} · {statusText} · 助手 {localFingerprint} · CAD {loadedFingerprintText}";
        string toolTip = $"助手发布标识：{FileVersionInfo.GetVersionInfo(typeof(MainWindow).Assembly.Location).ProductVersion ?? assistantBuild}\n版本核验：{statusText}\n助手 SHA-256：{DesktopBinaryHash}\nCAD 插件版本：{status?.ProductVersion ?? "未连接"}\n实际加载插件 SHA-256：{fingerprint ?? "尚未核验"}\n实际加载绘图程序集 SHA-256：{loadedDomainHash ?? "尚未核验"}";
        BuildBadge.ToolTip = toolTip;
        HeaderProductIcon.ToolTip = toolTip;
        _miniBar?.SetVersion("v" + assistantBuild, toolTip);
    }
    /// <summary>
    /// Requires exactly the four expected keys, an object with no duplicate field names, an integer
    /// version of at least 9, and every expected key present as a string equal to its value
    /// ignoring case.
    /// </summary>
    internal static bool LoadedPluginMatches(JsonElement data, IReadOnlyDictionary<string, string> expected)
    {
        return expected.Count == 4 &&
               new[] { "binaryHash", "contractsHash", "domainHash", "transportHash" }.All(expected.ContainsKey) &&
               data.ValueKind == JsonValueKind.Object &&
               !ToolCatalog.HasDuplicateFields(data) &&
               data.TryGetProperty("version", out JsonElement version) &&
               version.TryGetInt32(out int protocol) && protocol >= 9 &&
               expected.All(pair => data.TryGetProperty(pair.Key, out JsonElement actual) &&
                                    actual.ValueKind == JsonValueKind.String &&
                                    string.Equals(actual.GetString(), pair.Value, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Verification state belongs to one session: a new SessionId clears every verification field.
    /// Only ready sessions with a document are probed, at most every 10 seconds, and a verified
    /// session is never probed again.
    /// </summary>
    private async Task VerifyLoadedPluginAsync(CadStatus status)
    {
        if (!_initializeServices) return;
        if (_inspectedPluginSession != status.SessionId)
        {
            _inspectedPluginSession = status.SessionId;
            _verifiedPluginSession = null;
            _observedPluginSession = null;
            _loadedPluginHash = null;
            _loadedDomainHash = null;
            _nextLoadedPluginCheck = DateTimeOffset.MinValue;
            _pluginReadinessMessage = null;
            _lastPluginDiagnostic = null;
        }
        if (status.Readiness != CadReadiness.Ready || status.Document is null)
        {
            // The waiting message is set only while this session is still unverified.
            if (_verifiedPluginSession != status.SessionId) _pluginReadinessMessage = status.Readiness == CadReadiness.NoDocument ? "CAD已连接，打开图纸后核验绘图组件。" : "CAD已连接，等待命令结束后核验绘图组件。";
            return;
        }
        if (_verifiedPluginSession == status.SessionId || DateTimeOffset.UtcNow < _nextLoadedPluginCheck) return;
        _nextLoadedPluginCheck = DateTimeOffset.UtcNow.AddSeconds(10);
        _pluginReadinessMessage = "正在核验实际加载的 CAD 插件，输入已保留。";
        try
        {
            using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            // Three-second deadline linked to the window lifetime; a timeout ends in the retry
            // message below.
            deadline.CancelAfter(TimeSpan.FromSeconds(3));
            ToolExecutionResult response = await _tools.ExecuteAsync(status.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"), "drawing.sheet.capabilities", status.SessionId, status.Document.Id, SheetDrawingTools.Encode(new SheetCapabilityArguments())), deadline.Token);
            // Expected hashes come from the bundle's Windows folder, reached from the base
            // directory through the parent folder.
            string directory = Path.Combine(AppContext.BaseDirectory, "..", "RenvaTro.bundle", "Contents", "Windows");
            string Hash(string fileName) => HashFile(Path.Combine(directory, fileName));
            var expected = new Dictionary<string, string>
            {
                ["binaryHash"] = Hash("RenvaTro.AutoCAD.dll"),
                ["contractsHash"] = Hash("RenvaTro.Contracts.dll"),
                ["domainHash"] = Hash("RenvaTro.Domain.dll"),
                ["transportHash"] = Hash("RenvaTro.Transport.dll")
            };
            var desktopHashes = new Dictionary<string, string>
            {
                ["contractsHash"] = HashFile(typeof(ProductBuild).Assembly.Location),
                ["domainHash"] = HashFile(typeof(CadPoint).Assembly.Location),
                ["transportHash"] = HashFile(typeof(ToolClient).Assembly.Location)
            };
            // If the desktop's own contracts, domain or transport assemblies differ from the
            // bundle copies, the outcome is recorded as package_invalid and the method returns
            // before reading the reply, leaving the session unverified.
            if (desktopHashes.Any(pair => expected[pair.Key] != pair.Value))
            {
                _pluginReadinessMessage = "助手程序文件不完整，已保留 CAD 连接并停止绘图。请重新运行安装程序修复。";
                _connectionEvidence.Append(new(DateTimeOffset.UtcNow, status.ProcessId, status.SessionId, ProductBuild.Version, status.ProductVersion, "package_invalid", expected, desktopHashes, null));
                return;
            }
            // A well-formed 64-hex binaryHash, and domainHash when present, is recorded even
            // without a match, so the badge can show what is actually loaded.
            if (response.Success && response.Data is { ValueKind: JsonValueKind.Object } loaded &&
                loaded.TryGetProperty("binaryHash", out JsonElement hash) && hash.ValueKind == JsonValueKind.String &&
                hash.GetString() is { Length: 64 } fingerprint && fingerprint.All(Uri.IsHexDigit))
            {
                _observedPluginSession = status.SessionId;
                _loadedPluginHash = fingerprint;
                if (loaded.TryGetProperty("domainHash", out JsonElement domainHash) &&
                    domainHash.ValueKind == JsonValueKind.String &&
                    domainHash.GetString() is { Length: 64 } domainFingerprint &&
                    domainFingerprint.All(Uri.IsHexDigit))
                {
                    _loadedDomainHash = domainFingerprint;
                }
            }
            // Collects only string values for the four expected names, plus any reported load
            // paths, skipping replies with duplicate fields; these feed the evidence record.
            var actual = new Dictionary<string, string>();
            var loadedPaths = new Dictionary<string, string>();
            if (response.Data is { ValueKind: JsonValueKind.Object } evidence &&
                !ToolCatalog.HasDuplicateFields(evidence))
            {
                foreach (string name in expected.Keys)
                    if (evidence.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String)
                        actual[name] = value.GetString() ?? "";
                if (evidence.TryGetProperty("loadedPaths", out JsonElement paths) &&
                    paths.ValueKind == JsonValueKind.Object &&
                    !ToolCatalog.HasDuplicateFields(paths))
                {
                    foreach (string name in expected.Keys)
                        if (paths.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String)
                            loadedPaths[name] = value.GetString() ?? "";
                }
            }
            bool matched = response.Success && response.Data is { } verifiedData && LoadedPluginMatches(verifiedData, expected);
            // The outcome is verified, mismatch when at least one hash string was read, or
            // response_invalid otherwise.
            _connectionEvidence.Append(new(DateTimeOffset.UtcNow, status.ProcessId, status.SessionId, ProductBuild.Version, status.ProductVersion, matched ? "verified" : actual.Count > 0 ? "mismatch" : "response_invalid", expected, actual, loadedPaths));
            if (matched)
            {
                _verifiedPluginSession = status.SessionId;
                // Stores the expected values, which equal the loaded ones ignoring case.
                _loadedPluginHash = expected["binaryHash"];
                _loadedDomainHash = expected["domainHash"];
                _observedPluginSession = status.SessionId;
                _pluginReadinessMessage = null;
                _pluginInstalledAwaitingCad = false;
                UpdateBuildBadge(status);
            }
            else
            {
                var names = new Dictionary<string, string>
                {
                    ["binaryHash"] = "CAD插件",
                    ["contractsHash"] = "通信协议组件",
                    ["domainHash"] = "绘图核心",
                    ["transportHash"] = "连接组件"
                };
                // Lists only components whose hash was reported and differs from the expected
                // value; with none, the message falls back to the capability-version wording.
                string[] mismatches = expected
                    .Where(pair => actual.TryGetValue(pair.Key, out string? value) && value != pair.Value)
                    .Select(pair => names[pair.Key])
                    .ToArray();
                _pluginReadinessMessage = "已找到CAD，但" + (mismatches.Length > 0 ? string.Join("、", mismatches) : "插件能力版本") + "与助手不配套，绘图未启用。请保存并关闭 AutoCAD，助手会自动修复插件；仍不配套时请重新运行安装程序。输入已保留。";
                string diagnostic = $"{status.ProcessId}/{status.SessionId}/{_pluginReadinessMessage}";
                // Logged once per process, session and message, so retries every 10 seconds do not
                // repeat it.
                if (_lastPluginDiagnostic != diagnostic)
                {
                    AddLog(_pluginReadinessMessage + " 助手构建：" + ProductBuild.Version + "；CAD构建：" + status.ProductVersion);
                    _lastPluginDiagnostic = diagnostic;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException or OperationCanceledException)
        {
            // The session stays unverified, so a later call retries once the 10-second interval
            // passes.
            _pluginReadinessMessage = "插件核验未完成，将自动重试。" + (ex is OperationCanceledException ? "CAD 响应超时。" : ex.Message);
        }
    }
}
