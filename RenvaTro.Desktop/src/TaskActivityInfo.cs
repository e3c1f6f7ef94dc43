/*
 * Describes a running task; progress counts and stage default to zero.
 */
using System;

namespace RenvaTro.Desktop;

public sealed record TaskActivityInfo(
    string Title, string Summary, DateTimeOffset StartedAt, int Completed = 0, int Total = 0, int Stage = 0);
