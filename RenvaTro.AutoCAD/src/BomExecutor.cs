/*
 * Runs parts-list tools against the drawing database inside the caller's transaction: it reads the
 * stored list, lets BomData compute the next version, then writes that version back. Before each
 * write it compares old and new rows by internal id, erasing balloons for removed rows and
 * rewriting the number text of renumbered ones. The parts table is redrawn only when a frame with
 * a draft title exists, except after a table save, which always redraws. ArgumentException and
 * KeyNotFoundException from the domain calls become CadOperationException codes.
 */
using System.Text.Json;
using Autodesk.AutoCAD.DatabaseServices;
using RenvaTro.Contracts;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>BOM 端到端工具执行入口。</summary>
internal static class BomExecutor
{
    public static ToolExecutionResult Execute(
        Database database, Transaction transaction, string toolId, BomToolArguments arguments
    )
    {
        // These tools return before the list is read, so they skip balloon syncing and the error
        // mapping below.
        if (toolId == "bom.table.draw") return BomTableExecutor.Draw(database, transaction);
        if (toolId is "bom.consistency.check" or "bom.consistency.repair")
            return BomConsistencyExecutor.Execute(database, transaction, toolId == "bom.consistency.repair");
        var current = BomDataNative.Read(database, transaction);
        // existing is set only by the balloon ordering tool and becomes that tool's result
        // message.
        var existing = ""; try
        {
        var next = toolId switch
        {
            "bom.read" => current,
            "bom.balloons.order" => BalloonArrangeExecutor.Run(
                database, transaction, current, !arguments.Counterclockwise, out existing
            ),
            "bom.add" => BomData.Add(current, arguments.Row!),
            "bom.update" => BomData.Update(current, ParseId(arguments.InternalId!), arguments.Patch!),
            "bom.delete" => BomData.Delete(current, ParseId(arguments.InternalId!)),
            "bom.table.save" => BomData.Replace(current, arguments.Rows!),
            _ => throw new CadOperationException("tool_not_registered", "未知 BOM 工具。"),
        };
        // Runs for every tool; for a read, next is current itself, so the method finds no changes
        // and returns early.
        ApplyBalloonChanges(database, transaction, current, next);
        // A save redraws the table even without a title frame, unlike the other write tools.
        if (toolId == "bom.table.save")
        {
            BomDataNative.Write(database, transaction, next);
            return BomTableExecutor.Draw(database, transaction, next);
        }
        if (toolId != "bom.read")
        { BomDataNative.Write(database, transaction, next); DrawTableIfPresent(database, transaction, next); }
        // Clone is needed because the JsonDocument is disposed when this scope ends, while the
        // returned element must outlive it.
        using var document = JsonDocument.Parse(BomData.Encode(next));
        var message = toolId switch
        {
            "bom.read" => $"已读取 {next.Rows.Length} 条明细。",
            "bom.add" => "明细行已新增。",
            "bom.update" => "明细行已更新。",
            "bom.table.save" => "明细表已保存并重绘。",
            "bom.balloons.order" => existing,
            _ => "明细行已删除。",
        };
        return ToolExecutionResult.Completed(message, data: document.RootElement.Clone());
        }
        catch (ArgumentException error) { throw new CadOperationException("invalid_bom_data", error.Message); }
        catch (KeyNotFoundException error) { throw new CadOperationException("bom_row_missing", error.Message); }
    }

    /// <summary>放置气泡并在同一 transaction 追加关联与 Xdata。</summary>
    public static (BomDataDocument Bom, string EntityId) CreateBalloon(
        Database database, Transaction transaction, string sequence,
        bool insert, BalloonGeometry.Layout layout
    )
    {
        var current = BomDataNative.Read(database, transaction);
        // The new row carries only the sequence; every other field is empty and the nullable field
        // is null.
        var draft = new BomRowDraft(sequence, "", "", "", "", "", null, "");
        var next = insert
            ? BomData.InsertWithShift(current, draft)
            : BomData.Add(current, draft);
        // The new row is found as the one whose id was absent before; Single throws unless exactly
        // one row was added.
        var added = next.Rows.Single(row => current.Rows.All(old => old.InternalId != row.InternalId));
        var marker = Guid.NewGuid().ToString("N");
        // 重叠只是放置建议；不把人工选中的安全候选位置静默改成另一个点。
        var entityId = BalloonEntityExecutor.Append(
            database, transaction, added.InternalId, added.Sequence, marker, layout
        );
        var references = BalloonAssociationNative.Read(database, transaction);
        references = BalloonAssociations.Register(references, next, added.InternalId, entityId);
        // InsertWithShift can renumber later rows, and this updates their balloons; the new row is
        // not in current, so it is neither deleted nor resequenced.
        ApplyBalloonChanges(database, transaction, current, next);
        BomDataNative.Write(database, transaction, next);
        // This write must follow ApplyBalloonChanges, which writes its own copy of the
        // associations that was read before the new registration existed.
        BalloonAssociationNative.Write(database, transaction, references);
        DrawTableIfPresent(database, transaction, next);
        return (next, entityId);
    }

