/*
 * Shows a tray icon whose left click restores the last window and whose menu opens, hides or exits
 * the windows through owner-supplied callbacks and toggles launching the CAD program at start-up.
 * The icon appears only after SetTheme runs.
 */
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Icon = System.Drawing.Icon;

namespace RenvaTro.Desktop;

internal sealed class DesktopTray : IDisposable {
 private readonly NotifyIcon _notify = new();
 private readonly ContextMenuStrip _menu = new();
 private Icon? _icon;

 internal DesktopTray(Action showMain, Action showMini, Action restore, Action hide, Action exit, Func<bool> canExit) {
  _notify.Text = "AutoCAD Agent · GalmeNia";
  _menu.Items.Add("恢复最近窗口", null, (_, _) => restore());
  _menu.Items.Add("打开大窗口", null, (_, _) => showMain());
  _menu.Items.Add("打开小窗口（命令条）", null, (_, _) => showMini());
  _menu.Items.Add("隐藏助手", null, (_, _) => hide());
  _menu.Items.Add(new ToolStripSeparator());
  // The check state is read once here; each toggle writes straight back to the preferences file.
  var openCad = new ToolStripMenuItem("启动助手时自动打开 AutoCAD") { CheckOnClick = true, Checked = DesktopUiPreferencesStore.Load().OpenCad };
  openCad.CheckedChanged += (_, _) => DesktopUiPreferencesStore.SaveOpenCad(openCad.Checked);
  _menu.Items.Add(openCad);
  _menu.Items.Add(new ToolStripSeparator());
  var exitItem = _menu.Items.Add("完全退出", null, (_, _) => exit());
  // canExit is asked on every menu opening, so the exit item tracks the current state rather than
  // the state at construction.
  _menu.Opening += (_, _) => exitItem.Enabled = canExit();
  _notify.ContextMenuStrip = _menu;
  _notify.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) restore(); };
 }
 /// <summary>
 /// Messages longer than 180 characters are cut and given an ellipsis, so a 200-character message
 /// shows 181.
 /// </summary>
 internal void NotifyTask(string title, string message) { _notify.ShowBalloonTip(4000, title, message.Length > 180 ? message[..180] + "…" : message, ToolTipIcon.Info); }

 internal void SetTheme(bool light) {
  var icon = light ? "autocad_agent_light" : "autocad_agent";
  using var stream = Application.GetResourceStream(new Uri($"pack://application:,,,/RenvaTro.Desktop;component/Assets/Brand/{icon}.ico"))!.Stream;
  var next = new Icon(stream, new System.Drawing.Size(32, 32));
  // Assigning the new icon before disposing the old one keeps the tray from ever holding a
  // disposed icon.
  var previous = _icon; _icon = next; _notify.Icon = next; previous?.Dispose();
  _menu.BackColor = light ? Color.FromArgb(244, 247, 251) : Color.FromArgb(21, 33, 49);
  _menu.ForeColor = light ? Color.FromArgb(29, 42, 57) : Color.FromArgb(231, 237, 245);
  _notify.Visible = true;
 }

 public void Dispose() { _notify.Visible = false; _notify.Dispose(); _menu.Dispose(); _icon?.Dispose(); }
}
