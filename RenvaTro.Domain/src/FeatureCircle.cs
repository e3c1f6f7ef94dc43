namespace RenvaTro.Domain;

/// <summary>图上的特征圆：圆心、半径、图层，FullCircle表示是否画整圆</summary>
public record FeatureCircle(CadPoint Center, double Radius, string Layer, bool FullCircle = true);
