/*
 * Keeps the parts-list document in the drawing's named objects dictionary as one Xrecord of strict
 * UTF-8 text cut into binary chunks. Write encodes the text and splits it, and Read joins the
 * chunks and decodes them. Both refuse any record whose type or content is invalid, so broken data
 * is reported and never replaced.
 */
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class BomDataNative
{
    /// <summary>
    /// Write never makes a chunk longer than this and Read rejects longer ones, so both must keep
    /// the same limit.
    /// </summary>
    private const int BinaryChunkSize = 127;
    /// <summary>
    /// Writes no byte order mark and throws on invalid bytes instead of substituting characters.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);
    public static BomDataDocument Read(Database database, Transaction transaction)
    {
        var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        // A drawing with no entry reads as an empty document, not as an error.
        if (!named.Contains("GB_BOM_DATA")) return BomData.Empty();
        if (transaction.GetObject(named.GetAt("GB_BOM_DATA"), OpenMode.ForRead) is not Xrecord record)
            throw new CadOperationException("bom_data_invalid", "GB_BOM_DATA 类型无效，未读取或覆盖。");
        TypedValue[] values;
        using (var buffer = record.Data)
        {
            values = buffer?.AsArray() ?? [];
        }
        if (values.Length == 0) throw new CadOperationException("bom_data_invalid", "GB_BOM_DATA 为空或格式损坏，未读取或覆盖。");
        using var stream = new MemoryStream();
        foreach (var value in values)
        {
            if (value.TypeCode != 310 || value.Value is not byte[] chunk || chunk.Length is 0 or > BinaryChunkSize)
                throw new CadOperationException("bom_data_invalid", "GB_BOM_DATA 二进制数据块格式损坏，未读取或覆盖。");
            stream.Write(chunk, 0, chunk.Length);
        }
        // Invalid UTF-8 raises DecoderFallbackException, which is an ArgumentException. One catch
        // therefore covers bad bytes and any decode failure reported as ArgumentException.
        try { return BomData.Decode(StrictUtf8.GetString(stream.ToArray())); }
        catch (ArgumentException) { throw new CadOperationException("bom_data_invalid", "GB_BOM_DATA 内容无效，未读取或覆盖。"); }
    }

    public static void Write(Database database, Transaction transaction, BomDataDocument value)
    {
        var bytes = StrictUtf8.GetBytes(BomData.Encode(value));
        // Ceiling division: 300 bytes gives 3 chunks of 127, 127 and 46 bytes.
        var chunks = new List<TypedValue>((bytes.Length + BinaryChunkSize - 1) / BinaryChunkSize);
        for (var offset = 0; offset < bytes.Length; offset += BinaryChunkSize)
        {
            var length = Math.Min(BinaryChunkSize, bytes.Length - offset);
            var chunk = new byte[length];
            Array.Copy(bytes, offset, chunk, 0, length);
            chunks.Add(new TypedValue((int)DxfCode.BinaryChunk, chunk));
        }
        var named = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        Xrecord record;
        if (named.Contains("GB_BOM_DATA"))
        {
            // Reading first validates the existing record, so a corrupt record throws here instead
            // of being overwritten.
            _ = Read(database, transaction);
            record = transaction.GetObject(named.GetAt("GB_BOM_DATA"), OpenMode.ForWrite) as Xrecord
                ?? throw new CadOperationException("bom_data_invalid", "GB_BOM_DATA 类型无效，拒绝覆盖。");
        }
        else
        {
            // The dictionary was opened for read, so it must be upgraded before SetAt, and the new
            // record must then be registered with the transaction.
            named.UpgradeOpen();
            record = new Xrecord();
            named.SetAt("GB_BOM_DATA", record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
        using var buffer = new ResultBuffer(chunks.ToArray());
        record.Data = buffer;
    }
}
