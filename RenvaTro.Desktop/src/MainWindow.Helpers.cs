/*
 * Builds parts of the main window. It turns connection error codes into short user messages, adds
 * labelled text fields to the drawing form and keeps each one under its key, and shows plan
 * results in the preview and, on request, on the mini bar.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using Forms = System.Windows.Forms;

namespace RenvaTro.Desktop;

public partial class MainWindow : Window
{
    private static readonly string DesktopBinaryHash = ReadDesktopBinaryHash();

    internal static string DescribeConnectionError(string code)
    {
        // Unknown, null or empty codes fall through to the last arm, so a caller always gets some
        // message.
        return code switch
        {
            "timeout" => "等待响应超时",
            "not_running" => "未发现已加载插件的CAD",
            "response_invalid" => "插件响应不匹配，请核对配套版本",
            "access_denied" => "无权读取CAD桥接",
            "target_ambiguous" => "请先选定一个CAD实例",
            _ => "连接未完成"
        };
    }

    private void AddDrawingField(string key,string label,string value,bool multiline=false)
    {
        var g = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        // The fixed 160-unit first column keeps labels aligned across rows, and the second column
        // takes the remaining width.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        g.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        var box = new TextBox { Text = value, AcceptsReturn = multiline, MinHeight = multiline ? 60 : 26, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(box, 1);
        g.Children.Add(box);
        // Rows are appended in call order, so fields appear in the order they were added.
        ExtendedFields.Children.Add(g);
        _drawingFields.Add(key, box);
    }

    private void ShowPlanResult(string text, string title, bool fromMiniBar)
    {
        PlanPreview.Text = text;
        // The preview is always updated, but the mini bar only when the flag is set and the bar
        // exists.
        if (fromMiniBar) _miniBar?.ShowResult(text, title, false);
    }

    /// <summary>
    /// Yields null when there is no account.
    /// </summary>
    private RenvaTro.Transport.AccountSnapshot? GetAccountSnapshot() => _account?.Snapshot;
}
