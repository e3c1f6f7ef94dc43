/*
 * Runs the parts-list editor's actions and the small scope objects that lambdas use for chat
 * filtering, tool routing, selection reading and plan execution. Each editor handler first commits
 * any pending grid edit, then moves rows between the grid's rows collection, files and the drawing
 * tools. Save and OnPrepareRepair close the dialog by setting DialogResult. SelectionToolScope and
 * PlanExecutionScope reach back into a shared MainWindow owner to update its preview, compact task
 * view and drawing task, and they check owner._closed before touching most of its UI. PlanProgress
 * shares lastCompleted with PlanExecutionScope, so a failed run can mark the step that was running
 * when it ended.
 */
using System.Data;
using System.Net.Http;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    private sealed partial class MainWindowDataEditor
    {
        /// <summary>
        /// Merges the grid into current, sorts the result by display order and writes it as CSV;
        /// the drawing is never touched.
        /// </summary>
        public void OnExportCsv(object sender, RoutedEventArgs e)
        {
            // The cell is committed before the row, so a value still being typed reaches rows
            // before rows is read.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var saveBom = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出明细表 CSV",
                Filter = "CSV 文件 (*.csv)|*.csv",
                DefaultExt = ".csv",
                AddExtension = true,
                FileName = "明细表.csv"
            };
            // A cancelled or closed dialog returns false or null, and both end the handler without
            // writing anything.
            if (saveBom.ShowDialog(owner) != true) return;
            try
            {
                // Invalid grid content makes Replace throw before any bytes are written, so the
                // catch below reports it and leaves no partial file.
                var exported = BomData.Replace(current, [.. rows.Select(row => row.ToReplacement())]);
                var ordered = BomData.DisplayOrder(exported).ToArray();
                // Each sorted row is rebuilt as a draft with its seventh argument set to null and
                // is paired with its total weight for the export.
                File.WriteAllBytes(saveBom.FileName, CommonContent.EncodeCsv(CommonContent.ExportBom(ordered.Select(row => (CommonContent.Part(new BomRowDraft(row.Sequence, row.Code, row.Name, row.Quantity, row.Material, row.UnitWeight, null, row.Remark)), row.TotalWeight)))));
                feedback.Text = $"已导出 {ordered.Length} 行（不含序号）；DWG 未修改。";
            }
            catch (Exception error) when (error is ArgumentException or KeyNotFoundException or IOException or UnauthorizedAccessException)
            {
                // Only argument, missing-key, I/O and permission errors are turned into feedback;
                // any other exception propagates.
                feedback.Text = "导出失败：" + error.Message;
            }
        }
        /// <summary>
        /// Appends the CSV parts after the existing rows instead of replacing them; a parse failure
        /// leaves the grid as it was.
        /// </summary>
        public void OnImportCsv(object sender, RoutedEventArgs e)
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            var openBom = new Microsoft.Win32.OpenFileDialog
            {
                Title = "导入明细表 CSV",
                Filter = "CSV 文件 (*.csv)|*.csv",
                CheckFileExists = true,
                Multiselect = false
            };
            if (openBom.ShowDialog(owner) != true) return;
            try
            {
                var (presets, skipped) = CommonContent.ImportBom(CommonContent.DecodeCsv(File.ReadAllBytes(openBom.FileName)));
                // rows.Select is evaluated again on each call, so each new part's sequence is
                // chosen against the rows present at that point, including rows added earlier in
                // this loop. Each new row has no internal id and an empty total weight.
                foreach (var part in presets) rows.Add(new BomEditRow(CommonContent.Row(part, rows.Select(row => row.Sequence)), null, ""));
                // The Count check guards rows[^1], which would throw on an empty collection.
                if (rows.Count > 0) { grid.SelectedItem = rows[^1]; grid.ScrollIntoView(rows[^1]); }
                // The skipped count appears in the message only when it is above zero.
                feedback.Text = $"已在表后加 {presets.Length} 行" + (skipped > 0 ? $"，跳过 {skipped} 行" : "") + "；请检查网格，再生成保存计划。DWG 尚未修改。";
            }
            catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
            {
                feedback.Text = "导入失败，当前网格和 DWG 未修改：" + error.Message;
            }
        }
        /// <summary>
        /// Replaces the whole grid with workbook rows matched against current. Unlike the CSV
        /// handlers, it does not commit a pending edit first.
        /// </summary>
        public void OnImportExcel(object sender, RoutedEventArgs e)
        {
            var openBom = new Microsoft.Win32.OpenFileDialog
            {
                Title = "导入明细表",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                CheckFileExists = true,
                Multiselect = false
            };
            if (openBom.ShowDialog(owner) != true) return;
            try
            {
                var imported = BomExcelWorkbook.Import(File.ReadAllBytes(openBom.FileName));
                var matched = BomExcelWorkbook.MatchRows(current, imported);
                // The preview is built before rows.Clear, so a throw from Replace or MatchRows
                // leaves the grid unchanged.
                var preview = BomData.DisplayOrder(BomData.Replace(current, matched)).ToArray();
                rows.Clear();
                // Rows are added in preview order, each taken from the matched entry with the same
                // sequence so its internal id is kept. For example, a preview ordered 3, 1, 2
                // fills the grid with the matched entries for 3, 1 and 2, each with the preview's
                // total weight.
                foreach (var row in preview) { var index = Array.FindIndex(matched, item => item.Row.Sequence == row.Sequence); rows.Add(new BomEditRow(matched[index].Row, matched[index].InternalId, row.TotalWeight)); }
                feedback.Text = $"已载入 {rows.Count} 行。按序号匹配的行保留球标关联；请检查网格，再生成保存计划。DWG 尚未修改。";
            }
            catch (Exception error) when (error is ArgumentException or IOException or UnauthorizedAccessException)
            {
                feedback.Text = "导入失败，当前网格和 DWG 未修改：" + error.Message;
            }
        }
        /// <summary>
        /// This is an async void event handler; it can also be called directly with null arguments.
        /// </summary>
        public async void OnCheck(object? sender, RoutedEventArgs? e)
        {
            // The check button is disabled so runs cannot overlap. The repair button stays hidden
            // until a new report asks for it.
            check.IsEnabled = false; repair.Visibility = Visibility.Collapsed;
            try
            {
                // Each call gets a fresh GUID in "N" format (32 hex digits, no hyphens) and an
                // empty JSON object as its parameters.
                var result = await owner._tools.ExecuteAsync(target.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"), "bom.consistency.check", target.SessionId, target.Document.Id, JsonSerializer.SerializeToElement(new { })));
                // The early return still passes through finally, so the check button is
                // re-enabled.
                if (!result.Success || result.Data is null) { auditOutput.Text = "校验失败：" + result.Message; return; }
                var report = JsonSerializer.Deserialize<BomConsistencyReport>(result.Data.Value) ?? throw new InvalidDataException("校验结果为空。");
                auditOutput.Text = report.IsConsistent ? "校验通过：明细表与球标显示值和当前 DWG 数据一致。" : result.Message + Environment.NewLine + string.Join(Environment.NewLine, report.Issues);
                // Repair is offered when either the table or the balloon mismatch count is above
                // zero.
                repair.Visibility = report.TableMismatchCount > 0 || report.BalloonMismatchCount > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception error) when (error is IOException or JsonException or ArgumentException or UnauthorizedAccessException)
            {
                auditOutput.Text = "校验失败：" + error.Message;
            }
            finally { check.IsEnabled = true; }
        }

        /// <summary>
        /// Repair can only be prepared from saved data; with unsaved grid changes, the dialog stays
        /// open and shows a hint.
        /// </summary>
        public void OnPrepareRepair(object sender, RoutedEventArgs e)
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (HasUnsavedChanges())
            {
                feedback.Text = "网格有未保存的修改。请先保存并执行计划，再重新打开校验与修复。";
                return;
            }
            // The flag is set before DialogResult, so it is already true when the dialog closes.
            prepareRepair = true;
            dialog.DialogResult = true;
        }

        /// <summary>
        /// replacement is assigned before validation, so after a rejected save it holds the
        /// rejected rows while the dialog stays open.
        /// </summary>
        public void Save(object? sender, RoutedEventArgs? e)
        {
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            try
            {
                replacement = [.. rows.Select(row => row.ToReplacement())];
                // The return value is discarded; this call only lets ArgumentException or
                // KeyNotFoundException surface before the dialog closes.
                BomData.Replace(current, replacement);
                dialog.DialogResult = true;
            }
            catch (Exception error) when (error is ArgumentException or KeyNotFoundException)
            {
                feedback.Text = error.Message;
            }
        }
    }

    private sealed class TaskChatScope
    {
        public PlanningTaskSnapshot snapshot = null!;
        public string? drawingId;
        public DateTimeOffset now;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so an entry matches by the snapshot id, or by
        /// drawingId when drawingId is set.
        /// </summary>
        internal bool MatchesTask(LocalChatEntry m) => m.TaskId == snapshot.Id || drawingId != null && m.TaskId == drawingId;

        internal bool MatchesTaskHistory(LocalChatEntry m) => m.TaskId == snapshot.Id || drawingId != null && m.TaskId == drawingId;

        /// <summary>
        /// Every converted message gets the snapshot id and the shared timestamp now, so one batch
        /// shares one time.
        /// </summary>
        internal LocalChatEntry ToChatEntry(PlanningMessage m) => new LocalChatEntry(m.Role, m.Content, snapshot.Id, now, null, null, null);
    }

    private sealed class AssistantReplyFilter
    {
        public string id = null!;

        /// <summary>
        /// Both the task id and the "assistant" role must match.
        /// </summary>
        internal bool IsAssistantReply(LocalChatEntry m) => m.TaskId == id && m.Role == "assistant";
    }

    private sealed class ToolRouteScope
    {
        public InputRoute route = null!;
        public string tool = null!;
        public MainWindow owner = null!;
        public CadStatus target = null!;

        /// <summary>
        /// The route's payload is compared with tool ids to find the tool it names.
        /// </summary>
        internal bool IsRoutedTool(ToolDefinition item) => item.Id == route.Payload;

        internal bool IsSelectedTool(ToolDefinition item) => item.Id == tool;
    }

    private sealed class SelectionToolScope
    {
        public JsonElement parameters;
        public ToolRouteScope scope = null!;

        /// <summary>
        /// Reads the live selection and, on success with the window still open, shows it and
        /// prepares a plan from it. The else branch handles both a failed read and a closed window,
        /// and the result is returned either way.
        /// </summary>
        internal async Task<ToolExecutionResult> ReadSelectionAndPrepareAsync(CancellationToken cancellation)
        {
            var result = await scope.owner._tools.ReadSelectionAsync(scope.target, cancellation);
            if (result.Success && !scope.owner._closed)
            {
                var selection = ToolClient.DecodeSelection(result);
                scope.owner.PresentSelection(selection);
                scope.owner.ShowPreparedPlan(ToolPlanFactory.Prepare(scope.target, scope.tool, parameters, selection), selection, true, "本地工具", null, false);
            }
            else
            {
                scope.owner.PlanPreview.Text = result.Message;
            }
            return result;
        }
    }

    private sealed class PlanExecutionScope
    {
        public ToolPlan plan = null!;
        public MainWindow owner = null!;
        public bool conversationPlan;
        public ToolExecutionResult? finalResult;

        internal bool IsMutatingStep(ToolDefinition t) => t.Id == plan.Step.ToolId && t.MutatesDrawing;

        internal bool IsStepTool(ToolDefinition item) => item.Id == plan.Step.ToolId;

        /// <summary>
        /// Runs the plan through either the conversation or the plan runner, keeping view follow
        /// running around the call. It then writes the outcome to the step list, preview, drawing
        /// task and compact view, and archives direct runs.
        /// </summary>
        internal async Task<ToolExecutionResult> ExecutePlanAsync(CancellationToken cancellation)
        {
            var progress = new PlanProgress { scope = this };
            owner.ConsumeSubmittedDraft(owner._compactRequest);
            // Progress starts at step index 0, so an immediate failure marks the first step.
            progress.lastCompleted = 0;
            // View follow begins before execution, and every path below ends it: with false on an
            // exception, which is then rethrown, or with the result's success flag.
            await owner.BeginViewFollowAsync(plan, cancellation);
            ToolExecutionResult result;
            try
            {
                if (conversationPlan)
                {
                    // The stop check is a lambda, so a stop requested during the run is read
                    // between steps, not captured once at the start.
                    result = await owner._conversation.ExecuteAsync(cancellation, () => owner._stopAfterCurrentStep, progress.ReportProgress, owner.RefreshViewFollowAsync, null);
                }
                else
                {
                    result = await owner._planRunner.ExecuteAsync(plan, cancellation, null, () => owner._stopAfterCurrentStep, progress.ReportProgress, owner.RefreshViewFollowAsync);
                }
            }
            catch (Exception)
            {
                await owner.EndViewFollowAsync(plan, false);
                throw;
            }
            await owner.EndViewFollowAsync(plan, result.Success);
            finalResult = result;
            if (!result.Success && owner._compactSteps.Count > progress.lastCompleted)
            {
                // The running marker of the step at index lastCompleted is replaced. For example,
                // lastCompleted 2 with four steps changes the third entry to stopped for
                // plan_cancelled, or to needs-review for any other error.
                owner._compactSteps[progress.lastCompleted] = owner._compactSteps[progress.lastCompleted].Replace("● 执行中", result.ErrorCode == "plan_cancelled" ? "■ 已停止" : "! 未完成/需核对");
            }
            if (!owner._closed)
            {
                owner.PlanPreview.Text = result.Success ? "执行成功：" + TaskResultSummary(plan, result) : TaskFeedback.Failure(result.ErrorCode, result.Message, progress.lastCompleted);
                if (owner._viewControlFailure != null)
                {
                    owner.PlanPreview.Text += "\n" + owner._viewControlFailure;
                }
                // The success prefix is five characters long, so [5..] keeps only the summary text
                // after it.
                var summary = result.Success && owner.PlanPreview.Text.StartsWith("执行成功：", StringComparison.Ordinal) ? owner.PlanPreview.Text[5..] : owner.PlanPreview.Text;
                owner._drawingTask?.Update(result.Success ? DrawingTaskStatus.Succeeded : TaskFeedback.FailureStatus(result.ErrorCode, progress.lastCompleted), summary, result.ErrorCode);
                if (owner._compactSteps.Count > 1)
                {
                    owner.PlanPreview.Text += "\n" + string.Join("\n", owner._compactSteps);
                }
                owner.SetTaskState(result.Success ? "已完成" : "未完成");
                // The title comes from the task status set just above; a missing drawing task
                // falls through to the default title.
                var title = owner._drawingTask?.Snapshot.Status switch
                {
                    DrawingTaskStatus.PartiallyCompleted => "部分完成",
                    DrawingTaskStatus.Unknown => "结果待核对",
                    DrawingTaskStatus.Cancelled => "已停止",
                    DrawingTaskStatus.Succeeded => "绘图已完成",
                    _ => "暂时无法完成"
                };
                // The immediate-execution flag is true only for a direct single-step plan with no
                // view-control failure whose tool is allowed to run at once.
                owner.ShowCompactTask(new CompactTaskState(result.Success ? CompactTaskKind.Success : CompactTaskKind.Attention, title, owner._drawingTask?.Snapshot.Summary ?? result.Message, owner.PlanPreview.Text, false, null, !conversationPlan && owner._viewControlFailure == null && plan.Steps.Count == 1 && LocalInteractionPolicy.ExecuteImmediately(plan.Step.ToolId), null, null, false, false, null, 0, 0, 0, false), !result.Success);
                if (result.Success && plan.Step.ToolId == "cad.selection.read")
                {
                    owner.PresentSelection(ToolClient.DecodeSelection(result));
                }
                else if (ToolPlanFactory.RequiresSelection(plan.Step.ToolId))
                {
                    owner.ClearEditingSelection();
                }
            }
            // Conversation plans are not archived here; only direct runs record a local result.
            if (!owner._closed && !conversationPlan)
            {
                owner.ArchiveLocalResult(plan, (result.Success ? "执行成功：" : "执行未完成：") + result.Message, result.Success);
            }
            return result;
        }
    }

    private sealed partial class PlanProgress
    {
        /// <summary>
        /// This is the index into owner._compactSteps of the step that was running, used when a
        /// failed run marks that step.
        /// </summary>
        public int lastCompleted;
        public PlanExecutionScope scope = null!;
    }
}
