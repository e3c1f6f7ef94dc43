/*
 * Constants for the local status query: the operation name, a version-tagged pipe prefix, a 64 KiB
 * per-frame size limit and a three-second freshness window.
 */
using System;

namespace RenvaTro.Contracts;

public static class StatusProtocol
{
    public const int Version = 1;
    public const string Operation = "status.get";
    public const string PipePrefix = "RenvaTro.Status.v1.";
    public const int MaxFrameBytes = 64 * 1024;

    public static readonly TimeSpan FreshnessLimit = TimeSpan.FromSeconds(3);

    /// <summary>
    /// For process 1234 this gives "RenvaTro.Status.v1.1234".
    /// </summary>
    public static string PipeName(int processId) => PipePrefix + processId.ToString();
}
