/*
 * Publishes reviewed staged template and workbook pairs into one directory per part name, named by
 * a SHA-256 key of the normalized name. Each publish adds a new version directory that holds the
 * file copies and a manifest, then repoints current.json at it. Publish and AcquireCurrent both
 * open the same per-name lock file under .locks with FileShare.None, so a held lease and a publish
 * of that name exclude each other. Find, List and the lease all read through ReadCurrent, which
 * checks the pointer, the manifest and the file hashes again on every read.
 */
using System.Text.Json;
using RenvaTro.Contracts;

namespace RenvaTro.Domain;

/// <summary>
/// Serialized as manifest.json in each version directory; ReadCurrent accepts only FormatVersion 1,
/// hashes of 64 characters, and hashes and a name that agree with the embedded schema.
/// </summary>
public sealed record StandardPartAssetVersion(
    int FormatVersion,
    string Name,
    string VersionId,
    DateTimeOffset PublishedAtUtc,
    string TemplateSha256,
    string WorkbookSha256,
    StandardPartApprovedSchema Schema);

/// <summary>
/// Paths always point inside versions/&lt;VersionId&gt; of the asset directory and have been
/// hash-checked by whoever built this value.
/// </summary>
public sealed record StandardPartAsset(
    StandardPartAssetVersion Version,
    string TemplatePath,
    string WorkbookPath);

/// <summary>
/// Owns the lock stream passed in by AcquireCurrent; until Dispose runs, no publish of the same
/// name can open its lock file.
/// </summary>
public sealed class StandardPartAssetLease(StandardPartAsset asset, FileStream publicationLock) : IDisposable
{
    public StandardPartAsset Asset { get; } = asset;

    public void Dispose()
    {
        publicationLock.Dispose();
    }
}

public sealed class StandardPartAssetCatalog
{
    private const string CurrentFile = "current.json";
    private const string ManifestFile = "manifest.json";
    private readonly string _root;
    /// <summary>
    /// Contents of current.json; only this small record is replaced when switching versions, never
    /// the manifest or the asset files.
    /// </summary>
    private sealed record CurrentPointer(int FormatVersion, string VersionId);

