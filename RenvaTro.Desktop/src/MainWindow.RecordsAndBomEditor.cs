/*
 * Main-window code-behind that keeps the title-bar button matched to the window state, refreshes
 * plugin and connection state when the CAD link changes, and walks a new user through sample
 * prompts. It also provides culture-fixed number parsing, a file hash of a loaded assembly, and
 * small records whose ToString sets what list controls display. The parts-list editor adds text
 * columns to a grid bound to editable rows, plus local handlers that add, remove, compare and
 * export those rows. Export first commits pending grid edits, then writes a workbook built from
 * the edited rows.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    private void OnWindowChromeStateChanged(object? sender, EventArgs e)
    {
        // Keep the single title-bar control semantically equal to the live
        // window state after keyboard/system transitions as well as clicks.
        MaximizeWindowButton.Content = WindowState == WindowState.Maximized ? "❐" : "□";
        MaximizeWindowButton.ToolTip = WindowState == WindowState.Maximized ? "还原" : "最大化";
    }

    /// <summary>
    /// Each step is awaited before the next starts, so readiness and onboarding are refreshed only
    /// after both maintenance passes finish; being async void, an exception here is raised on the
    /// dispatcher instead of reaching the event source.
    /// </summary>
    private async void OnCadConnectionChanged(object? sender, EventArgs e)
    {
        await MaintainPluginPackageAsync();
        await MaintainConnectionAsync();
        ApplyPluginReadiness();
        RefreshOnboarding();
    }

    /// <summary>
    /// NumberStyles.Float accepts "1e3" (1000) but not a thousands separator, so "1,5" fails;
    /// "Infinity" and "NaN" parse but are then rejected by the finiteness check.
    /// </summary>
    internal static bool TryParseInvariantDouble(string text, out double value)
    {
        // InvariantCulture is deliberately fixed while NumberStyles.Float still
        // accepts scientific notation.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    /// <summary>
    /// Applies the same rule; on a false return the out value still holds whatever was parsed, e.g.
    /// NaN for "NaN".
    /// </summary>
    internal static bool TryParseNumericInvariantDouble(string text, out double value)
    {
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
    }

    private sealed record StripColors(Brush Card, Brush Border, Brush Chip, Brush Text, Brush Muted, Brush Accent);

    private sealed record EditItem(string Id, string Name)
    {
        /// <summary>
        /// List and combo controls that show the record display only its name.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record DrawingChoice(string Id, string Name)
    {
        public override string ToString() => Name;
    }

    private void OnOpenAccount() => OpenAccountClicked(this, new RoutedEventArgs());

    private void OnToggleConnection() => ToggleConnectionPanelClicked(this, new RoutedEventArgs());

    private sealed record InstanceItem(int Id)
    {
        public override string ToString() => $"AutoCAD · 实例 {Id}";
    }

    private void OnNextOnboarding(object sender, RoutedEventArgs e)
    {
        // The prompt is always filled in, but the panel is dismissed only outside review mode,
        // where it stays open.
        FillPlanInput(OnboardingNextPrompt);
        if (!_onboardingReview)
        {
            DismissOnboarding();
        }
    }

    /// <summary>
    /// Hashes every byte of the file the assembly was loaded from and returns uppercase hex.
    /// </summary>
    internal static string InstalledAssemblySha256(Type type) =>
        Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(type.Assembly.Location)));

    private (RoutedEventHandler Add, RoutedEventHandler Remove, RoutedEventHandler Export, Func<bool> Changed) BindBomEditor(
        System.Windows.Controls.DataGrid grid,
        ObservableCollection<BomEditRow> rows,
        BomDataDocument current,
        System.Windows.Controls.TextBlock feedback,
        System.Windows.Controls.Button check,
        System.Windows.Controls.Button repair,
        CadStatus target,
        System.Windows.Controls.TextBox auditOutput,
        bool prepareRepair = false)
    {
        void Column(string header, string property, double width)
        {
            // The PropertyChanged trigger pushes each keystroke into the row object instead of
            // waiting for the cell to lose focus.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = header,
                Binding = new System.Windows.Data.Binding(property)
                {
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                },
                Width = width,
            });
        }

        Column("序号", nameof(BomEditRow.Sequence), 78);
        Column("代号", nameof(BomEditRow.Code), 200);
        Column("名称", nameof(BomEditRow.Name), 260);
        Column("数量", nameof(BomEditRow.Quantity), 78);
        Column("材料", nameof(BomEditRow.Material), 180);
        Column("单重", nameof(BomEditRow.UnitWeight), 84);
        Column("合计", nameof(BomEditRow.TotalWeight), 84);
        Column("备注", nameof(BomEditRow.Remark), 240);

        bool ChangedFromSource()
        {
            // A count mismatch decides at once; otherwise a row whose id is not a GUID, such as
            // one added with a null id, counts as changed. SingleOrDefault throws if two source
            // rows share an id.
            return rows.Count != current.Rows.Length || rows.Any(item =>
            {
                if (!Guid.TryParse(item.InternalId, out var id))
                {
                    return true;
                }

                var source = current.Rows.SingleOrDefault(row => row.InternalId == id);
                return source is null || item.Sequence != source.Sequence
                    || item.Code != source.Code || item.Name != source.Name
                    || item.Quantity != source.Quantity || item.Material != source.Material
                    || item.UnitWeight != source.UnitWeight || item.TotalWeight != source.TotalWeight
                    || item.Remark != source.Remark;
            });
        }

        void AddRow(object? sender, RoutedEventArgs e)
        {
            // NumberStyles.None accepts only plain digits, and zero, signs or text count as 0.
            // Sequences "1", "3", "A2" give 3, so the new row gets "4"; an empty grid gives "1".
            // BigInteger keeps very long digit strings from overflowing.
            var highest = rows.Select(row =>
                    System.Numerics.BigInteger.TryParse(row.Sequence,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0
                        ? value : System.Numerics.BigInteger.Zero)
                .DefaultIfEmpty(System.Numerics.BigInteger.Zero).Max();
            rows.Add(new BomEditRow(null, (highest + System.Numerics.BigInteger.One).ToString()));
            grid.SelectedItem = rows[^1];
            grid.ScrollIntoView(rows[^1]);
        }

        void RemoveRow(object? sender, RoutedEventArgs e)
        {
            // With nothing selected, or with a placeholder row selected, nothing is removed.
            if (grid.SelectedItem is BomEditRow selected)
            {
                rows.Remove(selected);
            }
        }

        void Export(object? sender, RoutedEventArgs e)
        {
            // The cell is committed before the row, so a value still being typed reaches the bound
            // row before the export reads it.
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, exitEditingMode: true);
            grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, exitEditingMode: true);
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "导出明细表",
                Filter = "Excel 工作簿 (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                AddExtension = true,
                FileName = "明细表.xlsx",
            };
            // Cancelling returns without writing and leaves the feedback text unchanged.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                // Export the edited rows rather than the original document.
                var draft = BomData.Replace(current, rows.Select(row => row.ToReplacement()).ToArray());
                // An ArgumentException, KeyNotFoundException, IOException or
                // UnauthorizedAccessException from building the draft or writing the file is shown
                // in the feedback text; any other exception propagates.
                File.WriteAllBytes(dialog.FileName, BomExcelWorkbook.Export(draft));
                feedback.Text = $"已导出 {draft.Rows.Length} 行；DWG 未修改。";
            }
            catch (Exception exception) when (
                exception is ArgumentException or KeyNotFoundException or IOException or UnauthorizedAccessException)
            {
                feedback.Text = "导出失败：" + exception.Message;
            }
        }

        // The dialog's add, remove and Excel buttons and its unsaved-change check use these.
        return (AddRow, RemoveRow, Export, ChangedFromSource);
    }
}
