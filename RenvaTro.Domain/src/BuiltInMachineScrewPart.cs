/*
 * Models one catalog machine screw as an immutable record. Derived properties turn its raw sizes
 * into shank length, a full-thread flag and a thread start position, and Dimensions builds a
 * labelled size list that changes with head and drive type. ThreadStart depends on FullThread and
 * ShankLength.
 */
using System.Collections.Generic;

namespace RenvaTro.Domain;

public sealed record BuiltInMachineScrewPart(
    string Id, string FamilyId, string Specification, string StandardCode,
    MachineScrewHead Head, MachineScrewDrive Drive,
    double Diameter, double Pitch, double Length,
    double HeadDiameter, double TheoreticalHeadDiameter, double HeadHeight,
    double HeadRadius, double SlotWidth, double SlotDepth, double RecessSize,
    double ThreadAllowance, double ThreadLengthMin,
    double FullThreadMaxLength, string SourceUrl) : BuiltInPart(Id, FamilyId, Specification, SourceUrl)
{
    /// <summary>
    /// Countersunk heads lose their height from the length: Length 20 with HeadHeight 5 gives 15.
    /// Other heads keep the full length.
    /// </summary>
    public double ShankLength => Head == MachineScrewHead.Countersunk ? Length - HeadHeight : Length;
    public bool FullThread => Length <= FullThreadMaxLength;
    /// <summary>
    /// A partial thread starts ThreadLengthMin before the shank end: a shank of 40 with
    /// ThreadLengthMin 25 gives 15.
    /// </summary>
    public double ThreadStart => FullThread ? ThreadAllowance : ShankLength - ThreadLengthMin;

    public override IReadOnlyList<BuiltInPartDimension> Dimensions
    {
        get
        {
            var result = new List<BuiltInPartDimension>
            {
                new("螺纹公称直径d", Diameter),
                new("螺距P", Pitch),
                new("公称长度l", Length)
            };
            // Pan heads list one head diameter; countersunk heads list both actual and theoretical.
            if (Head == MachineScrewHead.Pan)
                result.Add(new("头径dk", HeadDiameter));
            else
            {
                result.Add(new("实际头径dk", HeadDiameter));
                result.Add(new("理论头径dk", TheoreticalHeadDiameter));
            }
            result.Add(new("头高k", HeadHeight));
            if (Head == MachineScrewHead.Pan)
                result.Add(new(Drive == MachineScrewDrive.Slot ? "头顶球面半径rf" : "头顶边缘半径rf", HeadRadius));
            // Slot drives list slot width and depth; every other drive lists only the recess size.
            if (Drive == MachineScrewDrive.Slot)
            {
                result.Add(new("槽宽n", SlotWidth));
                result.Add(new("槽深t", SlotDepth));
            }
            else result.Add(new("十字槽m参考", RecessSize));
            result.Add(new("末端螺纹a", ThreadAllowance));
            result.Add(new("螺纹长度b", ThreadLengthMin));
            result.Add(new("全螺纹最大公称长度", FullThreadMaxLength));
            return result.ToArray();
        }
    }
}
