/*
 * Nested helpers for the main window, each holding a reference to the window or its controls and
 * working on that shared state. PlanProgressReporter and PlanToolCallbacks are used while a
 * drawing plan runs: one redraws the step list and task card after each tool report, and the other
 * reads status, runs tools only while the account is unchanged, and records results.
 * StandardDrawerBuilder builds the standard-parts category tree and its filters from the window's
 * drawer selection fields. The two preset strips follow one rule: every change builds a new
 * document through CommonContent and passes it to Save, which stores it, swaps it in and redraws
 * the chips. FileHashCheck compares SHA-256 digests of files in a folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    /// <summary>
    /// The caller sets Window and Plan before the first Report; LastCompleted starts at zero and
    /// tells whether a report closes a step or starts the next one.
    /// </summary>
    private sealed class PlanProgressReporter
    {
        public int LastCompleted;
        public MainWindow Window;
        public ToolPlan Plan;

        internal void Report(int completed, int total, string toolId)
        {
            // Single throws unless exactly one catalog definition has this id, so every reported
            // tool id must be in ToolCatalog.
            var toolName = ToolCatalog.Definitions.Single(t => t.Id == toolId).Name;
            Window._drawingTask?.Progress(completed, total, toolName);
            // Example: with LastCompleted 2, a report of 3 marks line index 2 (step 3) as done. A
            // second report of 3 is not greater, so index 3 (step 4) shows as running.
            var finished = completed > LastCompleted;
            var index = finished ? completed - 1 : completed;
            // Pads the list with empty lines so the indexed write below stays in range; lines
            // never reported show as blank in the preview.
            while (Window._compactSteps.Count <= index)
            {
                Window._compactSteps.Add("");
            }
            // Math.Min clamps to the last plan step, so an index at or past the step count still
            // shows the final step's text.
            Window._compactSteps[index] =
                $"{index + 1}. {(finished ? "✓ 已完成" : "● 执行中")} · {PlanPresentation.Step(Plan.Steps[Math.Min(index, Plan.Steps.Count - 1)])}";
            // Stored after the line is built, so the next report is compared with this one.
            LastCompleted = completed;
            Window.PlanPreview.Text = $"{Plan.DocumentName} · {completed}/{total}\n" + string.Join("\n", Window._compactSteps);
            // The stop request changes the headline, and the boolean after the preview text is its
            // inverse; completed and total also go into the card, and the last argument is true
            // only for plans with more than one step.
            Window.ShowCompactTask(
                new CompactTaskState(
                    CompactTaskKind.Running,
                    Window._stopAfterCurrentStep ? "将在当前步骤结束后停止" : "正在执行 · " + toolName,
                    $"{Plan.DocumentName} · 已确认完成 {completed}/{total} 步",
                    Window.PlanPreview.Text,
                    !Window._stopAfterCurrentStep,
                    null,
                    false,
                    null,
                    null,
                    false,
                    false,
                    null,
                    completed,
                    total,
                    0,
                    false),
                Plan.Steps.Count > 1);
        }
    }

    /// <summary>
    /// Expected and Actual map the same keys to hex digests, and Names maps those keys to display
    /// names.
    /// </summary>
    private sealed class FileHashCheck
    {
        public string Folder;
        public Dictionary<string, string> Expected;
        public Dictionary<string, string> Actual;
        public Dictionary<string, string> Names;

        internal string HashFile(string name)
        {
            // Reads the whole file into memory; Convert.ToHexString gives uppercase hex, and the
            // comparisons below ignore case, so lowercase expected digests still match.
            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(Folder, name))));
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException when the key is absent, so every key passed in
        /// must exist in Expected.
        /// </summary>
        internal bool DiffersFromExpected(KeyValuePair<string, string> pair)
        {
            return !string.Equals(pair.Value, Expected[pair.Key], StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True when the key has no entry in Actual or its digest differs, ignoring case.
        /// </summary>
        internal bool MissingOrDifferent(KeyValuePair<string, string> pair)
        {
            return !Actual.TryGetValue(pair.Key, out var actual)
                || !string.Equals(actual, pair.Value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Names must hold every key passed here; the indexer throws otherwise.
        /// </summary>
        internal string DisplayName(KeyValuePair<string, string> pair)
        {
            return Names[pair.Key];
        }
    }

    /// <summary>
    /// A selection is kept in two window fields: _drawerFamilyId for entries with a family, and
    /// _drawerEmptyCategory for entries or categories without one. Each selection handler sets both
    /// and then calls RefreshStandardDrawer.
    /// </summary>
    private sealed class StandardDrawerBuilder
    {
        public MainWindow Window;
        public string Query;

        internal TreeViewItem CategoryItem(string name, (string Label, string FamilyId)[] entries)
        {
            // && binds tighter than ||, so the category opens when it holds the selected family
            // entry or the selected entry without a family, which keeps the current selection
            // visible in the tree.
            var category = new TreeViewItem
            {
                Header = name,
                IsExpanded = entries.Any(e =>
                    e.FamilyId != null && e.FamilyId == Window._drawerFamilyId
                    || e.FamilyId == null && e.Label == Window._drawerEmptyCategory),
            };

            foreach (var entry in entries)
            {
                var selected = entry.FamilyId != null
                    ? entry.FamilyId == Window._drawerFamilyId
                    : entry.Label == Window._drawerEmptyCategory;
                // A null family id, or one FindFamily cannot resolve, counts as 0, and the row
                // then gets the "not yet entered" label.
                var count = entry.FamilyId != null
                    ? BuiltInStandardParts.FindFamily(entry.FamilyId)?.Parts.Count ?? 0
                    : 0;

                var title = new TextBlock
                {
                    Text = entry.Label,
                    FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal,
                };
                // A resource reference, not a fixed brush, so the colour follows later changes to
                // the named resources.
                title.SetResourceReference(TextBlock.ForegroundProperty, selected ? "AppAccentBrush" : "AppForegroundBrush");

                var countLabel = Label(count > 0 ? $"已录入 {count} 种" : "尚未录入", 10d, false);
                countLabel.Margin = new Thickness(12, 0, 0, 0);
                countLabel.VerticalAlignment = VerticalAlignment.Center;

                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(title);
                row.Children.Add(countLabel);

                var border = new Border
                {
                    Child = row,
                    Padding = new Thickness(6, 3, 8, 3),
                    CornerRadius = new CornerRadius(4),
                    BorderThickness = selected ? new Thickness(3, 0, 0, 0) : new Thickness(0),
                };
                if (selected)
                {
                    border.SetResourceReference(Border.BackgroundProperty, "AppTabSelectedBrush");
                    border.SetResourceReference(Border.BorderBrushProperty, "AppAccentBrush");
                }

                var item = new TreeViewItem
                {
                    Header = border,
                    Tag = entry.FamilyId,
                };
                // Selected is a bubbling routed event; marking it handled keeps ancestor items
                // from reacting to the same selection.
                item.Selected += (_, e) =>
                {
                    Window._drawerFamilyId = entry.FamilyId;
                    // Choosing a family clears the empty-category marker, and choosing an entry
                    // without a family stores its label, so exactly one field describes the
                    // selection.
                    Window._drawerEmptyCategory = entry.FamilyId == null ? entry.Label : null;
                    Window.RefreshStandardDrawer();
                    e.Handled = true;
                };
                category.Items.Add(item);
            }

            // A category with no entries becomes selectable itself and records its own name as the
            // empty category, clearing any family selection.
            if (entries.Length == 0)
            {
                category.Selected += (_, e) =>
                {
                    Window._drawerFamilyId = null;
                    Window._drawerEmptyCategory = name;
                    Window.RefreshStandardDrawer();
                    e.Handled = true;
                };
            }

            return category;
        }

        /// <summary>
        /// When no family is selected (_drawerFamilyId null), only rows whose FamilyId is also null
        /// match.
        /// </summary>
        internal bool IsInSelectedFamily(StandardPartSelectionRow row)
        {
            return row.Part.FamilyId == Window._drawerFamilyId;
        }

        /// <summary>
        /// An empty query matches every asset. Otherwise it is a case-insensitive substring test
        /// over name, standard code and part type joined with single spaces, so Query must not be
        /// null.
        /// </summary>
        internal bool MatchesQuery(StandardPartAsset asset)
        {
            return Query.Length == 0
                || (asset.Version.Name + " " + asset.Version.Schema.StandardCode + " " + asset.Version.Schema.PartType)
                    .Contains(Query, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The handler keeps the asset and opens the import panel with its version name when fired.
        /// </summary>
        internal RoutedEventHandler ImportHandler(StandardPartAsset asset)
        {
            return (_, _) => Window.OpenStandardPartImportPanel(asset.Version.Name);
        }
    }

    /// <summary>
    /// Document is replaced, never changed in place. Editors maps preset value keys to the form's
    /// text boxes, and Owner is the parent of the dialogs.
    /// </summary>
    private sealed class TitlePresetStrip
    {
        public TitlePresetDocument Document;
        public TextBlock Status;
        public WrapPanel Chips;
        public StripColors Colors;
        public IReadOnlyDictionary<string, TextBox> Editors;
        public Window Owner;
        public ContextMenu MoreMenu;
        public Button More;

        /// <summary>
        /// Only IO and access errors are caught; on failure Document and the chips stay as they
        /// were and the status shows the error. The return value lets callers report success only
        /// after a real save.
        /// </summary>
        internal bool Save(TitlePresetDocument next)
        {
            try
            {
                CommonContent.Save(next);
                Document = next;
                Render();
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Status.Text = "常用标题栏保存失败：" + exception.Message;
                return false;
            }
        }

        internal void Render()
        {
            // Rebuilds every chip from Document on each call, with a hint text in place of chips
            // when there are no presets.
            Chips.Children.Clear();
            if (Document.Presets.Length == 0)
            {
                Chips.Children.Add(new TextBlock
                {
                    Text = "还没有。填好下面的内容后点「＋ 存当前标题栏」。",
                    Foreground = Colors.Muted,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            foreach (var preset in Document.Presets)
            {
                var isDefault = preset.Name == Document.DefaultName;
                // Copied into a local so each chip's closures keep this preset's name.
                var name = preset.Name;
                var chip = Chip(
                    Colors,
                    (isDefault ? "★ " : "") + preset.Name,
                    CommonContent.Signers(preset),
                    string.Join("\n", preset.Values.Select(PresetValueLine)));
                chip.Click += (_, _) =>
                {
                    // Only keys with a matching editor are filled, and the others are ignored;
                    // filled counts the boxes actually written for the status text.
                    var filled = 0;
                    foreach (var (key, value) in preset.Values)
                    {
                        if (Editors.TryGetValue(key, out var editor))
                        {
                            editor.Text = value;
                            filled++;
                        }
                    }
                    Status.Text = $"已把「{name}」的 {filled} 项填进表单，点「生成预览计划」写进图。";
                };

                var menu = new ContextMenu();
                // Passing null to SetDefault clears the default, so the same item both sets and
                // clears it.
                menu.Items.Add(Item(
                    isDefault ? "取消默认" : "设为默认（新建图框自动用它）",
                    () => Save(CommonContent.SetDefault(Document, isDefault ? null : name))));
                menu.Items.Add(Item("改名…", () =>
                {
                    // A null result means the dialog was cancelled and nothing is saved.
                    var renamed = AskText(Owner, "改名", name);
                    if (renamed != null)
                    {
                        Save(CommonContent.Rename(Document, name, renamed));
                    }
                }));
                // Moves the preset one place left (-1) or right (+1) through CommonContent.Move
                // and saves the result.
                menu.Items.Add(Item("左移", () => Save(CommonContent.Move(Document, name, -1))));
                menu.Items.Add(Item("右移", () => Save(CommonContent.Move(Document, name, 1))));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("删除", () =>
                {
                    // Removal needs confirmation and happens only on OK.
                    if (MessageBox.Show(Owner, "删除常用标题栏「" + name + "」？", "删除", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                    {
                        Save(CommonContent.Remove(Document, name));
                    }
                }));
                chip.ContextMenu = menu;
                Chips.Children.Add(chip);
            }
        }

        internal void SaveCurrent_Click(object sender, RoutedEventArgs e)
        {
            // Takes every editor's text with ordinal keys. Clean is used only to test for
            // emptiness and to suggest a name; the raw values are what gets stored.
            var values = Editors.ToDictionary(entry => entry.Key, entry => entry.Value.Text, StringComparer.Ordinal);
            if (CommonContent.Clean(values).Count == 0)
            {
                Status.Text = "表单还没有填写内容，没有可存的。";
                return;
            }

            var name = AskText(Owner, "存为常用标题栏", CommonContent.SuggestName(CommonContent.Clean(values)));
            if (name == null)
            {
                return;
            }

            try
            {
                // Add may throw ArgumentException, and its message is shown as is with the
                // document unchanged.
                if (Save(CommonContent.Add(Document, name, values)))
                {
                    Status.Text = "已存为常用标题栏。";
                }
            }
            catch (ArgumentException exception)
            {
                Status.Text = exception.Message;
            }
        }

        internal void Import()
        {
            var dialog = new OpenFileDialog
            {
                Title = "导入常用标题栏",
                Filter = "CSV 文件 (*.csv)|*.csv",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(Owner) != true)
            {
                return;
            }

            try
            {
                // Parsing and merging finish before Save, and Save swaps Document only after the
                // write succeeds, which is why a failure leaves the existing presets untouched.
                var (presets, skipped) = CommonContent.ImportTitles(CommonContent.DecodeCsv(File.ReadAllBytes(dialog.FileName)));
                if (Save(CommonContent.Merge(Document, presets)))
                {
                    // The count is the number of presets read from the file, not how many the
                    // merge kept.
                    Status.Text = $"已导入 {presets.Length} 个常用标题栏"
                        + (skipped > 0 ? $"，跳过 {skipped} 行空内容" : "")
                        + "。";
                }
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
            {
                Status.Text = "导入失败，原有内容未改动：" + exception.Message;
            }
        }

        internal void Export()
        {
            // Returns early, so no dialog opens and no empty file is written.
            if (Document.Presets.Length == 0)
            {
                Status.Text = "还没有常用标题栏可导出。";
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "导出常用标题栏",
                Filter = "CSV 文件 (*.csv)|*.csv",
                DefaultExt = ".csv",
                AddExtension = true,
                FileName = "常用标题栏.csv",
            };
            if (dialog.ShowDialog(Owner) != true)
            {
                return;
            }

            try
            {
                // File.WriteAllBytes replaces an existing file at the chosen path.
                File.WriteAllBytes(dialog.FileName, CommonContent.EncodeCsv(CommonContent.ExportTitles(Document.Presets)));
                Status.Text = $"已导出 {Document.Presets.Length} 个常用标题栏，可直接发给别人导入。";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Status.Text = "导出失败：" + exception.Message;
            }
        }

        internal void More_Click(object sender, RoutedEventArgs e)
        {
            // Anchors the menu to the More button and opens it on a normal click, not only on
            // right-click.
            MoreMenu.PlacementTarget = More;
            MoreMenu.IsOpen = true;
        }
    }

    /// <summary>
    /// AccountGeneration is taken from the account snapshot when the plan starts, and ExecuteAsync
    /// compares against it before every tool call.
    /// </summary>
    private sealed class PlanToolCallbacks
    {
        public StatusClient StatusClient;
        public MainWindow Window;
        public long AccountGeneration;

        internal Task<CadStatus> ReadStatusAsync(WorkflowTarget target, CancellationToken ct)
        {
            return StatusClient.ReadAsync(target.ProcessId, target.SessionId, ct);
        }

        internal Task<ToolExecutionResult> ExecuteAsync(WorkflowTarget target, string id, string requestId, JsonElement payload, CancellationToken ct)
        {
            // The != true test also covers a null account. A lost write right or a new account
            // generation fails this and each later step with "account_changed" before any tool is
            // called.
            if (Window._account?.Snapshot.CanWrite != true || Window._account.Snapshot.Generation != AccountGeneration)
            {
                return Task.FromResult(ToolExecutionResult.Failed("account_changed", "账号状态已变化，后续阶段未执行。"));
            }
            return Window._tools.ExecuteAsync(
                target.ProcessId,
                new ToolInvocation(
                    1,
                    requestId,
                    id,
                    target.SessionId,
                    target.DocumentId,
                    payload),
                ct);
        }

        /// <summary>
        /// Stores the result's entity handle on the drawing task and, when view following is on,
        /// moves the view to the stage state.
        /// </summary>
        internal async Task RecordResultAsync(ToolExecutionResult result)
        {
            Window._drawingTask?.RecordEntity(result.EntityHandle);
            // Read once into a local, so a later change to the field does not affect this call;
            // the view call uses the window's lifetime token rather than a per-step token.
            var plan = Window._viewFollowPlan;
            if (plan is not null)
            {
                var state = await Window.ViewControlAsync(plan, "stage", Window._lifetime.Token);
                Window.ApplyViewState(state);
            }
        }
    }

    private sealed partial class CommonPartsStrip
    {
        /// <summary>
        /// Same Save, Render and import pattern as the title strip, but each entry is a single
        /// parts-list row and Grid supplies the row to save.
        /// </summary>
        public BomPartDocument Document;
        public TextBlock Status;
        public WrapPanel Chips;
        public StripColors Colors;
        public DataGrid Grid;
        public ObservableCollection<BomEditRow> Rows;
        public Window Owner;
        public ContextMenu MoreMenu;
        public Button More;

        internal bool Save(BomPartDocument next)
        {
            try
            {
                CommonContent.Save(next);
                Document = next;
                Render();
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Status.Text = "常用零件保存失败：" + exception.Message;
                return false;
            }
        }

        internal void Render()
        {
            Chips.Children.Clear();
            if (Document.Parts.Length == 0)
            {
                Chips.Children.Add(new TextBlock
                {
                    Text = "还没有。选中表里一行，点「＋ 存选中行」。",
                    Foreground = Colors.Muted,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }

            for (var index = 0; index < Document.Parts.Length; index++)
            {
                // One CommonPartChip per entry keeps the index and part for its click and menu
                // handlers.
                var actions = new CommonPartChip
                {
                    strip = this,
                    index = index,
                    part = Document.Parts[index],
                };
                var part = actions.part;
                var chip = Chip(
                    Colors,
                    CommonContent.Caption(part),
                    CommonContent.Detail(part),
                    $"代号：{part.Code}\n名称：{part.Name}\n数量：{part.Quantity}\n材料：{part.Material}\n单件重量：{part.UnitWeight}\n备注：{part.Remark}");
                chip.Click += actions.AddRow;

                var menu = new ContextMenu();
                menu.Items.Add(Item("左移", actions.MoveLeft));
                menu.Items.Add(Item("右移", actions.MoveRight));
                menu.Items.Add(new Separator());
                menu.Items.Add(Item("删除", actions.Remove));
                chip.ContextMenu = menu;
                Chips.Children.Add(chip);
            }
        }

        internal void SaveSelected_Click(object sender, RoutedEventArgs e)
        {
            // Commits the cell and then the row, so text still being edited reaches the BomEditRow
            // before it is read.
            Grid.CommitEdit(DataGridEditingUnit.Cell, true);
            Grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (Grid.SelectedItem is not BomEditRow row)
            {
                Status.Text = "先在表里点选一行，再存为常用零件。";
                return;
            }

            try
            {
                var draft = new BomRowDraft(row.Sequence, row.Code, row.Name, row.Quantity, row.Material, row.UnitWeight, null, row.Remark);
                // AddPart may throw ArgumentException; its message is shown and nothing is saved.
                if (Save(CommonContent.AddPart(Document, CommonContent.Part(draft))))
                {
                    Status.Text = "已存为常用零件（不含序号）。";
                }
            }
            catch (ArgumentException exception)
            {
                Status.Text = exception.Message;
            }
        }

        internal void Import()
        {
            var dialog = new OpenFileDialog
            {
                Title = "导入常用零件",
                Filter = "CSV 文件 (*.csv)|*.csv",
                CheckFileExists = true,
            };
            if (dialog.ShowDialog(Owner) != true)
            {
                return;
            }

            try
            {
                var (parts, skipped) = CommonContent.ImportBom(CommonContent.DecodeCsv(File.ReadAllBytes(dialog.FileName)));
                var before = Document.Parts.Length;
                // If Save fails, it has already written the error to the status line, so this only
                // returns.
                if (!Save(CommonContent.MergeParts(Document, parts)))
                {
                    return;
                }
                // Derived from the length change. Example: 5 rows imported into 3 existing entries
                // that become 6 gives added 3 and notAdded 2, shown as already present or over the
                // limit.
                var added = Document.Parts.Length - before;
                var notAdded = parts.Length - added;
                Status.Text = $"已导入 {added} 个常用零件"
                    + (notAdded > 0 ? $"，{notAdded} 个已有或超出上限" : "")
                    + (skipped > 0 ? $"，跳过 {skipped} 行" : "")
                    + "。";
            }
            catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
            {
                Status.Text = "导入失败，原有内容未改动：" + exception.Message;
            }
        }
    }
}
