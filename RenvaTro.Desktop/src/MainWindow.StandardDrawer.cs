/*
 * Builds the standard-part drawer and the welcome example cards for the main window, and reports
 * whether the matching CAD plugin is ready. ApplyPluginReadiness picks a status message from the
 * inspection, update and install fields, shows it, and disables the drawing buttons until
 * PluginReady holds. RequirePluginReady guards actions with that same check.
 * InitializeProductWorkspace lays out the example cards and then calls RefreshStandardDrawer. That
 * method rebuilds the whole drawer from scratch on every search edit, tree selection or refresh
 * click, using the shared fields _drawerFamilyId and _drawerEmptyCategory to remember the chosen
 * family across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Net.Http;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;
using WpfApplication = System.Windows.Application;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the plugin state in the top bar, status line, sidebar and mini bar. It does nothing
    /// before services are initialized, or when the plugin is ready and no update message is
    /// pending.
    /// </summary>
    private void ApplyPluginReadiness()
    {
        if (!_initializeServices ||
            (PluginReady && _automaticPluginUpdate?.StatusMessage is null))
            return;

        // Message precedence: an inspection failure wins. With a CAD status present, the readiness
        // message comes next. After that, the install-done text applies only while waiting for CAD
        // with no status. Otherwise the update message is used, falling back to the readiness
        // message.
        var status = _pluginInspectionFailure ??
                     (_status is not null ? _pluginReadinessMessage : null) ??
                     (_pluginInstalledAwaitingCad && _status is null
                        ? "插件已安装，请打开 AutoCAD；连接后自动核验。"
                        : _automaticPluginUpdate?.StatusMessage ?? _pluginReadinessMessage);
        // Returning here leaves the current bar text and buttons untouched when there is nothing
        // to report.
        if (status is null)
            return;
        // Installing beats every other label. A pending update, or a readiness message containing
        // the mismatch text, gives an update label. Everything else gives a verification label. In
        // each case _status decides between the ○ and ● forms.
        TopConnectionStatus.Text = _installing ? "○ 正在更新" :
            _pluginInstalledAwaitingCad && _status is null ? "○ 安装完成" :
            _automaticPluginUpdate?.NeedsUpdate == true ||
            _pluginReadinessMessage?.Contains("不配套", StringComparison.Ordinal) == true
            ? _status is null ? "○ 需要更新 CAD" : "● CAD已找到 · 待更新"
            : _status is null ? "○ 核验插件" : "● CAD已连接 · 待核验";
        // Buttons are only switched off here. When the plugin is ready and only an update message
        // remains, they keep whatever state they already had.
        if (!PluginReady)
            DrawButton.IsEnabled = CircleButton.IsEnabled = SetupLayersButton.IsEnabled =
                RectangleButton.IsEnabled = PolylineButton.IsEnabled = ArcButton.IsEnabled =
                ExtendedButton.IsEnabled = DraftTitleButton.IsEnabled = BomEditorButton.IsEnabled = false;
        TopConnectionStatus.ToolTip = StatusMessage.Text = status;
        TopConnectionStatus.Foreground = new SolidColorBrush(
            Color.FromRgb(246, 195, 98));
        // Only '○' and spaces are trimmed. So "○ 安装完成" becomes "安装完成", while a label starting with
        // "●" is copied unchanged.
        SidebarCadReady.Text = TopConnectionStatus.Text.TrimStart('○', ' ');
        _miniBar?.SetConnection(SidebarCadReady.Text, false, _status is not null);
    }

    /// <summary>
    /// Guard for drawing actions. When the plugin is not ready, it explains why in PlanPreview,
    /// refreshes the status display and returns false. It does not touch the user's input.
    /// </summary>
    private bool RequirePluginReady()
    {
        if (PluginReady)
            return true;
        PlanPreview.Text = _automaticPluginUpdate?.StatusMessage ??
                           _pluginReadinessMessage ??
                           "正在等待配套 CAD 插件核验，输入已保留。";
        ApplyPluginReadiness();
        return false;
    }

    private void InitializeProductWorkspace()
    {
        // Columns and rows are only added, never removed, so calling this again on a grid that
        // already has enough of them changes nothing.
        while (WelcomeCards.ColumnDefinitions.Count < 4)
            WelcomeCards.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        // Ceiling division by four columns: for example, 9 examples give (9 + 3) / 4 = 3 rows, and
        // 8 give 11 / 4 = 2.
        var rows = (WelcomeExamples.Items.Count + 3) / 4;
        while (WelcomeCards.RowDefinitions.Count < rows)
            WelcomeCards.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
        for (var index = 0; index < WelcomeExamples.Items.Count; index++)
        {
            var example = WelcomeExamples.Items[index];
            var content = new StackPanel();
            content.Children.Add(Label(example.Title, 16, true));
            var description = Label(example.Description);
            description.Margin = new Thickness(0, 8, 0, 4);
            content.Children.Add(description);
            var preview = ExamplePreview.For(example);
            preview.Height = 115;
            content.Children.Add(preview);
            // The prompt is stored in Tag as well as shown in the label with an arrow appended, so
            // the click handler can have the plain sentence without the arrow. The tooltip text
            // depends on whether the example is a designed one or a fixed one.
            var button = new Button
            {
                Content = Label(example.Prompt + "  →"),
                Tag = example.Prompt,
                Style = (Style)FindResource("TaskExampleCard"),
                Margin = new Thickness(0, 12, 0, 0),
                Padding = new Thickness(9),
                ToolTip = example.Designed
                    ? "按国标规则出图：点击填入这句话，再点“发送”，由程序读出参数、算出结构和尺寸并出图，不调用大模型；改句中的数字同样能画。"
                    : "固定示例：点击填入完整文字，再点“执行”即可绘制，不调用大模型。"
            };
            button.Click += QuickTaskClicked;
            content.Children.Add(button);
            // Cards fill the grid row by row; example 5 lands in row 1, column 1.
            var row = index / 4;
            var column = index % 4;
            var card = new Border
            {
                Child = content,
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, column == 3 ? 0 : 8, row == rows - 1 ? 0 : 8)
            };
            card.SetResourceReference(Border.BorderBrushProperty, "AppBorderBrush");
            Grid.SetColumn(card, column);
            Grid.SetRow(card, row);
            WelcomeCards.Children.Add(card);
        }
        // The drawer is first built here, once the welcome grid exists.
        RefreshStandardDrawer();
    }

    /// <summary>
    /// The shared text factory for this file. Brushes are set as resource references, so the labels
    /// follow theme changes. Bold text uses the main foreground brush, and normal text uses the
    /// muted one.
    /// </summary>
    private static TextBlock Label(string text, double size = 12, bool bold = false)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap
        };
        label.SetResourceReference(TextBlock.ForegroundProperty,
            bold ? "AppForegroundBrush" : "AppMutedBrush");
        return label;
    }

    private void StandardDrawerSearchChanged(object sender, TextChangedEventArgs e)
    {
        // The search box can raise TextChanged before the cards panel exists, for example while
        // the window is still being initialized, so the rebuild is skipped until then.
        if (StandardDrawerCards is not null)
            RefreshStandardDrawer();
    }

    private void RefreshStandardDrawerClicked(object sender, RoutedEventArgs e) => RefreshStandardDrawer();

    /// <summary>
    /// Rebuilds every drawer card in a fixed order: the no-match notice, the standard tree, the
    /// selected family's parts, any matching local library assets, and finally the import card.
    /// </summary>
    private void RefreshStandardDrawer()
    {
        StandardDrawerCards.Children.Clear();
        var query = StandardDrawerSearch.Text.Trim();
        // The search runs over all parts; the second argument is null. The result list is reused
        // below, filtered to the selected family.
        var matches = StandardPartSelection.Query(query, null);
        if (query.Length > 0 && matches.Count == 0)
        {
            StandardDrawerCards.Children.Add(Label("没有找到匹配的内置标准件规格。", 12, true));
        }

        // Builds one category node. Entries without a family id appear but are disabled. Entries
        // with an id carry it in Tag, and selecting one stores it, clears the empty-category note
        // and rebuilds the drawer.
        TreeViewItem FamilyReference(string name, (string Name, string? FamilyId)[] families)
        {
            var group = new TreeViewItem
            {
                Header = name,
                Tag = name
            };
            foreach (var (partName, familyId) in families)
            {
                var item = new TreeViewItem
                {
                    Header = new StackPanel
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                        Children =
                        {
                            new StandardPartIcon(familyId) { Margin = new Thickness(0, 0, 6, 0) },
                            Label(partName, 11)
                        }
                    },
                    Tag = partName
                };
                if (familyId is not null)
                {
                    item.Tag = familyId;
                    item.Cursor = Cursors.Hand;
                    // Selected before the handler is attached: setting IsSelected raises Selected,
                    // which would rebuild the drawer again and again.
                    if (familyId == _drawerFamilyId) item.IsSelected = true;
                    item.Selected += (_, _) =>
                    {
                        _drawerFamilyId = familyId;
                        _drawerEmptyCategory = null;
                        RefreshStandardDrawer();
                    };
                }
                else
                {
                    item.IsEnabled = false;
                }
                group.Items.Add(item);
            }
            return group;
        }

        var tree = new TreeView
        {
            BorderThickness = new Thickness(0),
            MinHeight = 145,
            Margin = new Thickness(0, 6, 0, 8)
        };
        tree.SetResourceReference(Control.BackgroundProperty, "AppBackgroundBrush");
        tree.SetResourceReference(Control.ForegroundProperty, "AppForegroundBrush");
        // The implicit item style repeats the foreground as a dynamic resource, so nested items
        // pick up theme changes as well as the tree itself.
        var treeItemStyle = new Style(typeof(TreeViewItem));
        treeItemStyle.Setters.Add(new Setter(Control.ForegroundProperty,
            new DynamicResourceExtension("AppForegroundBrush")));
        tree.Resources.Add(typeof(TreeViewItem), treeItemStyle);

        var gb = new TreeViewItem
        {
            Header = "GB · 中国国家标准",
            IsExpanded = true
        };
        gb.Items.Add(FamilyReference("O-环", new[] {
            ("O形橡胶密封圈", "oring-gb3452-1-g")
        }));
        // The (string?) casts make the array element type match FamilyReference's nullable id.
        // Families whose ids start with the listed prefixes are appended after the fixed entries.
        gb.Items.Add(FamilyReference("", new[]
            {
                ("弹簧螺垫", (string?)null), ("挡圈", (string?)null),
                ("平垫圈", "plain-washer-grade-a"),
                ("倒角型平垫圈", "chamfered-washer-gb97-2-a"),
                ("小垫圈", "plain-washer-gb848-a"),
                ("大垫圈", "plain-washer-gb96-1-a"),
                ("锁紧垫圈", (string?)null), ("异形垫圈", (string?)null)
            }
            .Concat(BuiltInRemainingSourceParts.Families
                .Where(f => f.Id.StartsWith("spring-washer", StringComparison.Ordinal) ||
                            f.Id.StartsWith("tab-washer", StringComparison.Ordinal) ||
                            f.Id.StartsWith("retaining-ring", StringComparison.Ordinal))
                .Select(f => (f.Name, (string?)f.Id)))
            .ToArray()));
        gb.Items.Add(FamilyReference("动力传动", Array.Empty<(string Name, string? FamilyId)>()));
        gb.Items.Add(FamilyReference("结构件", Array.Empty<(string Name, string? FamilyId)>()));
        gb.Items.Add(FamilyReference("", new[] {
            ("内六角圆柱头螺钉", "socket-head-cap-screw-gb70-1"),
            ("十字槽盘头螺钉", "pan-head-cross-screw-gb818"),
            ("十字槽沉头螺钉", "countersunk-cross-screw-gb819-1"),
            ("开槽盘头螺钉", "pan-head-slotted-screw-gb67"),
            ("开槽沉头螺钉", "countersunk-slotted-screw-gb68")
        }.Concat(BuiltInRemainingSourceParts.Families.Where(f => f.Id.StartsWith(
            "slotted-set-screw", StringComparison.Ordinal)).Select(f => (f.Name, f.Id)))
         .ToArray()));
        gb.Items.Add(FamilyReference("螺母", new[] {
            ("焊接螺母", (string?)null),
            ("六角螺母", "hex-nut-type1"),
            ("1型六角螺母细牙", "hex-nut-type1-fine"),
            ("六角薄螺母", "hex-nut-thin"),
            ("2型六角螺母", "hex-nut-type2"),
            ("圆螺母", "round-nut-gb812"),
            ("专用螺母", (string?)null)
        }));
        // These fixed indexes require BuiltInSourceHexBolts.Families to hold at least six entries
        // in this order. A shorter list throws while the drawer is being built.
        gb.Items.Add(FamilyReference("", new[] {
            ("半圆头螺栓", (string?)null),
            ("沉头螺栓", (string?)null),
            ("方头螺栓", (string?)null),
            ("高强度螺栓", (string?)null),
            ("GB/T 5780 C级六角头螺栓", BuiltInSourceHexBolts.Families[0].Id),
            ("GB/T 5781 C级全螺纹六角头螺栓", BuiltInSourceHexBolts.Families[1].Id),
            ("GB/T 5782 六角头螺栓", "hex-head-bolt"),
            ("GB/T 5783 全螺纹六角头螺栓", BuiltInSourceHexBolts.Families[2].Id),
            ("GB/T 5784 细杆六角头螺栓", BuiltInSourceHexBolts.Families[3].Id),
            ("GB/T 5785 细牙六角头螺栓", BuiltInSourceHexBolts.Families[4].Id),
            ("GB/T 5786 细牙全螺纹六角头螺栓", BuiltInSourceHexBolts.Families[5].Id),
            ("专用螺栓", (string?)null)
        }.Concat(BuiltInRemainingSourceParts.Families
            .Where(f => f.Id.StartsWith("stud-", StringComparison.Ordinal))
            .Select(f => (f.Name, (string?)f.Id)))
         .ToArray()));
        gb.Items.Add(FamilyReference("铆钉和焊钉", Array.Empty<(string Name, string? FamilyId)>()));
        gb.Items.Add(FamilyReference("密封件", Array.Empty<(string Name, string? FamilyId)>()));
        gb.Items.Add(FamilyReference("", new[] {
            ("圆锥销", "taper-pin-gb117"),
            ("圆柱销", "cylindrical-pin-gb119-1"),
            ("弹性圆柱销", "spring-pin-gb879-1"),
            ("普通平键", "parallel-key-gb1096")
        }.Concat(BuiltInRemainingSourceParts.Families
            .Where(f => f.Id.StartsWith("cotter-pin", StringComparison.Ordinal))
            .Select(f => (f.Name, f.Id)))
         .ToArray()));
        gb.Items.Add(FamilyReference("轴承", new[] {
            ("深沟球轴承", "deep-groove-bearing-gb276")
        }));
        tree.Items.Add(gb);
        tree.Items.Add(new TreeViewItem
        {
            Header = "ISO · 待接入",
            IsEnabled = false
        });

        var treePanel = new StackPanel();
        treePanel.Children.Add(Label("标准体系", 14, true));
        treePanel.Children.Add(tree);
        AddDrawerCard(treePanel);

        // FindFamily receives whatever id was last selected. When it returns null, the family card
        // below shows the empty-category text instead of parts.
        var family = BuiltInStandardParts.FindFamily(_drawerFamilyId);
        // Parts of the selected family are listed when its standard code starts with "GB"
        // (ignoring case). Otherwise they are listed only during a search, and only if they have
        // dimensions and passed the standard dimension check. For example, a GB family with an
        // empty query shows every matched part.
        var visibleParts = matches
            .Where(r => r.Part.FamilyId == _drawerFamilyId && (family?.StandardCode.StartsWith("GB", StringComparison.OrdinalIgnoreCase) == true ||
                (query.Length > 0 && r.Part.Dimensions.Count > 0 && r.StandardDimensionsChecked)))
            .Select(r => r.Part).ToArray();
        var products = new StackPanel();
        products.Children.Add(Label("零件标准", 14, true));
        if (family is not null)
        {
            var header = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 8, 0, 8) };
            header.Children.Add(new StandardPartIcon(family.Id) { Margin = new Thickness(0, 0, 10, 0) });
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(Label(family.StandardCode, 13, true));
            names.Children.Add(Label(family.Name, 11));
            header.Children.Add(names);
            products.Children.Add(header);
            RenderDrawerSpecifiers(products, visibleParts, family);
            // Index 2 places the count label between the header row and the specifier controls
            // that RenderDrawerSpecifiers appended after it.
            products.Children.Insert(2, Label($"目录已有 {family.Parts.Count} 种规格", 11));
        }
        else
        {
            // The Clear at the top already removed the previous selection's controls, so these
            // references to them are dropped as well.
            _drawerSelectedPart = null;
            _drawerInsertButton = null;
            _drawerPartDetails = null;
            products.Children.Add(Label(
                (_drawerEmptyCategory ?? "该分类") + "：暂未录入标准系列。", 11));
        }
        AddDrawerCard(products);

        try
        {
            // Reads the local library from the application's LocalApplicationData folder under
            // RenvaTro\StandardParts and keeps only assets that the visibility check accepts.
            var usable = new RenvaTro.Domain.StandardPartAssetCatalog(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RenvaTro", "StandardParts")).List()
                .Where(RenvaTro.Domain.StandardPartCatalogVisibility.IsUsableLibraryAsset);
            // While searching, every usable asset is shown, and the query text is not matched
            // against it. Otherwise only assets whose schema standard code equals the selected
            // family's code are shown, ignoring case. With no family selected, no asset with a
            // non-null code matches.
            foreach (var asset in usable.Where(asset => query.Length > 0 ||
                string.Equals(asset.Version.Schema.StandardCode, family?.StandardCode,
                    StringComparison.OrdinalIgnoreCase)))
            {
                var item = new StackPanel();
                item.Children.Add(Label(asset.Version.Name, 13, true));
                item.Children.Add(Label(asset.Version.Schema.StandardCode + " · 企业自定义件", 11));
                var select = new Button
                {
                    Content = "选择自定义规格",
                    Style = (Style)FindResource("DrawerActionCard"),
                    Margin = new Thickness(0, 8, 0, 0)
                };
                // Each button captures its own asset, so clicking it loads that asset's version id
                // and sets the confirmation text.
                select.Click += (_, _) =>
                {
                    ResultBox.Text = "自定义库规格已载入；确认参数后可预览或放入图纸。";
                    SelectLibraryPart(asset.Version.VersionId);
                };
                item.Children.Add(select);
                AddDrawerCard(item);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   InvalidDataException or JsonException)
        {
            StandardDrawerCards.Children.Add(Label("本地库读取失败：" + ex.Message, 12));
        }

        // The import card is added after everything else, so it always stays at the end of the
        // drawer.
        var library = new StackPanel();
        library.Children.Add(Label("建立自己的标准件库", 14, true));
        var import = new Button
        {
            Content = "导入与检查  →",
            Style = (Style)FindResource("DrawerActionCard"),
            Margin = new Thickness(0, 10, 0, 4)
        };
        import.Click += StandardPartImportClicked;
        library.Children.Add(import);
        AddDrawerCard(library);
    }

}
