/*
 * Default dimensions, materials, bolt pitch, thread, bolt count, name and code for a bolted
 * clamping device with optional frame.
 */
namespace RenvaTro.Domain;
public sealed record BoltedJointArguments(double BaseLength = 130, double BaseThickness = 20, double BaseWidth = 60,
    double ClampLength = 105, double ClampThickness = 12, double ClampWidth = 50,
    double Pitch = 70, double Thread = 10, int Bolts = 2, string BaseMaterial = "Q235",
    string ClampMaterial = "45", string Name = "压紧装置", string Code = "CA-007", FrameOptions? Frame = null);
