/*
 * Runs a drawing action inside the CAD command context when called from the application context,
 * or directly otherwise, and always turns the outcome into a ToolExecutionResult.
 */
using Autodesk.AutoCAD.ApplicationServices;
using RenvaTro.Contracts;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenvaTro.AutoCAD;

internal static class CadCommandContext
{
    internal static async Task<ToolExecutionResult> RunAsync(
        Func<ToolExecutionResult> execute, Action<Document?> scope)
    {
        if (!Application.DocumentManager.IsApplicationContext)
            return Complete();
        ToolExecutionResult? result = null;
        try
        {
            await Application.DocumentManager.ExecuteInCommandContextAsync(_ =>
            {
                // The callback stores the result in the captured variable. If the callback never
                // runs, the null check below reports a failure.
                result = Complete();
                return Task.CompletedTask;
            }, null);
        }
        catch (Exception)
        {
            return ToolExecutionResult.Failed("execution_unknown",
                "CAD 执行上下文未正常结束，请检查图纸。");
        }
        return result ?? ToolExecutionResult.Failed("execution_unknown",
            "CAD 未返回执行结果，请检查图纸。");

        ToolExecutionResult Complete()
        {
            try
            {
                // The active document is handed to scope before the action runs and cleared in
                // finally, even when the action throws.
                scope(Application.DocumentManager.MdiActiveDocument);
                return execute();
            }
            catch (Exception)
            {
                return ToolExecutionResult.Failed("execution_unknown",
                    "本次绘图结果尚未确认，请检查图纸，不要重复提交。");
            }
            finally
            {
                scope(null);
            }
        }
    }
}