    /// <summary>读取实体气泡中的序号，并把有效 ID 的观察结果交给领域层汇总。</summary>
    public static (BalloonSequenceSyncResult Result, int BalloonCount) SyncBalloonSequences(
        Database database, Transaction transaction
    )
    {
        var current = BomDataNative.Read(database, transaction);
        var rowIds = current.Rows.Select(row => row.InternalId).ToHashSet();
        var balloons = BalloonEntityMarkers.ReadAll(database, transaction)
            .Where(marker => marker.Component == "block").ToArray();
        // Markers whose id matches no row become observations with a null id and an empty
        // sequence, so their text is never read.
        var observations = balloons.Select(marker => new BalloonSequenceObservation(
            rowIds.Contains(marker.InternalId) ? marker.InternalId : null,
            rowIds.Contains(marker.InternalId)
                ? BalloonEntityMarkers.ReadSequence(database, transaction, marker) : ""
        )).ToArray();
        var result = BalloonSequenceSync.Apply(current, observations);
        if (result.UpdatedRows > 0)
        {
            foreach (var row in result.Bom.Rows)
            {
                // Assumes every row in the synced result already existed, because Single throws
                // otherwise.
                if (current.Rows.Single(old => old.InternalId == row.InternalId).Sequence
                    != row.Sequence)
                    BalloonEntityMarkers.SynchronizeSequence(
                        database, transaction, row.InternalId, row.Sequence
                    );
            }
            BomDataNative.Write(database, transaction, result.Bom);
            DrawTableIfPresent(database, transaction, result.Bom);
        }
        // The count includes block balloons whose id matched no row.
        return (result, balloons.Length);
    }

    /// <summary>Undo 把气泡实体一起恢复；删除对应行时删除气泡和关联。</summary>
    private static void ApplyBalloonChanges(
        Database database, Transaction transaction, BomDataDocument current, BomDataDocument next
    )
    {
        // ToDictionary throws ArgumentException on duplicate ids, which Execute reports as
        // invalid_bom_data. Example: old rows A=1, B=2, C=3 and new rows A=1, C=2 give deleted {B}
        // and resequenced {C}, so C's balloon text becomes 2.
        var surviving = next.Rows.ToDictionary(row => row.InternalId);
        var deleted = current.Rows.Where(row => !surviving.ContainsKey(row.InternalId)).ToArray();
        var resequenced = current.Rows
            .Where(row => surviving.TryGetValue(row.InternalId, out var found)
                && found.Sequence != row.Sequence).ToArray();
        if (deleted.Length == 0 && resequenced.Length == 0) return;
        var references = BalloonAssociationNative.Read(database, transaction);
        foreach (var row in deleted)
        {
            // 先删除现场气泡，再删除语义关联；产品、气泡和 Xdata 保持可见一致。
            BalloonEntityMarkers.EraseForRow(database, transaction, row.InternalId);
            references = BalloonAssociations.RemoveRow(references, row.InternalId);
        }
        // 自动重新编号必须改实体文字，而不是只改明细表，否则图纸与 BOM 再次分叉。
        foreach (var row in resequenced)
            BalloonEntityMarkers.SynchronizeSequence(
                database, transaction, row.InternalId, surviving[row.InternalId].Sequence
            );
        BalloonAssociationNative.Write(database, transaction, references);
    }

    /// <summary>MVP 1 未创建图框时跳过表格重绘；其他读取/校验错误保持原样抛出。</summary>
    private static void DrawTableIfPresent(
        Database database, Transaction transaction, BomDataDocument bom
    )
    {
        ToolExecutionResult frame;
        try { frame = FrameExecutor.Read(database, transaction); }
        catch (CadOperationException error) when (error.Code == "frame_missing") { return; }
        if (frame.Data is not JsonElement data) return;
        var snapshot = JsonSerializer.Deserialize<FrameSnapshot>(data);
        // Non-JSON frame data, a null snapshot or a DraftTitle that is not true all skip the
        // redraw.
        if (snapshot?.DraftTitle is not true) return;
        BomTableExecutor.Draw(database, transaction, bom);
    }

    private static Guid ParseId(string value)
    {
        var id = Guid.Empty;
        // Malformed ids fail as invalid_bom_arguments; the try in Execute does not remap this.
        if (!BomTools.TryId(value, out id))
            throw new CadOperationException("invalid_bom_arguments", "internal_id 格式无效。");
        return id;
    }
}
