/*
 * The other half of FrameLocks: whether any of the three choices is locked.
 */
namespace RenvaTro.Domain;

public sealed partial record FrameLocks
{
    /// <summary>True when paper, orientation or scale is locked.</summary>
    public bool Any => Paper is not null || Orientation is not null || Scale is not null;
}
