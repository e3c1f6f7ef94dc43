/*
 * The kind of work a staged drawing workflow stage does; stages are checked with Enum.IsDefined.
 */
namespace RenvaTro.Domain;

public enum WorkflowOperation
{
    Sheet,
    Drawing,
    Annotations,
    Bolts,
    Information
}
