/*
 * Lists the readiness states the CAD program can report.
 */
using System.Text.Json.Serialization;

namespace RenvaTro.Contracts;

public enum CadReadiness
{
    Unknown,
    Busy,
    Ready,
    NoDocument
}
