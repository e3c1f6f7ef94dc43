/*
 * Decides whether an AI tool plan may run without confirmation, and controls startup and shutdown
 * of the assistant. Startup combines a per-user named mutex with AssistantReplacement so only one
 * assistant runs; a launch that cannot stop older ones shows a message and quits. Every window is
 * given the shared icon and theme when it loads.
 */
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using RenvaTro.Contracts;
using RenvaTro.Domain;
using RenvaTro.Transport;

namespace RenvaTro.Desktop;

internal static class AiInteractionPolicy
{
    /// <summary>
    /// Every step must be allowed, so an empty plan returns true.
    /// </summary>
    internal static bool ExecuteAutomatically(ToolPlan plan, int selectedCount) =>
        plan.Steps.All(step => Allows(step.ToolId, step.Arguments, selectedCount));

    /// <summary>
    /// Checks run in order, so the selection rules below apply only to ids not matched earlier.
    /// </summary>
    internal static bool Allows(string id, JsonElement arguments, int selectedCount)
    {
        // A part update depends only on its arguments decoding as valid, never on the selection.
        if (id == "drawing.part.update")
            return ParametricPartTools.Decode(arguments, out _).Valid;

        bool localWork = LocalInteractionPolicy.ExecuteImmediately(id) ||
                         id is "gb.layers.setup" or "gb.dimensions.setup" or "dim.linear";
        if (localWork) return true;
        // Annotation tools need at least one selected entity.
        if (AnnotationTools.Contains(id)) return selectedCount >= 1;
        // All remaining edits need exactly one selected entity; any id not listed below returns
        // false.
        if (selectedCount != 1) return false;
        // Mirror runs automatically only when eraseSource is present and false; a missing or true
        // value needs confirmation.
        if (id == "edit.mirror")
            return arguments.ValueKind == JsonValueKind.Object &&
                   arguments.TryGetProperty("eraseSource", out JsonElement erase) &&
                   erase.ValueKind == JsonValueKind.False;
        return id is "edit.move" or "edit.copy" or "edit.trim" or "edit.rotate" or
            "edit.extend" or "edit.fillet" or "edit.scale" or "edit.chamfer" or
            "dim.selected";
    }
}

public partial class App : Application
{
    private Mutex? _instanceMutex;
    private bool _runtimeStarted;

    protected override void OnStartup(StartupEventArgs e)
    {
        if (StartupUri is null) { base.OnStartup(e); return; }
        // The mutex is requested already owned; firstInstance reports whether ownership was
        // granted.
        _instanceMutex = new Mutex(true,
            "Local\\Galmenia.RenvaTro.Desktop." + Environment.UserName, out bool firstInstance);
        bool stopped = AssistantReplacement.ReplaceOlderInstances();
        bool mutexReady = firstInstance;
        // Older instances stopped but the mutex is still held, so this waits up to 2 s; an
        // abandoned mutex still grants ownership.
        if (stopped && !mutexReady)
        {
            try { mutexReady = _instanceMutex.WaitOne(2000); }
            catch (AbandonedMutexException) { mutexReady = true; }
        }
        if (!stopped || !mutexReady)
        {
            // Release only when owned, since ReleaseMutex throws otherwise.
            if (mutexReady) _instanceMutex.ReleaseMutex();
            _instanceMutex.Dispose();
            _instanceMutex = null;
            MessageBox.Show("旧助手仍在处理任务或暂时无法退出，本次没有中断绘图。请等待任务完成后再次启动；旧版助手窗口也可以从任务栏打开。",
                "暂时无法重新启动");
            Shutdown();
            return;
        }
        // This launch only clears older instances and exits without showing the UI.
        if (e.Args.Contains("--prepare-update", StringComparer.Ordinal))
        {
            Shutdown();
            return;
        }
        _runtimeStarted = true;
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        if (_instanceMutex is not null)
        {
            _instanceMutex.ReleaseMutex();
            _instanceMutex.Dispose();
        }
        base.OnExit(e);
        // Only launches that reached the UI record a stop entry, so rejected and prepare-update
        // launches leave none.
        if (_runtimeStarted)
            new OperationJournalStore().Append(new(DateTimeOffset.UtcNow, OperationEvent.AssistantStopped, null, null, null,
                OperationResult.Cancelled, 0));
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        (MainWindow as MainWindow)?.AllowSystemExit();
        base.OnSessionEnding(e);
    }

    public App()
    {
        // The class handler covers every Window when it loads. For example, a background red
        // channel of 30 is below 128 and selects the dark native theme.
        EventManager.RegisterClassHandler(typeof(Window), Window.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window window && Resources["AppBackgroundBrush"] is SolidColorBrush brush)
            {
                window.SetResourceReference(Window.IconProperty, "AppWindowIconSource");
                NativeWindowTheme.Apply(window, brush.Color.R < 128);
                WindowPresentation.Attach(window);
            }
        }));
    }
}
