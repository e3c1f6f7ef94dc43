/*
 * Takes a standard name plus one DWG template and one XLSX workbook through three steps. Prepare
 * validates the request and detects an existing library. Reply turns the user's chat answer into
 * cancellation, approval or a repeated prompt. Stage copies both files into a fresh directory
 * under .staging. The check record passes between the steps and carries the asset directory and,
 * for overwrites, the existing version id. Reply and Stage compare that id against the catalog
 * again, so approval covers only the release the user was shown.
 */
namespace RenvaTro.Domain;

/// <summary>
/// ExistingVersionId is set only when Prepare finds a published release; the paths are null in
/// Invalid results.
/// </summary>
public sealed record StandardPartImportCheck(
    StandardPartImportState State,
    string Message,
    string? Name,
    string? TemplatePath,
    string? WorkbookPath,
    string? AssetDirectory,
    bool OverwriteApproved = false,
    string? ExistingVersionId = null);

/// <summary>Immutable reviewed copy which must be disposed after the build completes.</summary>
public sealed class StandardPartImportStage : IDisposable
{
    /// <summary>
    /// Hashes are taken from the staged copies when the stage is built, so they describe the files
    /// being analysed rather than the originals, which may change afterwards.
    /// </summary>
    internal StandardPartImportStage(string directory, string templateCopy, string workbookCopy)
    {
        Directory = directory;
        TemplateCopy = templateCopy;
        WorkbookCopy = workbookCopy;
        TemplateSha256 = StandardPartAssetKey.HashFile(templateCopy);
        WorkbookSha256 = StandardPartAssetKey.HashFile(workbookCopy);
    }

    public string Directory { get; }
    public string TemplateCopy { get; }
    public string WorkbookCopy { get; }
    public string TemplateSha256 { get; }
    public string WorkbookSha256 { get; }
    /// <summary>
    /// Deletes the staging directory recursively, including both copies; a second call does nothing
    /// because of the existence check.
    /// </summary>
    public void Dispose() { if (System.IO.Directory.Exists(Directory)) System.IO.Directory.Delete(Directory, true); }
}

/// <summary>User-confirmed staging for new and overwriting standard-part imports.</summary>
public sealed class StandardPartImport
{
    private readonly string _root;
    public StandardPartImport(string assetRoot)
    {
        if (string.IsNullOrWhiteSpace(assetRoot))
            throw new ArgumentException("标准件资产目录不能为空。", nameof(assetRoot));
        // Normalising to a full path makes every asset directory comparison below use the same
        // absolute form.
        _root = Path.GetFullPath(assetRoot);
    }

    public StandardPartImportCheck Prepare(string? name, IEnumerable<string> attachmentPaths)
    {
        ArgumentNullException.ThrowIfNull(attachmentPaths);
        var standardName = name?.Trim() ?? "";
        if (standardName.Length == 0)
            return Invalid("尚缺：标准名称。", standardName);
        // Names over 120 characters or containing control characters are rejected before they are
        // used to derive a directory.
        if (standardName.Length > 120 || standardName.Any(char.IsControl))
            return Invalid("标准名称无效或过长。", standardName);

        var attachments = AttachmentPaths.Validate(attachmentPaths);
        if (attachments.FirstOrDefault(item => !item.Valid) is { } invalid)
            return Invalid($"附件『{invalid.OriginalPath}』：{invalid.Error}。", standardName);
        var certified = attachments.Where(item => item.Kind is AttachmentKind.Dwg).ToArray();
        var parameters = attachments.Where(item => item.Kind is AttachmentKind.Xlsx).ToArray();
        if (certified.Length == 0) return Invalid("尚缺：DWG 文件。", standardName);
        if (parameters.Length == 0) return Invalid("尚缺：Excel 文件（.xlsx）。", standardName);
        // Exactly two attachments are required, so a third file of any kind is refused even after
        // both kinds were found.
        if (certified.Length != 1 || parameters.Length != 1 || attachments.Count != 2)
            return Invalid("建库需要且仅需要一个 DWG 模板和一个 XLSX 参数表。", standardName);

        var directory = AssetDirectory(standardName);
        if (Directory.Exists(directory))
        {
            try
            {
                // A directory with no published release is turned into InvalidDataException, so it
                // shares the refusal path with a corrupted release.
                var existing = new StandardPartAssetCatalog(_root).Find(standardName)
                    ?? throw new InvalidDataException("同名库目录没有已发布版本。");
                return new StandardPartImportCheck(
                    StandardPartImportState.AwaitingOverwrite,
                    ConflictMessage(standardName), standardName, certified[0].FullPath,
                    parameters[0].FullPath, directory, ExistingVersionId: existing.Version.VersionId);
            }
            catch (InvalidDataException)
            {
                // Refuse to overwrite an unresolved incomplete publish or corrupted release.
                return Invalid("同名标准件库资产损坏或未完成，拒绝覆盖。", standardName);
            }
        }
        return new StandardPartImportCheck(
            StandardPartImportState.Ready, "附件已校验，可在隔离副本上分析。",
            standardName, certified[0].FullPath, parameters[0].FullPath, directory);
    }

