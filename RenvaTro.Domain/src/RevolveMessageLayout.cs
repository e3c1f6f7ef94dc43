namespace RenvaTro.Domain;

/// <summary>回转体端视图中的槽口 / End-view notch.</summary>
public sealed record RevolveEndNotch(CadPoint Center, double Radius, double HalfWidth, double FloorY);

/// <summary>回转体端视图中的可编辑文字 / End-view editable label.</summary>
public sealed record RevolveLabel(string Text, CadPoint Position, double Height = 5.0);

/// <summary>回转体端视图中的引出箭头 / End-view leader arrow.</summary>
public sealed record RevolveArrow(CadPoint Tail, CadPoint Tip);

/// <summary>回转体端视图中的圆 / End-view circle on a layer.</summary>
public sealed record RevolveEndCircle(CadPoint Center, double Radius, string Layer = "1轮廓实线层");

/// <summary>回转体端视图中的线性距离说明 / End-view linear distance callout.</summary>
public sealed record RevolveLinearNote(
    CadPoint Start,
    CadPoint End,
    CadPoint Position,
    string Mode,
    string Text = "",
    CadPoint? TextAt = null)
{
    /// <summary>Half the distance from Start to End: the radius a diameter note measures.</summary>
    public double Radius => Math.Sqrt((End.X - Start.X) * (End.X - Start.X) + (End.Y - Start.Y) * (End.Y - Start.Y)) / 2;
}
