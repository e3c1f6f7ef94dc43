/*
 * Decides whether a previewed part insertion may go ahead by re-running the planner against either
 * the current catalog entry or a leased version. The fresh plan must then equal the preview field
 * by field. Both entry points converge on ResolveAsset. Every failure returns an error code and a
 * user message with no asset or plan, so Success is false exactly when a check failed. The plan
 * handed back is the freshly computed one, not the caller's preview.
 */
namespace RenvaTro.Domain;

public sealed record StandardPartExecutionResolution(
    string? ErrorCode,
    string Message,
    StandardPartAsset? Asset,
    StandardPartInstancePlan? Plan)
{
    public bool Success => Asset is not null && Plan is not null;
}

/// <summary>
/// Revalidates insertion inputs at the final tool boundary. The preview DTO is only an
/// assertion by an untrusted caller; equality with a fresh active-catalog plan is the gate.
/// </summary>
public static class StandardPartExecutionGate
{
    public static StandardPartExecutionResolution Resolve(
        StandardPartAssetCatalog catalog,
        StandardPartInstancePlan preview,
        IReadOnlyDictionary<string, string> requestedFields)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(preview);
        // Rejecting an incomplete preview here avoids reading the catalog for a request that
        // ResolveAsset would refuse anyway.
        if (string.IsNullOrWhiteSpace(preview.Name)
            || string.IsNullOrWhiteSpace(preview.VersionId)
            || string.IsNullOrWhiteSpace(preview.Specification)
            || preview.Assignments is not { Length: > 0 })
            return Fail("invalid_preview", "实例预览信息不完整，请重新预览。");

        StandardPartAsset? asset;
        // Only I/O, permission and invalid-data failures from the catalog become asset_invalid;
        // any other exception propagates to the caller.
        try
        {
            asset = catalog.Find(preview.Name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return Fail("asset_invalid", "标准件资产无法重新验证：" + e.Message);
        }

        // A name no longer found in the catalog is reported the same way as a changed version.
        if (asset is null)
            return Fail("asset_version_changed", "标准件库版本已变化，请重新预览。");
        return ResolveAsset(asset, preview, requestedFields);
    }

    /// <summary>
    /// Revalidates against the exact immutable version pinned by an MCP tool-call lease.
    /// The caller must release the lease only after DWG import/insertion has finished.
    /// </summary>
    public static StandardPartExecutionResolution Resolve(
        StandardPartAssetLease lease,
        StandardPartInstancePlan preview,
        IReadOnlyDictionary<string, string> requestedFields)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(preview);
        return ResolveAsset(lease.Asset, preview, requestedFields);
    }

    private static StandardPartExecutionResolution ResolveAsset(
        StandardPartAsset asset,
        StandardPartInstancePlan preview,
        IReadOnlyDictionary<string, string> requestedFields)
    {
        // Repeated here because the lease overload reaches this method without the earlier check.
        if (string.IsNullOrWhiteSpace(preview.Name)
            || string.IsNullOrWhiteSpace(preview.VersionId)
            || string.IsNullOrWhiteSpace(preview.Specification)
            || preview.Assignments is not { Length: > 0 })
            return Fail("invalid_preview", "实例预览信息不完整，请重新预览。");
        if (!string.Equals(asset.Version.Name, preview.Name, StringComparison.Ordinal)
            || !string.Equals(asset.Version.VersionId, preview.VersionId, StringComparison.Ordinal))
            return Fail("asset_version_changed", "标准件库版本已变化，请重新预览。");

        // Re-planning from the asset with the caller's specification and fields means the preview
        // cannot dictate the assignments itself. Planner errors pass through, with plan_failed
        // used when the planner gives no code.
        var fresh = StandardPartInstancePlanner.Plan(asset, preview.Specification, requestedFields);
        if (fresh.Plan is not { } actual)
            return Fail(fresh.ErrorCode ?? "plan_failed", fresh.Message);
        if (!SamePlan(preview, actual))
            return Fail("preview_changed", "当前参数与预览结果不一致，请重新预览。");
        return new StandardPartExecutionResolution(null, "资产与实例参数已重新验证。", asset, actual);
    }

    /// <summary>
    /// Assignments are compared in order with SequenceEqual, so the same assignments in a different
    /// order count as a change and force a new preview.
    /// </summary>
    private static bool SamePlan(StandardPartInstancePlan expected, StandardPartInstancePlan actual) =>
        string.Equals(expected.Name, actual.Name, StringComparison.Ordinal)
        && string.Equals(expected.VersionId, actual.VersionId, StringComparison.Ordinal)
        && string.Equals(expected.Specification, actual.Specification, StringComparison.Ordinal)
        && string.Equals(expected.Length, actual.Length, StringComparison.Ordinal)
        && expected.UsedDefaultLength == actual.UsedDefaultLength
        && expected.Assignments.SequenceEqual(actual.Assignments);

    private static StandardPartExecutionResolution Fail(string code, string message) =>
        new(code, message, null, null);
}
