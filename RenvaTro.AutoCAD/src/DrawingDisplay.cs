/*
 * Brings the CAD window up to date after the plug-in changed the drawing. The CAD thread's Idle
 * pass (the "background host") only runs when the host's message loop has something to do, so
 * WakeHost posts an empty item to the CAD thread's synchronization context; the context is taken
 * from the first call made on the CAD thread. RepaintHost posts a screen update the same way, so
 * it lands after the current handler has returned. Refresh updates the screen after a
 * drawing-changing tool, reports whether that worked and adds a note to the reply when it did not.
 */
using Autodesk.AutoCAD.ApplicationServices;
using RenvaTro.Contracts;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenvaTro.AutoCAD;

internal static class DrawingDisplay
{
    /// <summary>The CAD thread's context; pipe threads have none, so they never replace it.</summary>
    private static SynchronizationContext? _host;

    private static void Post(SendOrPostCallback callback)
    {
        if (SynchronizationContext.Current is { } current) _host = current;
        _host?.Post(callback, null);
    }

    /// <summary>Makes the host run another Idle pass soon, from any thread.</summary>
    internal static void WakeHost() => Post(_ => { });

    internal static void RepaintHost() => Post(_ =>
    {
        try { CoreApplication.UpdateScreen(); }
        catch (Exception) { }
    });

    /// <summary>
    /// recorded receives whether the screen update went through; the result comes back as it was,
    /// or with a note asking the user to regenerate.
    /// </summary>
    internal static ToolExecutionResult Refresh(Document document, ToolExecutionResult result, Action<bool> recorded)
    {
        var completed = true;
        try
        {
            document.Editor.UpdateScreen();
            CoreApplication.UpdateScreen();
        }
        catch (Exception) { completed = false; }
        RepaintHost();
        recorded(completed);
        return completed ? result : result with { Message = result.Message + "\n图形已提交，但屏幕刷新未完成；请输入 REGEN 查看，不要重复提交。" };
    }
}
