/*
 * Tells the plain through-hole group apart from the kinds that need their own drawing: a
 * counterbored, threaded or blind group is "advanced", and a group with a depth stops inside the
 * part.
 */
namespace RenvaTro.Domain;

public static partial class RevolveHoles
{
    /// <summary>沉孔、螺纹孔或盲孔；没有孔组或普通通孔为 false。</summary>
    public static bool Advanced(RevolveBoltCircle? b) =>
        b is not null && (b.Counterbore is not null || b.CounterboreDepth is not null || b.Thread is not null || b.Depth is not null);

    /// <summary>填了 depth 的孔不钻通（螺纹孔的 depth 是螺纹深），否则为通孔。</summary>
    public static bool Blind(RevolveDrawingArguments p) => p.BoltCircle?.Depth is not null;
}
