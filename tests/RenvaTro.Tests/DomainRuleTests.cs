/*
 * Checks BomData's numbered rows, whose edits each return a new document, and the title-preset CSV
 * round trip in CommonContent.
 */
using RenvaTro.Domain;
using Xunit;

namespace RenvaTro.Tests;

public class BomDataTests
{
    /// <summary>
    /// Three rows numbered 1 to 3, each with quantity 2 and unit weight 1.5.
    /// </summary>
    private static BomDataDocument Three()
    {
        var document = BomData.Empty();
        foreach (var (sequence, name) in new[] { ("1", "底板"), ("2", "支架"), ("3", "螺栓") })
            document = BomData.Add(document, new BomRowDraft(sequence, Name: name, Quantity: "2", UnitWeight: "1.5"));
        return document;
    }

    [Fact]
    public void NumbersShiftOnInsertAndCloseOnDeleteAndTheListSurvivesItsCodec()
    {
        // Inserting at 2 moves the old rows 2 and 3 to 3 and 4.
        var inserted = BomData.InsertWithShift(Three(), new BomRowDraft("2", Name: "垫圈"));
        Assert.Equal(["1:底板", "2:垫圈", "3:支架", "4:螺栓"],
            BomData.DisplayOrder(inserted).Select(row => row.Sequence + ":" + row.Name));
        // 支架 is now third, and its total is 2 × 1.5 = 3.
        Assert.Equal("3", BomData.DisplayOrder(inserted)[2].TotalWeight);

        var deleted = BomData.Delete(inserted, BomData.DisplayOrder(inserted)[0].InternalId);
        Assert.Equal(["1:垫圈", "2:支架", "3:螺栓"], BomData.DisplayOrder(deleted).Select(row => row.Sequence + ":" + row.Name));
        // Encoding a decoded encoding gives the same text, so the codec keeps every field.
        Assert.Equal(BomData.Encode(deleted), BomData.Encode(BomData.Decode(BomData.Encode(deleted))));
    }

    [Fact]
    public void ATakenSequenceAnUnknownRowAndBrokenTextAreRefused()
    {
        Assert.Throws<ArgumentException>(() => BomData.Add(Three(), new BomRowDraft("2", Name: "重复")));
        Assert.Throws<KeyNotFoundException>(() => BomData.Update(Three(), Guid.NewGuid(), new BomRowPatch(Name: "无")));
        Assert.Throws<ArgumentException>(() => BomData.Decode("{\"version\":1,\"rows\":[{\"sequence\":\"\"}]}"));
    }
}

public class CommonContentTests
{
    [Fact]
    public void TitlePresetsSurviveTheirCsvAndBadRowsAreCounted()
    {
        var preset = new TitlePreset("常用", new() { ["COMPANY"] = "某机械厂", ["DESIGNER"] = "张三" });
        // Two rows are appended to the exported CSV text, and the import counts both as skipped.
        var bytes = CommonContent.EncodeCsv(CommonContent.ExportTitles([preset]) + "常用,未知项目,值\n常用,比例,1:2\n");

        var (presets, skipped) = CommonContent.ImportTitles(CommonContent.DecodeCsv(bytes));

        Assert.Equal(2, skipped);
        Assert.Equal("常用", Assert.Single(presets).Name);
        // Both sides are sorted by key, so the check ignores the order in which the import
        // rebuilds the values.
        Assert.Equal(preset.Values.OrderBy(p => p.Key), presets[0].Values.OrderBy(p => p.Key));
    }
}
