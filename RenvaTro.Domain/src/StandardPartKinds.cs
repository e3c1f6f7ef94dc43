/*
 * Kinds used by the standard-part import: CAD parameter value types, import states, specification
 * types, approval modes, mapping confidence and the input control of a field.
 */
namespace RenvaTro.Domain;

/// <summary>Unknown is the default and is never accepted for a mapped field.</summary>
public enum StandardPartCadValueKind
{
    Unknown,
    String,
    Double,
    Int16,
    Int32,
    Boolean
}

public enum StandardPartImportState
{
    Ready,
    AwaitingOverwrite,
    Cancelled,
    Invalid
}

public enum StandardPartSpecificationType
{
    Unknown,
    Thread,
    Numeric
}

public enum StandardPartApprovalMode
{
    AcceptExactOnly,
    ExplicitReview
}

public enum StandardPartMappingConfidence
{
    None,
    Exact,
    Reviewed
}

public enum StandardPartInputControl
{
    GroupSelect,
    NumberInput,
    TextInput
}
