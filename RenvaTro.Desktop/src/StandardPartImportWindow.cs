/*
 * Imports a standard part into a local library and then places published parts in the active
 * drawing. The upper controls take a name, a template path and a workbook path through a conflict
 * check, an optional overwrite reply, staging and analysis, and then publishing. The lower
 * controls list published assets, plan instance parameters for a chosen size and length, and pass
 * that plan to an injected insert callback. The import steps share fields that each step fills and
 * ClearAnalysis empties, so each button acts only when the fields from the step before it are
 * present. The _busy flag blocks closing the window while an analysis, publish or insert is under
 * way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using Microsoft.Win32;

namespace RenvaTro.Desktop;

internal sealed class StandardPartImportWindow : Window
{
    private readonly TextBox _name = new() { MinHeight = 30 };
    private readonly TextBox _template = new() { MinHeight = 30 };
    private readonly TextBox _workbook = new() { MinHeight = 30 };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Rows are LibraryEntry records, so the list shows each entry's composed label rather than the
    /// asset's own text.
    /// </summary>
    private readonly ListBox _library = new() { Height = 125, Margin = new Thickness(0, 6, 0, 0), DisplayMemberPath = nameof(LibraryEntry.Label) };
    private readonly TextBlock _libraryInfo = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly ComboBox _specification = new() { MinHeight = 30, IsEnabled = false };
    private readonly TextBox _length = new() { MinHeight = 30, IsEnabled = false };
    private readonly Button _previewInstance = new() { Content = "预览实例参数", IsEnabled = false, Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBox _insertX = new() { MinHeight = 30, Text = "0" };
    private readonly TextBox _insertY = new() { MinHeight = 30, Text = "0" };
    private readonly Button _insertInstance = new() { Content = "插入当前图纸", IsEnabled = false, Margin = new Thickness(0, 10, 0, 0) };
    private readonly TextBlock _instancePreview = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _confirm = new() { Content = "确认覆盖", IsEnabled = false, Margin = new Thickness(0, 12, 8, 0) };
    private readonly Button _analyze = new() { Content = "分析参数表草稿", IsEnabled = false, Margin = new Thickness(0, 12, 8, 0) };
    private readonly Button _publish = new() { Content = "审核并发布", IsEnabled = false, Margin = new Thickness(0, 12, 8, 0) };
    /// <summary>
    /// _import and _catalog are built on the same library root, so a part that has just been
    /// published appears in the next catalog listing.
    /// </summary>
    private readonly StandardPartImport _import;
    private readonly StandardPartAssetCatalog _catalog;
    /// <summary>
    /// Template inspection and insertion are supplied by the caller, and this window reaches the
    /// drawing only through these two delegates.
    /// </summary>
    private readonly Func<string, Task<TemplateInspection>> _inspectTemplate;
    private readonly Func<StandardPartInsertArguments, Task<ToolExecutionResult>> _insertPart;
    /// <summary>
    /// The plan and requested length from the last successful preview. Changing the specification
    /// or the length clears them, and insert reads only these, so an insert always uses the values
    /// the preview showed.
    /// </summary>
    private StandardPartInstancePlan? _previewPlan;
    private Dictionary<string, string>? _previewRequested;
    /// <summary>
    /// After Check or Reply at most one of these is set: _pending enables the overwrite button, and
    /// _ready enables analysis and is required by Publish.
    /// </summary>
    private StandardPartImportCheck? _pending;
    private StandardPartImportCheck? _ready;
    /// <summary>
    /// The staged copy is disposable and this window owns it, so replacing or dropping it must go
    /// through ClearAnalysis.
    /// </summary>
    private StandardPartImportStage? _stage;
    private StandardPartWorkbookProfile? _profile;
    private TemplateInspection? _inspection;
    private StandardPartSchemaDraft? _draft;
    private bool _busy;

    public StandardPartImportWindow(Window? owner, string? suggestedName,
        Func<string, Task<TemplateInspection>> inspectTemplate,
        Func<StandardPartInsertArguments, Task<ToolExecutionResult>> insertPart, string? selectVersionId = null)
    {
        Owner = owner;
        Title = "标准件导入检查";
        Width = 610;
        Height = 700;
        MinWidth = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        Foreground = Brushes.Black;
        _name.Text = suggestedName ?? "";
        // Both the import checker and the catalog work under
        // LocalApplicationData/RenvaTro/StandardParts.
        var libraryRoot = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "StandardParts");
        _import = new StandardPartImport(libraryRoot);
        _catalog = new StandardPartAssetCatalog(libraryRoot);
        _inspectTemplate = inspectTemplate;
        _insertPart = insertPart;

        var stack = new StackPanel { Margin = new Thickness(20) };
        stack.Children.Add(new TextBlock { Text = "标准件名称" });
        stack.Children.Add(_name);
        stack.Children.Add(new TextBlock { Text = "参数化 DWG 模板", Margin = new Thickness(0, 12, 0, 0) });
        stack.Children.Add(FilePicker(_template, "选择 DWG 模板", "AutoCAD 图纸 (*.dwg)|*.dwg"));
        stack.Children.Add(new TextBlock { Text = "XLSX 规格参数表", Margin = new Thickness(0, 12, 0, 0) });
        stack.Children.Add(FilePicker(_workbook, "选择 XLSX 参数表", "Excel 工作簿 (*.xlsx)|*.xlsx"));
        stack.Children.Add(new TextBlock { Text = "先做路径与同名检查，再从隔离副本只读分析参数表及 DWG 动态块候选。审核发布只保存本地资产，不修改活动图纸。", Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap });
        var buttons = new WrapPanel();
        var check = new Button { Content = "检查附件与同名冲突", Margin = new Thickness(0, 12, 8, 0) };
        check.Click += (_, _) => Check();
        buttons.Children.Add(check);
        _confirm.Click += (_, _) => Reply("覆盖");
        buttons.Children.Add(_confirm);
        _analyze.Click += async (_, _) => await AnalyzeWorkbook();
        buttons.Children.Add(_analyze);
        _publish.Click += (_, _) => Publish();
        buttons.Children.Add(_publish);
        var close = new Button { Content = "取消", Margin = new Thickness(0, 12, 0, 0) };
        // While an overwrite conflict is still open, closing first sends the cancel reply to the
        // import, so the pending check is not left unanswered.
        close.Click += (_, _) => { if (_pending is not null) Reply("取消"); Close(); };
        buttons.Children.Add(close);
        stack.Children.Add(buttons);
        stack.Children.Add(_status);
        stack.Children.Add(new TextBlock { Text = "已发布标准件库", Margin = new Thickness(0, 18, 0, 0) });
        _library.SelectionChanged += (_, _) => ShowSelectedAsset();
        stack.Children.Add(_library);
        stack.Children.Add(_libraryInfo);
        stack.Children.Add(new TextBlock { Text = "预览已发布标准件的实例参数", Margin = new Thickness(0, 16, 0, 0), FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = "规格", Margin = new Thickness(0, 8, 0, 0) });
        stack.Children.Add(_specification);
        stack.Children.Add(new TextBlock { Text = "长度（可留空，按该规格参数表中的 5D 最近值选取）", Margin = new Thickness(0, 8, 0, 0) });
        stack.Children.Add(_length);
        // The IsEnabled guards skip the invalidation that ShowSelectedAsset and
        // ClearInstancePreview cause themselves when they reset these controls.
        _specification.SelectionChanged += (_, _) => { if (_specification.IsEnabled) InvalidatePreview("规格已变化，请重新预览。"); };
        _length.TextChanged += (_, _) => { if (_length.IsEnabled) InvalidatePreview("长度已变化，请重新预览。"); };
        _previewInstance.Click += (_, _) => PreviewInstance();
        stack.Children.Add(_previewInstance);
        stack.Children.Add(_instancePreview);
        stack.Children.Add(new TextBlock { Text = "插入点 X（图纸毫米坐标）", Margin = new Thickness(0, 12, 0, 0) });
        stack.Children.Add(_insertX);
        stack.Children.Add(new TextBlock { Text = "插入点 Y（图纸毫米坐标）", Margin = new Thickness(0, 8, 0, 0) });
        stack.Children.Add(_insertY);
        _insertInstance.Click += async (_, _) => await InsertInstance();
        stack.Children.Add(_insertInstance);
        Content = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Any edit to the three inputs, including a path filled in by a browse dialog, drops the
        // stage and the conflict state, so analysis never runs on a check made for older inputs.
        foreach (var field in new[] { _name, _template, _workbook })
        {
            field.TextChanged += (_, _) =>
            {
                ClearAnalysis();
                _pending = null;
                _ready = null;
                _confirm.IsEnabled = _analyze.IsEnabled = false;
                _status.Text = "输入已变化，请重新检查。";
            };
        }
        Closing += (_, eventArgs) =>
        {
            // Closing is refused while a step runs; otherwise the staged copy is released as the
            // window closes.
            if (_busy) { eventArgs.Cancel = true; return; }
            ClearAnalysis();
        };
        RefreshLibrary(selectVersionId);
    }

    /// <summary>
    /// Builds a row with the text box filling the space and a browse button docked right; the
    /// button must be added first for DockPanel to reserve its place.
    /// </summary>
    private static UIElement FilePicker(TextBox field, string title, string filter)
    {
        var row = new DockPanel();
        var browse = new Button { Content = "浏览…", Margin = new Thickness(8, 0, 0, 0), MinWidth = 70 };
        DockPanel.SetDock(browse, Dock.Right);
        browse.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Title = title, Filter = filter, CheckFileExists = true, Multiselect = false };
            // Only a confirmed dialog writes the path, which fires the text box's TextChanged
            // reset like a manual edit.
            if (dialog.ShowDialog() == true) field.Text = dialog.FileName;
        };
        row.Children.Add(browse);
        row.Children.Add(field);
        return row;
    }

    private void Check()
    {
        // An older stage is disposed before a new check, so a repeated check never leaves two
        // staged copies.
        ClearAnalysis();
        try
        {
            var check = _import.Prepare(_name.Text, new[] { _template.Text, _workbook.Text });
            // Each state maps to exactly one field, and any other state leaves both null and only
            // the message is shown.
            _pending = check.State == StandardPartImportState.AwaitingOverwrite ? check : null;
            _ready = check.State == StandardPartImportState.Ready ? check : null;
            _confirm.IsEnabled = _pending is not null;
            _analyze.IsEnabled = _ready is not null;
            _status.Text = check.State == StandardPartImportState.Ready
                ? "附件检查通过。可从隔离副本分析参数表与 DWG 动态块候选；审核通过后可发布到本地库。"
                : check.Message;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // A failed check clears the state so that neither confirm nor analyze can act on a
            // partial result.
            _pending = null;
            _ready = null;
            _confirm.IsEnabled = _analyze.IsEnabled = false;
            _status.Text = "检查未完成：" + exception.Message;
        }
    }

    private void Reply(string text)
    {
        if (_pending is null)
        {
            return;
        }
        ClearAnalysis();
        // The previous pending check is passed back with the reply text, and the result replaces
        // both fields just as in Check.
        var next = _import.Reply(_pending, text);
        _pending = next.State == StandardPartImportState.AwaitingOverwrite ? next : null;
        _ready = next.State == StandardPartImportState.Ready ? next : null;
        _confirm.IsEnabled = _pending is not null;
        _analyze.IsEnabled = _ready is not null;
        _status.Text = next.State == StandardPartImportState.Ready
            ? "已确认本次冲突。可分析隔离副本；尚未替换旧库或发布标准件。"
            : next.Message;
    }

    private async Task AnalyzeWorkbook()
    {
        // Analysis needs a check that is Ready; otherwise the click does nothing.
        if (_ready is not { } check)
        {
            return;
        }
        // The busy flag is set before the first await, so the window cannot close while the
        // template is being inspected.
        _busy = true;
        _analyze.IsEnabled = _confirm.IsEnabled = false;
        ClearAnalysis();
        _status.Text = "正在复制附件到临时隔离区并读取参数表。不会创建或移动图纸对象……";
        try
        {
            // The steps run in order on the staged copy: the workbook profile and the template
            // inspection both read from the stage, and the draft needs both of them.
            var stage = _import.Stage(check);
            _stage = stage;
            var profile = StandardPartWorkbook.Inspect(File.ReadAllBytes(stage.WorkbookCopy));
            _profile = profile;
            var inspection = await _inspectTemplate(stage.TemplateCopy);
            _inspection = inspection;
            var draft = StandardPartSchema.Draft(check.Name, profile, inspection);
            _draft = draft;
            // Counts only fields mapped with Exact confidence, for the status summary.
            var confident = draft.Fields.Count(field => field.Confidence == StandardPartMappingConfidence.Exact);
            _publish.IsEnabled = stage is not null;
            _status.Text =
                $"隔离副本分析完成：参数行 {profile.Rows.Length}/10000，规格列 {profile.Headers.Length}/256；动态候选：尺寸 {inspection.Parameters.Count(p => !p.ReadOnly)}，可见性 {inspection.Parameters.Count(p => p.AllowedValues is { Length: > 0 })}；高置信字段 {confident}。先不会发布。";
            // A high-confidence draft is approved and published at once without a review window; a
            // failure there keeps the stage, so Publish can still be tried.
            if (draft.HighConfidence)
            {
                try
                {
                    var approved = StandardPartSchemaReview.ApproveExact(check.Name, profile, inspection, stage);
                    var asset = _catalog.Publish(check, stage, approved);
                    _status.Text = $"✅ 已复用已审核 Schema 并直接收入本地标准件库『{asset.Version.Name}』（版本 {asset.Version.VersionId}）。原附件和活动图纸未修改。";
                    // After a direct publish the stage is released and _ready is cleared, so
                    // publishing the same check again needs a new Check.
                    ClearAnalysis();
                    _ready = null;
                    _analyze.IsEnabled = _publish.IsEnabled = false;
                    // Reloading with the new version id selects the part that was just published,
                    // which shows its details.
                    RefreshLibrary(asset.Version.VersionId);
                }
                catch (Exception exception) when (exception is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException or System.InvalidOperationException)
                {
                    _status.Text = "复用已审核规则未完成：" + exception.Message;
                }
            }
            else
            {
                // For a lower-confidence draft the review only reports approval; publishing still
                // requires the Publish button, which opens the review again.
                var review = new StandardPartSchemaReviewWindow(this, profile, inspection, draft);
                if (review.ShowDialog() == true && review.ApprovedInput is not null)
                {
                    _status.Text = "❓ 已批准规则，正在写入隔离候选并复核。要收入本地库，请点「审核并发布」；不会直接绑定现有图纸。";
                }
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException or System.InvalidOperationException or System.OperationCanceledException)
        {
            // Any failure while staging or analysing discards the whole attempt and needs a new
            // Check.
            _status.Text = "分析或审核失败：" + exception.Message;
            ClearAnalysis();
            _ready = null;
            _analyze.IsEnabled = _publish.IsEnabled = false;
        }
        finally
        {
            _busy = false;
        }
    }

    private void Publish()
    {
        // Publish needs every analysis product and a Ready check, so it does nothing until
        // AnalyzeWorkbook has finished.
        if (_ready is not { } check || _stage is null || _profile is null || _inspection is null || _draft is null)
        {
            return;
        }
        _busy = true;
        _publish.IsEnabled = false;
        try
        {
            StandardPartApprovedSchema approved;
            // The path is chosen again from the draft's confidence: exact approval, or a review
            // whose approved input is validated against the stage.
            if (_draft.HighConfidence)
            {
                approved = StandardPartSchemaReview.ApproveExact(check.Name, _profile, _inspection, _stage);
            }
            else
            {
                var review = new StandardPartSchemaReviewWindow(this, _profile, _inspection, _draft);
                if (review.ShowDialog() != true || review.ApprovedInput is null)
                {
                    // A cancelled review returns while the stage is still kept; the finally block
                    // then enables Publish again so the user can retry.
                    return;
                }
                approved = StandardPartSchemaReview.Review(check.Name, _profile, _inspection, review.ApprovedInput, true, _stage);
            }
            // On success the stage is disposed and _ready cleared, so the finally block leaves
            // Publish disabled, because _stage is now null.
            var published = _catalog.Publish(check, _stage, approved);
            _status.Text = $"✅ 已收入本地标准件库『{published.Version.Name}』。版本 {published.Version.VersionId}；可先预览，再输入图纸坐标插入。原附件和活动图纸未修改。";
            ClearAnalysis();
            _ready = null;
            _analyze.IsEnabled = false;
            RefreshLibrary(published.Version.VersionId);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or InvalidDataException or UnauthorizedAccessException or System.InvalidOperationException)
        {
            _status.Text = "发布未完成：" + exception.Message;
            ClearAnalysis();
            _ready = null;
            _analyze.IsEnabled = false;
        }
        finally
        {
            _busy = false;
            // Publish is enabled again exactly when a stage is still held, for example after a
            // cancelled review.
            _publish.IsEnabled = _stage is not null;
        }
    }

    private void ClearAnalysis()
    {
        // This is the only place a stage is disposed; every reset path calls this method, so a
        // staged copy is never left open.
        _stage?.Dispose();
        _stage = null;
        _profile = null;
        _inspection = null;
        _draft = null;
        _publish.IsEnabled = false;
    }

    /// <summary>
    /// Pairs an asset with the text the library list shows for it.
    /// </summary>
    private sealed record LibraryEntry(StandardPartAsset Asset, string Label);

    private void RefreshLibrary(string? selectVersionId = null)
    {
        try
        {
            // The label joins the asset's name, part type and standard code with middle dots.
            var entries = _catalog.List().Select(asset => new LibraryEntry(asset,
                $"{asset.Version.Name} · {asset.Version.Schema.PartType} · {asset.Version.Schema.StandardCode}")).ToArray();
            // Replacing the item source resets the selection, which runs ShowSelectedAsset and
            // clears the instance preview.
            _library.ItemsSource = entries;
            if (selectVersionId is not null)
            {
                // If no entry has the id, FirstOrDefault leaves no selection; if one matches,
                // selecting it fills the library details through SelectionChanged.
                _library.SelectedItem = entries.FirstOrDefault(item => item.Asset.Version.VersionId == selectVersionId);
            }
            // The details text set by that selection is kept; the count is shown only when nothing
            // is selected.
            _libraryInfo.Text = entries.Length == 0
                ? "本地库暂无已发布标准件。"
                : _library.SelectedItem is null
                    ? $"本地库共 {entries.Length} 项；选择一项查看规格。"
                    : _libraryInfo.Text;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _library.ItemsSource = null;
            _libraryInfo.Text = "本地库列表读取失败：" + exception.Message;
            ClearInstancePreview();
        }
    }

    private void ShowSelectedAsset()
    {
        ClearInstancePreview();
        // The positional pattern accepts only a LibraryEntry and takes its asset, so a cleared
        // selection just leaves the preview empty.
        if (_library.SelectedItem is not LibraryEntry(StandardPartAsset asset, _))
        {
            return;
        }
        var schema = asset.Version.Schema;
        // Single requires exactly one schema field whose column is the specification column.
        var specification = schema.Fields.Single(field => field.ExcelColumn == schema.SpecificationColumn);
        // At most 20 values are listed, and an ellipsis marks any beyond that; for example, 25
        // sizes show the first 20 followed by the ellipsis.
        var preview = string.Join("、", specification.Values.Take(20));
        if (specification.Values.Length > 20)
        {
            preview += "……";
        }
        var type = schema.SpecificationType == StandardPartSpecificationType.Thread ? "螺纹型" : "数值型";
        _libraryInfo.Text = $"版本：{asset.Version.VersionId}\n规格类型：{type}；" +
            $"可选规格 {specification.Values.Length} 项：{preview}\n先预览实例参数，再填写插入点坐标。";
        _specification.ItemsSource = specification.Values;
        _specification.IsEnabled = specification.Values.Length > 0;
        // Selecting the first size by default lets Preview work at once, since PreviewInstance
        // returns when no size is selected.
        _specification.SelectedIndex = specification.Values.Length > 0 ? 0 : -1;
        // The length box is enabled only if the schema has one of the four fixed length column
        // names, which PreviewInstance also looks for.
        _length.IsEnabled = schema.Fields.Any(field => field.ExcelColumn is "长度" or "公称长度" or "螺杆长度" or "L");
        _previewInstance.IsEnabled = _specification.IsEnabled;
        _instancePreview.Text = "预览只读取已发布资产，不会向图纸插入标准件。";
    }

    /// <summary>
    /// Resets every preview control, so insertion is impossible until a new asset is selected and
    /// previewed.
    /// </summary>
    private void ClearInstancePreview()
    {
        _previewPlan = null;
        _previewRequested = null;
        _insertInstance.IsEnabled = false;
        _specification.ItemsSource = null;
        _specification.IsEnabled = false;
        _length.Text = "";
        _length.IsEnabled = false;
        _previewInstance.IsEnabled = false;
        _instancePreview.Text = "";
    }

    private void PreviewInstance()
    {
        // Any earlier plan is dropped before validation, so a failed preview leaves Insert
        // disabled.
        _previewPlan = null;
        _previewRequested = null;
        _insertInstance.IsEnabled = false;
        if (_library.SelectedItem is not LibraryEntry(StandardPartAsset asset, _) ||
            _specification.SelectedItem is not string specification)
        {
            return;
        }
        try
        {
            // The first field whose column matches one of the fixed length names becomes the key
            // for a requested length.
            var lengthColumn = asset.Version.Schema.Fields.Select(field => field.ExcelColumn)
                .FirstOrDefault(item => item is "长度" or "公称长度" or "螺杆长度" or "L");
            IReadOnlyDictionary<string, string>? requested = null;
            // An empty length passes no request, and the planner chooses the length; a typed
            // length with no length column is refused.
            if (!string.IsNullOrWhiteSpace(_length.Text))
            {
                if (lengthColumn is null)
                {
                    _instancePreview.Text = "该标准件没有长度列，请清空长度输入。";
                    return;
                }
                requested = new Dictionary<string, string> { [lengthColumn] = _length.Text.Trim() };
            }
            // The planner either returns a plan or a message; only a plan enables Insert.
            var result = StandardPartInstancePlanner.Plan(asset, specification, requested);
            if (result.Plan is not { } plan)
            {
                _instancePreview.Text = "无法生成实例参数：" + result.Message;
                return;
            }
            _previewPlan = plan;
            // The requested length is kept with ordinal key comparison, so the insert gets the
            // same request the planner saw.
            _previewRequested = requested?.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal);
            _insertInstance.IsEnabled = true;
            _instancePreview.Text =
                $"{plan.Name} · 规格 {plan.Specification}" +
                (plan.Length is null ? "" : $" · 长度 {plan.Length}{(plan.UsedDefaultLength ? "（由参数表按 5D 选取）" : "")}") +
                $"\n资产版本：{plan.VersionId}\n" +
                string.Join("\n", plan.Assignments.Select(item =>
                    $"{item.ExcelColumn}：{item.Value} → {item.CadBlock} / {item.CadParameter}")) +
                "\n请确认参数，再填写 X/Y 坐标插入当前图纸。";
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.InvalidOperationException)
        {
            _instancePreview.Text = "预览未完成：" + exception.Message;
        }
    }

    /// <summary>
    /// Called when the size or the length changes; the old plan is dropped so Insert cannot use
    /// parameters that differ from the shown ones.
    /// </summary>
    private void InvalidatePreview(string message)
    {
        _previewPlan = null;
        _previewRequested = null;
        _insertInstance.IsEnabled = false;
        _instancePreview.Text = message;
    }

    private async Task InsertInstance()
    {
        // An insert is refused while another step is busy or when no preview plan exists.
        if (_busy || _previewPlan is not { } plan)
        {
            return;
        }
        // Coordinates are parsed with the invariant culture: "12.5" and "1e3" (1000) are accepted,
        // "12,5" is rejected, and NaN or infinity is rejected by the IsFinite checks.
        if (!double.TryParse(_insertX.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !double.TryParse(_insertY.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !double.IsFinite(x) || !double.IsFinite(y))
        {
            _status.Text = "请填写有限数值的 X/Y 图纸坐标，单位为毫米。";
            return;
        }
        // The busy flag and the disabled button stop a second insert while the callback is
        // awaited.
        _busy = true;
        _insertInstance.IsEnabled = false;
        try
        {
            _status.Text = "正在向当前图纸插入标准件……";
            var result = await _insertPart(new StandardPartInsertArguments(plan, _previewRequested, x, y));
            // On success the status shows the callback's message and the new entity handle.
            _status.Text = result.Success ? result.Message + " · 句柄 " + result.EntityHandle : "插入未完成：" + result.Message;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or System.InvalidOperationException or OperationCanceledException)
        {
            // An exception leaves the result unknown, so the message asks the user to check the
            // drawing instead of reporting a failure.
            _status.Text = "插入结果未确认，请检查当前图纸后再操作：" + exception.Message;
        }
        finally
        {
            _busy = false;
            // The same plan stays usable after an insert, so the part can be inserted again at
            // other coordinates.
            _insertInstance.IsEnabled = _previewPlan is not null;
        }
    }
}
