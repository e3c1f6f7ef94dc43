namespace RenvaTro.Domain;

/// <summary>键标注标记：对称标注端点、侧面/底面 Ra 标注点及占位框。</summary>
public sealed record RevolveKeyMarks(
    int Keyway,
    string Symmetry,
    CadPoint DimensionEnd,
    CadPoint FrameAttach,
    string SideRa,
    CadPoint SideTip,
    string FloorRa,
    CadPoint FloorAnchor,
    CadPoint FloorKnee,
    LayoutBox[] Boxes);

/// <summary>旋转件轮廓圆弧。</summary>
public sealed record RevolveArc(
    CadPoint Center,
    double Radius,
    double StartAngle,
    double EndAngle,
    string Layer = "1轮廓实线层");
