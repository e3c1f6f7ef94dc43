namespace RenvaTro.Domain;

/// <summary>已知零件上带单位的数：它的路径、数值、名字，以及消息里哪一句（核对用）</summary>
public sealed record GivenPartDimension(string Path, double Value, string Label, int MessageIndex);
