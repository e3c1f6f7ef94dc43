/*
 * Builds the small frame dialogs in code. FrameCommandDialog turns paper, orientation and scale
 * choices into a FrameCommand: absolute values when anything is left on 自动, otherwise only the
 * differences from the current frame. FrameOptionsDialog appends its labelled controls to one
 * panel in call order, and reports messages to the plan preview and, when anchored, to the mini
 * bar.
 */
using System.Windows;
using System.Windows.Controls;
using RenvaTro.Domain;
using RenvaTro.Contracts;

namespace RenvaTro.Desktop;

public partial class MainWindow
{
    /// <summary>Paper, orientation and scale for a frame; "自动" leaves a value to the drawing.</summary>
    private sealed class FrameCommandDialog
    {
        public StackPanel panel;
        public ComboBox paperBox;
        public ComboBox orientationBox;
        public ComboBox scaleBox;
        public TextBlock errorText;
        public FrameCommand chosen;
        public Window dialog;
        public string currentScale;
        public string paper;
        public string currentOrientation;

        /// <summary>
        /// Editable boxes take the value through Text, since a typed scale need not be in the list;
        /// a fixed box selects the item, and a value missing from choices leaves nothing selected,
        /// which Confirm reads as 自动.
        /// </summary>
        internal ComboBox AddChoice(string label, string[] choices, string selected, bool editable = false)
        {
            panel.Children.Add(new TextBlock { Text = label });
            var box = new ComboBox
            {
                ItemsSource = choices,
                IsEditable = editable,
                Margin = new Thickness(0, 3, 0, 8)
            };
            if (editable) box.Text = selected;
            else box.SelectedItem = selected;
            panel.Children.Add(box);
            return box;
        }

        /// <summary>
        /// Errors set errorText and return without a DialogResult, so the dialog stays open for
        /// another try.
        /// </summary>
        internal void Confirm(object sender, RoutedEventArgs e)
        {
            var chosenPaper = paperBox.SelectedItem as string ?? "自动";
            var chosenOrientation = orientationBox.SelectedItem as string ?? "自动";
            // Full-width colons become ASCII ones, so 1：2 parses like 1:2.
            var scaleText = scaleBox.Text.Trim().Replace('：', ':');
            double? scale = null;
            // Any 自动 choice yields an absolute command (fourth argument true) in which each 自动
            // field is null; 横向 maps to landscape and any other orientation to portrait.
            if (chosenPaper == "自动" || chosenOrientation == "自动" || scaleText == "自动")
            {
                if (scaleText != "自动")
                {
                    if (!DrawingScale.TryParse(scaleText, out var parsed))
                    {
                        errorText.Text = "比例请写成 1:N（如 1:2）或 2:1、5:1，或选“自动”。";
                        return;
                    }
                    scale = parsed;
                }
                chosen = new FrameCommand(chosenPaper == "自动" ? null : chosenPaper, scale,
                    chosenOrientation == "自动" ? null : chosenOrientation == "横向" ? "landscape" : "portrait",
                    true, null, false);
                dialog.DialogResult = true;
                return;
            }
            // Otherwise only values that differ from the current frame are sent; a scale text
            // equal to currentScale is not parsed and stays null.
            if (scaleText != "自动" && scaleText != currentScale)
            {
                if (!DrawingScale.TryParse(scaleText, out var parsed))
                {
                    errorText.Text = "比例请写成 1:N（如 1:2）或 2:1、5:1，或选“自动”。";
                    return;
                }
                scale = parsed;
            }
            // With paper and scale unchanged and orientation switched to 横向, only the orientation
            // field is set, to landscape.
            var command = new FrameCommand(chosenPaper != "自动" && chosenPaper != paper ? chosenPaper : null, scale,
                chosenOrientation != "自动" && chosenOrientation != currentOrientation
                    ? chosenOrientation == "横向" ? "landscape" : "portrait" : null,
                false, null, false);
            // When Changes reports nothing to do, the dialog closes with false and chosen keeps
            // its earlier value.
            if (!command.Changes)
            {
                dialog.DialogResult = false;
                return;
            }
            chosen = command;
            dialog.DialogResult = true;
        }
    }

    private sealed partial class FrameOptionsDialog
    {
        public MainWindow window;
        public bool anchorToMiniBar;
        public StackPanel panel;
        public TextBox scale;
        public TextBlock errorText;
        public FrameOptions options;
        public ComboBox paper;
        public ComboBox orientation;
        public CheckBox binding;
        public CheckBox divisions;
        public CheckBox centers;
        public CheckBox title;
        public CheckBox additional;
        public FrameSnapshot existing;
        public object parameters;
        public string summary;
        public Window dialog;

        /// <summary>
        /// The plan preview is always written; the mini bar also shows the message only when
        /// anchored to it and present.
        /// </summary>
        internal void Report(string message)
        {
            window.PlanPreview.Text = message;
            if (anchorToMiniBar) window._miniBar?.ShowResult(message, "请稍后", false);
        }

        /// <summary>
        /// Controls appear in the order of the AddChoice and AddCheck calls, since each appends to
        /// panel.
        /// </summary>
        internal ComboBox AddChoice(string label, string[] choices, string selected)
        {
            panel.Children.Add(new TextBlock { Text = label });
            var box = new ComboBox
            {
                ItemsSource = choices,
                SelectedItem = selected,
                Margin = new Thickness(0, 3, 0, 8)
            };
            panel.Children.Add(box);
            return box;
        }

        internal CheckBox AddCheck(string label, bool value)
        {
            var box = new CheckBox
            {
                Content = label,
                IsChecked = value,
                Margin = new Thickness(0, 3, 0, 3)
            };
            panel.Children.Add(box);
            return box;
        }
    }
}
