/*
 * Filters advertised process ids down to the sorted, distinct positive ids whose process name is
 * "acad". A process that cannot be looked up is dropped rather than failing the whole call.
 * Discover applies that rule to the live status pipes, and CountHosts to running AutoCAD processes.
 */
using System.Diagnostics;

namespace RenvaTro.Transport;

/// <summary>
/// Keeps only the AutoCAD executable itself. Plugin services may advertise an instance for
/// startup recovery, but they are not separate CAD sessions and must never appear as options.
/// </summary>
public static class CadInstanceDiscovery
{
    public static IReadOnlyList<int> InteractiveOnly(
        IEnumerable<int> advertised,
        Func<int, string>? processName = null)
    {
        // The default lookup opens the process by id and disposes it after reading its name. A
        // caller can pass its own name lookup instead.
        processName ??= static id =>
        {
            using var process = Process.GetProcessById(id);
            return process.ProcessName;
        };
        return advertised
            .Where(id => id > 0)
            .Distinct()
            .Where(id =>
            {
                try
                {
                    // Only the bare file name is compared, without case. So "ACAD", "acad.exe" or
                    // a full path all match. For example, advertised ids [7, 0, 3, 7] with 3 and 7
                    // named acad give [3, 7].
                    return string.Equals(
                        Path.GetFileNameWithoutExtension(processName(id)),
                        "acad",
                        StringComparison.OrdinalIgnoreCase);
                }
                catch (Exception exception)
                    when (exception is ArgumentException or InvalidOperationException
                        or System.ComponentModel.Win32Exception or IOException)
                {
                    // A racing process exit simply excludes that candidate.
                    return false;
                }
            })
            .Order()
            .ToArray();
    }

    public static IReadOnlyList<int> Discover() => StatusClient.Discover();

    /// <summary>
    /// Counts AutoCAD processes whether or not their plug-in pipe is up yet, so the caller can tell
    /// "no CAD" from "plug-in still loading".
    /// </summary>
    public static int CountHosts() => InteractiveOnly(Process.GetProcessesByName("acad").Select(process =>
    {
        using (process) return process.Id;
    })).Count;
}
