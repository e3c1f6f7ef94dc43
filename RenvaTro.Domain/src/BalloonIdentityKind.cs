/*
 * How a balloon on the drawing relates to the BOM: the registered balloon of a row, a copy that
 * carries a row's identity without being its registered balloon, or an orphan with no row.
 */
namespace RenvaTro.Domain;

public enum BalloonIdentityKind
{
    Registered,
    Copy,
    Orphan
}
