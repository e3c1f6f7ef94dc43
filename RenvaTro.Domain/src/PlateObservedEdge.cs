/*
 * Defines an immutable value type for one drawing edge.
 */
namespace RenvaTro.Domain;

/// <summary>
/// Arc parts left out default to null Center and zero Radius and Sweep.
/// </summary>
public sealed record PlateObservedEdge(
    CadPoint Start,
    CadPoint End,
    string Layer,
    CadPoint? Center = null,
    double Radius = 0,
    double Sweep = 0);
