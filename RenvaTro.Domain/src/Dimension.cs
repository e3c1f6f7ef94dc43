/*
 * Every dimension kind derives from DimensionSpec, so a DimensionLayout can hold mixed kinds in
 * one array next to the items skipped, each with its handle and reason.
 */
namespace RenvaTro.Domain;

public sealed record LinearDimensionSpec(LinearDimensionArguments Arguments)
    : DimensionSpec;

public sealed record RadialDimensionSpec(CadPoint Center, double Radius, double Angle, bool Diameter, int Count = 1, bool Uniform = false)
    : DimensionSpec;

public sealed record AngularDimensionSpec(DimensionLine First, DimensionLine Second, CadPoint ArcPoint)
    : DimensionSpec;

public sealed record DimensionSkip(string Handle, string Reason);

public sealed record DimensionLayout(DimensionSpec[] Dimensions, DimensionSkip[] Skipped);
