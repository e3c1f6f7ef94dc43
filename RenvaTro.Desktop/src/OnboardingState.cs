/*
 * Holds the first-run guide's persisted flags and works out the current step from the sign-in,
 * CAD-connection and first-drawing flags. OnboardingStore reads and writes the flags as JSON under
 * local application data. Read failures it catches fall back to defaults and write failures are
 * dropped, so a storage problem loses progress instead of raising an error.
 */
namespace RenvaTro.Desktop;

/// <summary>
/// The parts of the first-run guide a person has been through, persisted
/// between runs.
/// </summary>
internal sealed record OnboardingState(
    bool IntroSeen = false,
    bool ChecklistDismissed = false,
    bool FirstDrawingDone = false);

/// <summary>
/// One step of the first-run guide. Signing in unlocks connecting the CAD app;
/// connecting it unlocks drawing; drawing finishes the guide.
/// </summary>
internal sealed record OnboardingView(bool SignedIn, bool CadReady, bool FirstDrawingDone)
{
    /// <summary>
    /// Checks run in unlock order, so the earliest missing step wins: (true, false, true) gives
    /// ConnectCad even though the drawing flag is set.
    /// </summary>
    public OnboardingStep Current => !SignedIn ? OnboardingStep.SignIn
        : !CadReady ? OnboardingStep.ConnectCad
        : FirstDrawingDone ? OnboardingStep.Done
        : OnboardingStep.FirstDrawing;

    /// <summary>How many of the guide's steps are complete.</summary>
    public int CompletedCount =>
        (SignedIn ? 1 : 0) + (CadReady ? 1 : 0) + (FirstDrawingDone ? 1 : 0);
}

internal sealed class OnboardingStore
{
    private readonly string _path;

    public OnboardingStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RenvaTro", "onboarding.json");
    }

    public OnboardingState Load()
    {
        try
        {
            // A missing file, a file holding JSON null, or one that fails to read or parse all
            // yield an all-false state. Absent properties keep their false defaults.
            return !File.Exists(_path) ? new OnboardingState()
                : System.Text.Json.JsonSerializer.Deserialize<OnboardingState>(File.ReadAllText(_path))
                  ?? new OnboardingState();
        }
        catch (IOException) { return new OnboardingState(); }
        catch (UnauthorizedAccessException) { return new OnboardingState(); }
        catch (System.Text.Json.JsonException) { return new OnboardingState(); }
    }

    public void Save(OnboardingState state)
    {
        try
        {
            // Creates the folder on first save. A swallowed write failure means the next Load sees
            // older or default state.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(
                _path,
                System.Text.Json.JsonSerializer.Serialize(state));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
