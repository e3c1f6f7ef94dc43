/*
 * One editable row of the parts-list grid. The DataGrid binds the eight text columns; InternalId
 * links the row to the drawing's BOM row it came from and stays null for a row added in the
 * editor. ToReplacement hands the edited values back as a BomReplacementRow.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using RenvaTro.Domain;

namespace RenvaTro.Desktop;

internal sealed class BomEditRow : INotifyPropertyChanged
{
    private string _sequence = "", _code = "", _name = "", _quantity = "", _material = "", _unitWeight = "", _totalWeight = "", _remark = "";

    public BomEditRow(BomRowDraft row, string? internalId, string totalWeight)
    {
        InternalId = internalId;
        _sequence = row.Sequence; _code = row.Code; _name = row.Name; _quantity = row.Quantity;
        _material = row.Material; _unitWeight = row.UnitWeight; _remark = row.Remark;
        _totalWeight = row.TotalWeight ?? totalWeight;
    }

    public BomEditRow(string? internalId, string sequence)
    {
        InternalId = internalId;
        _sequence = sequence;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string? InternalId { get; }
    public string Sequence { get => _sequence; set => Set(ref _sequence, value); }
    public string Code { get => _code; set => Set(ref _code, value); }
    public string Name { get => _name; set => Set(ref _name, value); }
    public string Quantity { get => _quantity; set => Set(ref _quantity, value); }
    public string Material { get => _material; set => Set(ref _material, value); }
    public string UnitWeight { get => _unitWeight; set => Set(ref _unitWeight, value); }
    public string TotalWeight { get => _totalWeight; set => Set(ref _totalWeight, value); }
    public string Remark { get => _remark; set => Set(ref _remark, value); }

    /// <summary>
    /// The total weight is left to the drawing (null), which recomputes it from quantity and unit
    /// weight; a row without InternalId passes null, which BomData.Replace treats as a new row.
    /// </summary>
    public BomReplacementRow ToReplacement() =>
        new(InternalId!, new BomRowDraft(Sequence, Code, Name, Quantity, Material, UnitWeight, null, Remark));

    private void Set(ref string field, string? value, [CallerMemberName] string? name = null)
    {
        value ??= "";
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