    public StandardPartAssetCatalog(string root)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new ArgumentException("资产目录不能为空。", nameof(root));
        }
        // A full path is needed because Publish compares the staging directory's parent with a
        // path built from _root.
        _root = Path.GetFullPath(root);
    }

    public StandardPartAsset Publish(StandardPartImportCheck check, StandardPartImportStage stage, StandardPartApprovedSchema schema)
    {
        ArgumentNullException.ThrowIfNull(check);
        ArgumentNullException.ThrowIfNull(stage);
        ArgumentNullException.ThrowIfNull(schema);
        // Recomputed from the name rather than trusted, so a check made for a different name or
        // root fails the gate.
        var expectedAssetDirectory = AssetDirectory(check.Name);
        if (check.State != StandardPartImportState.Ready || !string.Equals(check.AssetDirectory, expectedAssetDirectory, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(schema.Name, check.Name, StringComparison.Ordinal) || schema.Fields is not { Length: > 0 } || !ValidSchema(schema))
        {
            throw new InvalidOperationException("Schema 尚未通过发布门禁。");
        }
        // The stage must be a direct child of <root>/.staging named by a 32-hex-digit GUID, with
        // exactly template.dwg and parameters.xlsx inside, so arbitrary paths cannot be published.
        var expectedStageRoot = Path.Combine(_root, ".staging");
        var stageDirectory = Path.GetFullPath(stage.Directory);
        if (!string.Equals(Path.GetDirectoryName(stageDirectory), expectedStageRoot, StringComparison.OrdinalIgnoreCase) ||
            !Guid.TryParseExact(Path.GetFileName(stageDirectory), "N", out _) ||
            !string.Equals(stage.TemplateCopy, Path.Combine(stageDirectory, "template.dwg"), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(stage.WorkbookCopy, Path.Combine(stageDirectory, "parameters.xlsx"), StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(stage.TemplateCopy) || !File.Exists(stage.WorkbookCopy))
        {
            throw new InvalidOperationException("隔离副本无效或已失效。");
        }
        // Hashes the staged bytes again and requires them to equal both the stage record and the
        // reviewed schema. HashFile yields uppercase hex and the comparison is ordinal, so
        // lowercase stored hashes are rejected here.
        if (!string.Equals(StandardPartAssetKey.HashFile(stage.TemplateCopy), stage.TemplateSha256, StringComparison.Ordinal) ||
            !string.Equals(StandardPartAssetKey.HashFile(stage.WorkbookCopy), stage.WorkbookSha256, StringComparison.Ordinal) ||
            !string.Equals(schema.TemplateSha256, stage.TemplateSha256, StringComparison.Ordinal) ||
            !string.Equals(schema.WorkbookSha256, stage.WorkbookSha256, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("隔离副本与审核结果不一致，请重新分析并审核。");
        }
        Directory.CreateDirectory(Path.Combine(_root, ".locks"));
        // Taken before the existence and version checks so they cannot go stale before the pointer
        // switch; the using keeps it held through the catch cleanup too.
        using var globalLock = new FileStream(Path.Combine(_root, ".locks", StandardPartAssetKey.ForName(check.Name) + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var assetDirectory = Path.Combine(_root, StandardPartAssetKey.ForName(check.Name));
        var currentPath = Path.Combine(assetDirectory, CurrentFile);
        // If the directory exists, the caller must have approved overwriting and seen the same
        // current VersionId; a publish in between changes the id and forces a new confirmation.
        if (Directory.Exists(assetDirectory))
        {
            if (!check.OverwriteApproved)
            {
                throw new InvalidOperationException("同名库已存在，必须先确认覆盖。");
            }
            if (ReadCurrent(assetDirectory).Version.VersionId != check.ExistingVersionId)
            {
                throw new InvalidOperationException("同名库版本已变化，请重新确认覆盖。");
            }
        }
        else if (check.OverwriteApproved)
        {
            throw new InvalidOperationException("原库已变化，请重新进行同名检查。");
        }
        Directory.CreateDirectory(assetDirectory);
        var versionsDirectory = Path.Combine(assetDirectory, "versions");
        Directory.CreateDirectory(versionsDirectory);
        // Each publish gets a fresh directory; older versions are kept on disk and only the
        // pointer moves away from them.
        var versionId = Guid.NewGuid().ToString("N");
        var finalDirectory = Path.Combine(versionsDirectory, versionId);
        Directory.CreateDirectory(finalDirectory);
        // The temporary pointer sits in the same directory as current.json so the later move stays
        // within one directory.
        var pointerTemp = Path.Combine(assetDirectory, ".current-" + versionId + ".tmp");
        try
        {
            var templateCopy = Path.Combine(finalDirectory, "template.dwg");
            var workbookCopy = Path.Combine(finalDirectory, "parameters.xlsx");
            // overwrite false makes a clash with an existing file throw instead of silently
            // replacing it.
            File.Copy(stage.TemplateCopy, templateCopy, overwrite: false);
            File.Copy(stage.WorkbookCopy, workbookCopy, overwrite: false);
            // Hashes again after copying so a copy that differs from the reviewed bytes is never
            // made current.
            var templateHash = StandardPartAssetKey.HashFile(templateCopy);
            var workbookHash = StandardPartAssetKey.HashFile(workbookCopy);
            if (!string.Equals(templateHash, schema.TemplateSha256, StringComparison.Ordinal) ||
                !string.Equals(workbookHash, schema.WorkbookSha256, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("发布副本与审核结果不一致，请重新分析并审核。");
            }
            var version = new StandardPartAssetVersion(1, check.Name, versionId, DateTimeOffset.UtcNow, templateHash, workbookHash, schema);
            File.WriteAllText(Path.Combine(finalDirectory, ManifestFile), JsonSerializer.Serialize(version));
            File.WriteAllText(pointerTemp, JsonSerializer.Serialize(new CurrentPointer(1, versionId)));
            // Only this move makes the new version visible; any failure before it leaves the
            // previous current.json in place.
            File.Move(pointerTemp, currentPath, overwrite: true);
            return new StandardPartAsset(version, templateCopy, workbookCopy);
        }
        catch
        {
            if (File.Exists(pointerTemp))
            {
                File.Delete(pointerTemp);
            }
            if (Directory.Exists(finalDirectory))
            {
                Directory.Delete(finalDirectory, recursive: true);
            }
            if (Directory.Exists(versionsDirectory) && !Directory.EnumerateFileSystemEntries(versionsDirectory).Any())
            {
                Directory.Delete(versionsDirectory);
            }
            if (Directory.Exists(assetDirectory) && !Directory.EnumerateFileSystemEntries(assetDirectory).Any())
            {
                Directory.Delete(assetDirectory);
            }
            throw;
        }
    }

    /// <summary>
    /// Returns null for a blank name or an unpublished one, but throws when the directory exists
    /// and its contents fail validation.
    /// </summary>
    public StandardPartAsset? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        var directory = AssetDirectory(name.Trim());
        if (!Directory.Exists(directory))
        {
            return null;
        }
        var asset = ReadCurrent(directory);
        // Compared through the key because it normalizes and uppercases the name: "m8 bolt" and
        // "M8 Bolt", or full-width and half-width forms, map to the same directory.
        if (!string.Equals(StandardPartAssetKey.ForName(asset.Version.Name), StandardPartAssetKey.ForName(name.Trim()), StringComparison.Ordinal))
        {
            throw new InvalidDataException("标准件库名称与资产目录不一致。");
        }
        return asset;
    }

    /// <summary>
    /// Opens the lock before reading, so the version found cannot be switched by a publish while
    /// the returned lease lives.
    /// </summary>
    public StandardPartAssetLease AcquireCurrent(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("标准件名称不能为空。", nameof(name));
        }
        var normalized = name.Trim();
        Directory.CreateDirectory(Path.Combine(_root, ".locks"));
        var publicationLock = new FileStream(Path.Combine(_root, ".locks", StandardPartAssetKey.ForName(normalized) + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            var asset = Find(normalized) ?? throw new FileNotFoundException("已发布标准件不存在。", normalized);
            return new StandardPartAssetLease(asset, publicationLock);
        }
        catch
        {
            publicationLock.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Takes no lock. Only 64-hex-character directory names are read, which skips .locks and
    /// .staging; one invalid asset makes the whole call throw.
    /// </summary>
    public IReadOnlyList<StandardPartAsset> List()
    {
        if (!Directory.Exists(_root))
        {
            return [];
        }
        return Directory.EnumerateDirectories(_root)
            .Where(directory => Path.GetFileName(directory).Length == 64 && Path.GetFileName(directory).All(Uri.IsHexDigit))
            .Select(ReadCurrent)
            .OrderBy(asset => asset.Version.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Follows current.json to versions/&lt;id&gt;/manifest.json and rejects with
    /// InvalidDataException anything missing, unparsable or inconsistent, including JSON that
    /// deserializes to null.
    /// </summary>
    private static StandardPartAsset ReadCurrent(string directory)
    {
        var currentPath = Path.Combine(directory, CurrentFile);
        if (!File.Exists(currentPath))
        {
            throw new InvalidDataException("标准件库缺少当前版本指针。");
        }
        CurrentPointer pointer;
        try
        {
            pointer = JsonSerializer.Deserialize<CurrentPointer>(File.ReadAllText(currentPath)) ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("标准件库版本指针损坏。", exception);
        }
        if (pointer.FormatVersion != 1 || !Guid.TryParseExact(pointer.VersionId, "N", out _))
        {
            throw new InvalidDataException("标准件库版本指针无效。");
        }
        var versionDirectory = Path.Combine(directory, "versions", pointer.VersionId);
        var manifestPath = Path.Combine(versionDirectory, ManifestFile);
        if (!File.Exists(manifestPath))
        {
            throw new InvalidDataException("标准件库版本清单缺失。");
        }
        StandardPartAssetVersion version;
        try
        {
            version = JsonSerializer.Deserialize<StandardPartAssetVersion>(File.ReadAllText(manifestPath)) ?? throw new JsonException();
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("标准件库版本清单损坏。", exception);
        }
        // The directory name must equal the key of the manifest's own name, so a manifest copied
        // into another part's directory is rejected.
        if (version.FormatVersion != 1 || version.VersionId != pointer.VersionId || version.Schema is null ||
            string.IsNullOrWhiteSpace(version.Name) || !string.Equals(version.Name, version.Schema.Name, StringComparison.Ordinal) ||
            !string.Equals(Path.GetFileName(directory), StandardPartAssetKey.ForName(version.Name), StringComparison.OrdinalIgnoreCase) ||
            !ValidSchema(version.Schema) || version.TemplateSha256 is not { Length: 64 } || version.WorkbookSha256 is not { Length: 64 } ||
            !string.Equals(version.TemplateSha256, version.Schema.TemplateSha256, StringComparison.Ordinal) || !string.Equals(version.WorkbookSha256, version.Schema.WorkbookSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("标准件库版本清单无效。");
        }
        var templatePath = Path.Combine(versionDirectory, "template.dwg");
        var workbookPath = Path.Combine(versionDirectory, "parameters.xlsx");
        // Recomputes both file hashes on every read, so each Find or List reads both files in
        // full; here case is ignored, unlike in Publish.
        if (!File.Exists(templatePath) || !File.Exists(workbookPath) ||
            !string.Equals(StandardPartAssetKey.HashFile(templatePath), version.TemplateSha256, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(StandardPartAssetKey.HashFile(workbookPath), version.WorkbookSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("标准件库资产文件缺失或校验失败。");
        }
        return new StandardPartAsset(version, templatePath, workbookPath);
    }

    private string AssetDirectory(string name)
    {
        var key = StandardPartAssetKey.ForName(name);
        return Path.Combine(_root, key);
    }

    /// <summary>
    /// Approval gate shared by Publish and ReadCurrent. Ignored fields must carry no CAD block or
    /// parameter; mapped fields need block, parameter, known value kind, units, allowed values, and
    /// every Excel value compatible with them. Excel columns must be unique, and the specification
    /// column must belong to exactly one mapped field. AcceptExactOnly requires every field mapped
    /// with Exact confidence. At least one field must be mapped.
    /// </summary>
    private static bool ValidSchema(StandardPartApprovedSchema schema) =>
        !string.IsNullOrWhiteSpace(schema.PartType) &&
        !string.IsNullOrWhiteSpace(schema.StandardCode) &&
        !string.IsNullOrWhiteSpace(schema.SpecificationColumn) &&
        schema.SpecificationType != StandardPartSpecificationType.Unknown &&
        schema.TemplateSha256 is { Length: 64 } && schema.WorkbookSha256 is { Length: 64 } &&
        Enum.IsDefined(schema.ApprovalMode) &&
        schema.Fields is { Length: > 0 } &&
        !schema.Fields.Any(field => field is null || string.IsNullOrWhiteSpace(field.ExcelColumn) || field.Values is not { Length: > 0 } || (field.Ignored ? field.CadBlock is not null || field.CadParameter is not null : string.IsNullOrWhiteSpace(field.CadBlock) || string.IsNullOrWhiteSpace(field.CadParameter) || !Enum.IsDefined(field.CadValueKind) || field.CadValueKind == StandardPartCadValueKind.Unknown || string.IsNullOrWhiteSpace(field.CadUnits) || field.CadAllowedValues is null || field.Values.Any(value => !StandardPartCadValue.IsCompatible(new TemplateParameterCandidate(field.CadBlock, field.CadParameter, "", false, field.CadValueKind, field.CadUnits, field.CadAllowedValues), value)))) &&
        schema.Fields.Select(field => field.ExcelColumn).Distinct(StringComparer.Ordinal).Count() == schema.Fields.Length &&
        schema.Fields.SingleOrDefault(field => field.ExcelColumn == schema.SpecificationColumn) is { Ignored: false } &&
        (schema.ApprovalMode != StandardPartApprovalMode.AcceptExactOnly || !schema.Fields.Any(field => field.Ignored || field.Confidence != StandardPartMappingConfidence.Exact)) &&
        schema.Fields.Any(field => !field.Ignored);
}

/// <summary>
/// Shared by directory naming, lock naming and hashing so all three agree on the same keys and hex
/// format.
/// </summary>
internal static class StandardPartAssetKey
{
    public static string ForName(string name)
    {
        // FormKC plus invariant uppercase makes names that differ only by case or compatibility
        // forms share one directory and one lock.
        var normalized = name.Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant();
        // Always 64 uppercase hex characters, which is what List filters on.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(normalized)));
    }

    public static string HashFile(string path)
    {
        // Streams the file into the hash instead of loading it whole; a missing path throws.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
