/*
 * Builds a modal dialog entirely in code, where the part type, standard code and specification
 * column are confirmed and each draft field gets a mapping choice. The constructor fills the text
 * boxes and specification list from the draft and workbook headers. It then adds one combo box per
 * draft field, listing only template parameters compatible with that column. Confirm checks that
 * every combo holds a real parameter or the explicit ignore option. It then stores ApprovedInput
 * and closes with DialogResult true, while Cancel closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenvaTro.Domain;

namespace RenvaTro.Desktop;

internal sealed class StandardPartSchemaReviewWindow : Window
{
    /// <summary>
    /// Block and Parameter are null for both the placeholder and the ignore entry, so Ignore tells
    /// them apart. The placeholder counts as no choice made.
    /// </summary>
    private sealed record MappingOption(string Label, string? Block, string? Parameter, bool Ignore);
    private readonly TextBox _partType = new() { MinWidth = 180 };
    private readonly TextBox _standardCode = new() { MinWidth = 180 };
    private readonly ComboBox _specification = new() { MinWidth = 180 };
    /// <summary>
    /// Keeps each Excel column paired with its combo box in draft order, so Confirm can rebuild the
    /// choices without reading the labels.
    /// </summary>
    private readonly List<(string Column, ComboBox Control)> _choices = [];
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Stays null unless Confirm passes validation, and is set only together with DialogResult
    /// true.
    /// </summary>
    public StandardPartReviewInput? ApprovedInput { get; private set; }

    public StandardPartSchemaReviewWindow(
        Window? owner,
        StandardPartWorkbookProfile workbook,
        TemplateInspection template,
        StandardPartSchemaDraft draft)
    {
        Owner = owner; Title = "审核标准件参数映射"; Width = 720; Height = 610;
        MinWidth = 570; MinHeight = 440; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White; Foreground = Brushes.Black;
        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(new TextBlock { Text = "逐列确认。CAD 候选必须来自本次 DWG 副本；描述列可明确忽略，规格列必须映射。", TextWrapping = TextWrapping.Wrap });
        _partType.Text = draft.PartType ?? "";
        _standardCode.Text = draft.StandardCode ?? "";
        root.Children.Add(Labeled("零件类型", _partType));
        root.Children.Add(Labeled("标准代号", _standardCode));
        _specification.ItemsSource = workbook.Headers; _specification.SelectedItem = draft.SpecificationColumn;
        root.Children.Add(Labeled("规格列", _specification));
        foreach (var field in draft.Fields)
        {
            // Read-only parameters and those with a blank block or property name are dropped.
            // Grouping by block and property then removes any pair that occurs more than once, so
            // an ambiguous pair is never offered. For example, two parameters both named A/Len
            // give a group of two, and neither is listed. A field with no values passes All
            // vacuously, so every unique writable parameter is offered. Labels are sorted
            // ordinally to give a stable order.
            var candidates = template.Parameters
                .Where(parameter => !parameter.ReadOnly
                    && !string.IsNullOrWhiteSpace(parameter.BlockName)
                    && !string.IsNullOrWhiteSpace(parameter.PropertyName))
                .GroupBy(parameter => (parameter.BlockName, parameter.PropertyName))
                .Where(group => group.Count() == 1
                    && field.Values.All(value => StandardPartCadValue.IsCompatible(group.Single(), value)))
                .Select(group => new MappingOption(
                    $"{group.Key.BlockName} / {group.Key.PropertyName} · {group.Single().ValueKind} · {group.Single().Units}",
                    group.Key.BlockName, group.Key.PropertyName, false))
                .OrderBy(option => option.Label, StringComparer.Ordinal)
                .ToArray();
            var options = new List<MappingOption> { new("请选择 CAD 参数", null, null, false) };
            options.AddRange(candidates);
            options.Add(new("忽略此描述列", null, null, true));
            var box = new ComboBox { MinWidth = 320, ItemsSource = options, DisplayMemberPath = nameof(MappingOption.Label) };
            // The draft's mapping is preselected only if it is still among the compatible
            // candidates. Otherwise the box falls back to the placeholder, which forces a new
            // choice.
            box.SelectedItem = options.FirstOrDefault(option => option.Block == field.CadBlock && option.Parameter == field.CadParameter && option.Block is not null) ?? options[0];
            _choices.Add((field.ExcelColumn, box));
            root.Children.Add(Labeled($"Excel：{field.ExcelColumn}", box));
        }
        root.Children.Add(_error);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 16, 0, 0) };
        var confirm = new Button { Content = "确认映射", MinWidth = 100, Margin = new Thickness(0, 0, 10, 0) };
        confirm.Click += (_, _) => Confirm(); actions.Children.Add(confirm);
        var cancel = new Button { Content = "取消", MinWidth = 80 };
        cancel.Click += (_, _) => { DialogResult = false; Close(); }; actions.Children.Add(cancel);
        root.Children.Add(actions);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    private void Confirm()
    {
        // The placeholder fails here because it is neither ignored nor has a block, while the
        // ignore option passes.
        if (_specification.SelectedItem is not string specification || string.IsNullOrWhiteSpace(_partType.Text)
            || string.IsNullOrWhiteSpace(_standardCode.Text) || _choices.Any(item => item.Control.SelectedItem is not MappingOption option || (!option.Ignore && option.Block is null)))
        {
            _error.Text = "请填写零件类型、标准代号和规格列，并为每个 Excel 列选择 CAD 参数或明确忽略。";
            return;
        }
        var choices = _choices.Select(item =>
        {
            var option = (MappingOption)item.Control.SelectedItem;
            return new StandardPartFieldChoice(item.Column, option.Block, option.Parameter, option.Ignore);
        }).ToArray();
        // Ignore passes the general check above, so the specification column is rejected
        // separately. This lookup expects exactly one field whose column equals the chosen
        // specification.
        if (choices.Single(field => field.ExcelColumn == specification).Ignore)
        {
            _error.Text = "规格列不能忽略，必须选择真实 CAD 参数。"; return;
        }
        ApprovedInput = new StandardPartReviewInput(_partType.Text, _standardCode.Text, specification, choices);
        DialogResult = true; Close();
    }

    private static FrameworkElement Labeled(string label, FrameworkElement control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4) });
        panel.Children.Add(control);
        return panel;
    }
}
