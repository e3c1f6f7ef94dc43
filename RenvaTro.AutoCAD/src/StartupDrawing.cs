/*
 * Takes a template path from an environment variable and clears the variable so it is used once.
 * On the third idle event, if no document is open, it creates a new drawing from that template. If
 * the file is missing it falls back to acadiso.dwt.
 */
using Autodesk.AutoCAD.ApplicationServices;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenvaTro.AutoCAD;

/// <summary>GUI 图纸创建入口；只创建新文档，绝不保存或覆盖用户原文件。</summary>
internal static class StartupDrawing
{
    internal const string Variable = "RENVATRO_NEW_DRAWING";
    private static string? _template; private static int _idles;

    internal static void Register()
    {
        var path = Environment.GetEnvironmentVariable(Variable);
        if (string.IsNullOrWhiteSpace(path)) return;
        Environment.SetEnvironmentVariable(Variable, null);
        _template = path; CoreApplication.Idle += OnIdle;
    }

    private static void OnIdle(object? sender, EventArgs e)
    {
        // The first two idle events are skipped. Unsubscribing on the third makes the handler run
        // only once.
        if (++_idles < 3) return;
        CoreApplication.Idle -= OnIdle;
        var template = _template; _template = null;
        if (template is null || CoreApplication.DocumentManager.Count > 0) return;
        try
        {
            // Document variables are applied only to a drawing made from an existing RenvaTro-GB.dwt.
            // Any error while creating the document is swallowed.
            var gbTemplate = File.Exists(template) && Path.GetFileName(template).Equals("RenvaTro-GB.dwt", StringComparison.OrdinalIgnoreCase);
            var document = CoreApplication.DocumentManager.Add(File.Exists(template) ? template : "acadiso.dwt");
            CoreApplication.DocumentManager.MdiActiveDocument = document;
            if (gbTemplate) GbEnvironment.ApplyDocumentVariables(document.Database);
        }
        catch (Exception) { }
    }
}
