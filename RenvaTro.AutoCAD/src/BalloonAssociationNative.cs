/*
 * Stores a BalloonAssociationDocument in the drawing's named objects dictionary as an Xrecord
 * under RENVATRO_BOM_BALLOONS. Write encodes the document to UTF-8 and splits the bytes into
 * binary-chunk values, and Read joins those chunks back together and decodes them. A missing entry
 * reads as an empty document. A wrong object type, an empty record or a bad chunk throws
 * CadOperationException, so existing data is never silently replaced. Both methods run inside the
 * caller's transaction.
 */
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

internal static class BalloonAssociationNative
{
    private const int ChunkSize = 127;
    /// <summary>
    /// No byte-order mark is written, and invalid bytes throw on decoding instead of being
    /// replaced, so corruption reaches the catch in Read.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static BalloonAssociationDocument Read(Database database, Transaction transaction)
    {
        if (transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead) is not DBDictionary namedObjects)
            throw new CadOperationException("named_objects_invalid", "无法读取命名对象字典。");
        if (!namedObjects.Contains("RENVATRO_BOM_BALLOONS")) return BalloonAssociations.Empty();
        if (transaction.GetObject(namedObjects.GetAt("RENVATRO_BOM_BALLOONS"), OpenMode.ForRead) is not Xrecord record)
            throw new CadOperationException("balloon_registry_invalid", "球标关联记录类型无效，未读取或覆盖。");
        using var buffer = record.Data;
        var values = buffer?.AsArray();
        if (values is null || values.Length == 0)
            throw new CadOperationException("balloon_registry_invalid", "球标关联记录为空，未读取或覆盖。");
        using var stream = new MemoryStream();
        foreach (var value in values)
        {
            // Every value must be a binary chunk of 1 to ChunkSize bytes, the same shape that
            // Write produces.
            if (value.TypeCode != (short)DxfCode.BinaryChunk || value.Value is not byte[] chunk || chunk.Length is 0 or > ChunkSize)
                throw new CadOperationException("balloon_registry_invalid", "球标关联数据块损坏，未读取或覆盖。");
            stream.Write(chunk, 0, chunk.Length);
        }
        // Invalid UTF-8 raises DecoderFallbackException, which derives from ArgumentException, so
        // it is reported as invalid content in the same way as a decode failure.
        try { return BalloonAssociations.Decode(Utf8.GetString(stream.ToArray())); }
        catch (ArgumentException) { throw new CadOperationException("balloon_registry_invalid", "球标关联内容无效，未读取或覆盖。"); }
    }

    public static void Write(Database database, Transaction transaction, BalloonAssociationDocument value)
    {
        var bytes = Utf8.GetBytes(BalloonAssociations.Encode(value));
        var chunks = new List<TypedValue>();
        // A 300-byte payload becomes chunks of 127, 127 and 46 bytes.
        for (var offset = 0; offset < bytes.Length; offset += ChunkSize)
        {
            var length = Math.Min(ChunkSize, bytes.Length - offset);
            var chunk = new byte[length];
            Array.Copy(bytes, offset, chunk, 0, length);
            chunks.Add(new TypedValue((short)DxfCode.BinaryChunk, chunk));
        }
        var namedObjects = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForRead);
        Xrecord record;
        if (namedObjects.Contains("RENVATRO_BOM_BALLOONS"))
        {
            // Reading the record first makes an existing but corrupt record throw here, so it is
            // never overwritten.
            Read(database, transaction);
            record = transaction.GetObject(namedObjects.GetAt("RENVATRO_BOM_BALLOONS"), OpenMode.ForWrite) as Xrecord
                ?? throw new CadOperationException("balloon_registry_invalid", "球标关联记录类型无效，拒绝覆盖。");
        }
        else
        {
            // The dictionary was opened for read, so it must be upgraded before the new entry is
            // added.
            namedObjects.UpgradeOpen();
            record = new Xrecord();
            namedObjects.SetAt("RENVATRO_BOM_BALLOONS", record);
            transaction.AddNewlyCreatedDBObject(record, true);
        }
        using var buffer = new ResultBuffer(chunks.ToArray());
        record.Data = buffer;
    }
}