    public StandardPartImportCheck Reply(StandardPartImportCheck pending, string? reply)
    {
        ArgumentNullException.ThrowIfNull(pending);
        // Recomputing the directory from the name rejects a check whose name and directory no
        // longer agree.
        if (pending.State is not StandardPartImportState.AwaitingOverwrite
            || pending.AssetDirectory != AssetDirectory(pending.Name))
            throw new InvalidOperationException("没有有效的待确认同名建库请求。");

        // Lower-casing lets "YES" and "No" match. A reply outside both word lists leaves the
        // request pending and repeats the conflict prompt.
        var normalized = reply?.Trim().ToLowerInvariant();
        if (normalized is "取消" or "不" or "否" or "no" or "放弃" or "不要")
            return pending with { State = StandardPartImportState.Cancelled, Message = "🚫 已取消，未做任何修改" };

        if (normalized is "覆盖" or "确认" or "继续" or "确定" or "同意" or "是" or "yes")
        {
            // The user's confirmation must bind the exact existing release. If it changed
            // after the prompt, require a new prepare/confirmation instead of replacing it.
            if (!Directory.Exists(pending.AssetDirectory))
            {
                // A failed pinned-version probe intentionally refuses ambiguity. If the same
                // structurally missing directory later validates, normal new-asset preparation
                // may safely own it; an existing unsafe path/source still remains invalid.
                return Prepare(pending.Name, [pending.TemplatePath!, pending.WorkbookPath!]);
            }
            try
            {
                // If another release was published since the prompt, Prepare runs again and
                // returns a new AwaitingOverwrite carrying the new version id, so the user must
                // confirm again.
                if (!string.Equals(
                    new StandardPartAssetCatalog(_root).Find(pending.Name)?.Version.VersionId,
                    pending.ExistingVersionId, StringComparison.Ordinal))
                    return Prepare(pending.Name, [pending.TemplatePath!, pending.WorkbookPath!]);
            }
            catch (InvalidDataException)
            {
                return Invalid("同名标准件库资产损坏或未完成，拒绝覆盖。", pending.Name);
            }
            // Only this path sets OverwriteApproved; the existing version id is kept for Stage's
            // final comparison.
            return pending with
            {
                State = StandardPartImportState.Ready,
                OverwriteApproved = true,
                Message = "已确认覆盖；先在隔离副本上分析，发布时再替换旧资产。"
            };
        }
        return pending with { Message = ConflictMessage(pending.Name) };
    }

    public StandardPartImportStage Stage(StandardPartImportCheck approved)
    {
        ArgumentNullException.ThrowIfNull(approved);
        if (approved.State is not StandardPartImportState.Ready
            || approved.AssetDirectory != AssetDirectory(approved.Name)
            || approved.TemplatePath is null || approved.WorkbookPath is null)
            throw new InvalidOperationException("建库请求尚未通过前置检查与必要的冲突确认。");
        // A Ready check from a new-asset Prepare carries no approval, so a library created in the
        // meantime makes this throw instead of being replaced.
        if (Directory.Exists(approved.AssetDirectory) && !approved.OverwriteApproved)
            throw new InvalidOperationException("标准件库已存在，必须先确认覆盖。");
        if (approved.OverwriteApproved)
        {
            // Carry identity from prepare -> chat confirmation -> stage. This closes the
            // race where another release is published in the gap after the user confirms.
            if (!string.Equals(
                new StandardPartAssetCatalog(_root).Find(approved.Name)?.Version.VersionId,
                approved.ExistingVersionId, StringComparison.Ordinal))
                throw new InvalidOperationException("同名库版本已变化，请重新确认覆盖。");
        }

        // The attachments are validated again because the source files may have moved or changed
        // since Prepare. The order matters: template first, workbook second.
        var attachments = AttachmentPaths.Validate([approved.TemplatePath, approved.WorkbookPath]);
        if (attachments.Count != 2 || attachments[0].Kind is not AttachmentKind.Dwg
            || attachments[1].Kind is not AttachmentKind.Xlsx || attachments.Any(item => !item.Valid))
            throw new InvalidOperationException("附件已变化或失效，请重新检查。");

        var stagingRoot = Path.Combine(_root, ".staging");
        Directory.CreateDirectory(stagingRoot);
        // A GUID name gives each stage its own directory, so concurrent imports do not share
        // copies.
        var directory = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            var certifiedCopy = Path.Combine(directory, "template.dwg");
            var parameterCopy = Path.Combine(directory, "parameters.xlsx");
            File.Copy(approved.TemplatePath, certifiedCopy);
            File.Copy(approved.WorkbookPath, parameterCopy);
            return new StandardPartImportStage(directory, certifiedCopy, parameterCopy);
        }
        catch
        {
            // Removes the partly filled directory on any copy or hashing failure, then rethrows
            // the original exception.
            Directory.Delete(directory, true);
            throw;
        }
    }

    /// <summary>
    /// The directory name comes from StandardPartAssetKey.ForName rather than the raw name.
    /// </summary>
    private string AssetDirectory(string name) => Path.Combine(_root, StandardPartAssetKey.ForName(name));
    private static StandardPartImportCheck Invalid(string message, string? name) => new(
        StandardPartImportState.Invalid, message, name, null, null, null);
    private static string ConflictMessage(string name) =>
        $"⚠️ 标准件库『{name}』已存在，覆盖将替换其模板与参数表。请回复『覆盖』或『取消』";
}
