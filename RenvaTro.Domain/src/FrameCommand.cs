/*
 * Parses, encodes and decodes the frame command used in drawing output: paper A0–A4, a scale
 * ratio, an orientation, auto mode, follow on/off, and opening settings. Parse turns free user
 * tokens into a record and rejects mixing the three kinds of request. Encode and Decode carry only
 * auto, paper, scale and orientation as a ";"-separated key=value string. Info and ReadInfo pack
 * and unpack a "kind|paper|orientation|scale" message.
 */
using System;
using System.Linq;
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenvaTro.Domain
{
    /// <summary>
    /// 出图工具条"图框"那条命令的口径。
    /// 写"自动"则重新选图幅和比例，写图幅/比例/方向则直接改；"开/关"切换自动配图框，"设置"打开设置窗口。
    /// </summary>
    public sealed record FrameCommand(
        string? Paper = null,
        double? Scale = null,
        string? Orientation = null,
        bool Auto = false,
        string? Follow = null,
        bool Settings = false)
    {
        public const string Usage = "用法：/图框 打开设置窗口；/图框 A3、/图框 1:2、/图框 A2 1:1 横向 直接改；/图框 自动 重新选图幅和比例（/图框 自动 A2 固定图幅选比例，/图框 自动 1:2 固定比例选图幅）；/图框 开|关 自动配图框。";

        /// <summary>
        /// True when any field is set directly; auto, follow and settings are not counted.
        /// </summary>
        public bool Changes => Paper != null || Scale != null || Orientation != null;

        public static FrameCommand? Parse(string text, out string? error)
        {
            error = null;
            var result = new FrameCommand();
            // Spaces, commas, enumeration marks and semicolons all separate tokens, so "A2，1:1 横向"
            // yields three tokens.
            foreach (var raw in Regex.Split((text ?? "").Trim(), @"[\s,，、；;]+", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)).Where(t => t.Length > 0))
            {
                var token = raw.Trim();
                if (token is "设置" or "set") result = result with { Settings = true };
                else if (token is "自动" or "auto") result = result with { Auto = true };
                else if (token is "开" or "打开" or "on") result = result with { Follow = "on" };
                else if (token is "关" or "关闭" or "off") result = result with { Follow = "off" };
                else if (Regex.IsMatch(token, @"^[Aa][0-4]$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100))) result = result with { Paper = token.ToUpperInvariant() };
                else if (token is "横向" or "横" or "横放" or "landscape") result = result with { Orientation = "landscape" };
                else if (token is "竖向" or "纵向" or "竖" or "竖放" or "portrait") result = result with { Orientation = "portrait" };
                else if (token.Replace('：', ':').Contains(':') && DrawingScale.TryParse(token, out var ratio)) result = result with { Scale = ratio };
                else { error = $"看不懂“{token}”。{Usage}"; return null; }
            }
            // Direct changes and auto form one group, follow is another and settings a third; "自动
            // A2" passes, but "开 A3" or "设置 自动" fails.
            if ((result.Changes || result.Auto ? 1 : 0) + (result.Follow != null ? 1 : 0) + (result.Settings ? 1 : 0) > 1)
            { error = "“开/关”“设置”要单独用，不能和图幅、比例写在一起。" + Usage; return null; }
            return result;
        }

        /// <summary>
        /// Follow and Settings are not encoded, and a command with nothing set encodes to an empty
        /// string, which Decode rejects.
        /// </summary>
        public string Encode()
            => string.Join(";", new[]
            {
                Auto ? "auto" : null,
                Paper == null ? null : "paper=" + Paper,
                Scale == null ? null : "scale=" + Scale.Value.ToString("R", CultureInfo.InvariantCulture),
                Orientation == null ? null : "orientation=" + Orientation,
            }.Where(s => s != null));

        public static FrameCommand? Decode(string? value)
        {
            // Null, blank or overlong input is rejected before splitting.
            if (string.IsNullOrWhiteSpace(value) || value!.Length > 80) return null;
            var result = new FrameCommand();
            foreach (var pair in value.Split(';'))
            {
                // A second "auto" falls through to the key=value split, has no "=", and fails
                // decoding.
                if (pair == "auto" && !result.Auto) { result = result with { Auto = true }; continue; }
                var kv = pair.Split('=', 2);
                // A trailing ";" produces an empty pair, which also fails here.
                if (kv.Length != 2) return null;
                switch (kv[0])
                {
                    case "paper" when Regex.IsMatch(kv[1], @"^A[0-4]$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100)): result = result with { Paper = kv[1] }; break;
                    // The scale must parse invariantly and pass DrawingScale.Valid; any other key
                    // or value rejects the whole string.
                    case "scale" when double.TryParse(kv[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var scale) && DrawingScale.Valid(scale): result = result with { Scale = scale }; break;
                    case "orientation" when kv[1] is "landscape" or "portrait": result = result with { Orientation = kv[1] }; break;
                    default: return null;
                }
            }
            // A string that sets nothing is treated as invalid, not as an empty command.
            return result.Changes || result.Auto ? result : null;
        }

        public static string Info(string kind, FrameOptions? frame)
            => frame == null ? kind : $"{kind}|{frame.Paper}|{frame.Orientation}|{frame.Scale.ToString("R", CultureInfo.InvariantCulture)}";

        public static (string Type, string? Paper, string? Orientation, double? Scale) ReadInfo(string? message)
        {
            var p = (message ?? "").Split('|');
            // Only exactly four parts with a parseable scale give full fields; anything else keeps
            // just the first part, and an empty first part becomes "none".
            return p.Length == 4 && double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
                ? (p[0], p[1], p[2], s) : (p[0].Length == 0 ? "none" : p[0], null, null, null);
        }
    }
}
