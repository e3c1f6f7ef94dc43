/*
 * Stores interface preferences as JSON under local application data, swallowing file, permission
 * and parse errors so callers always get a value.
 */
using System.IO;
using System.Text.Json;

namespace RenvaTro.Desktop;

/// <summary>Keeps only interface preferences on this computer.</summary>
internal sealed record DesktopUiPreferences(double Scale = 1.0, string Theme = "dark", bool OpenCad = true);

internal static class DesktopUiPreferencesStore {
  private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenvaTro", "desktop-ui.json");

  /// <summary>
  /// A missing, unreadable or unparsable file, or a theme other than dark or light, yields the
  /// defaults; a valid file always comes back with Scale 1.0.
  /// </summary>
  public static DesktopUiPreferences Load() { try { var parsed = File.Exists(FilePath) ? JsonSerializer.Deserialize<DesktopUiPreferences>(File.ReadAllText(FilePath)) : null; return parsed is not null && parsed.Theme is "dark" or "light" ? parsed with { Scale = 1.0 } : new(); } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (JsonException) { } return new(); }

  /// <summary>
  /// Each save rereads the file first, so Save keeps the stored OpenCad flag and SaveOpenCad keeps
  /// the stored theme.
  /// </summary>
  public static void Save(double scale, string theme) {
    if (scale is < 0.9 or > 1.1 || !double.IsFinite(scale) || theme is not ("dark" or "light")) return;
    try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(new DesktopUiPreferences(scale, theme, Load().OpenCad))); } catch (IOException) { } catch (UnauthorizedAccessException) { }
  }
  public static void SaveOpenCad(bool open) { try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(Load() with { OpenCad = open })); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
