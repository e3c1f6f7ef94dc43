/*
 * Records for a drawn parts-list table: its line segments, the texts placed in its cells, and the
 * layout that ties them together.
 */
namespace RenvaTro.Domain;

/// <summary>明细表里的一段线，从 <see cref="Start"/> 到 <see cref="End"/>。</summary>
public sealed record BomTableLine(CadPoint Start, CadPoint End);

/// <summary>明细表格子里的一个字：所属字段、内容、位置、字高、宽度因子和格子尺寸。</summary>
public sealed record BomTableText(string Field, string Text, CadPoint Position, double Height, double WidthFactor, double CellWidth, double CellHeight, Guid? InternalId = null);

/// <summary>
/// Holds the lines and cell texts together with the rows-per-column, column and data-row counts and
/// a scale.
/// </summary>
public sealed record BomTableLayout(BomTableLine[] Lines, BomTableText[] Texts, int RowsPerColumn, int ColumnCount, int DataRowCount, double Scale);
