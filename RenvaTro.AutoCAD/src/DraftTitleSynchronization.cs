/*
 * Keeps the derived draft-title attributes (the drawing-number display and SCALE) in step after a
 * user edits the title block outside the plug-in. ObjectModified only records the insert that owns
 * a changed attribute. CommandEnded drains those owners and, when FrameExecutor reports that the
 * frame's derived attributes are out of date, refreshes them in one transaction on the locked
 * document, so the correction lands with the user's own command. The _updating flag keeps the
 * refresh's own edits from being queued again.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace RenvaTro.AutoCAD;

/// <summary>标题栏属性被改后，图号显示和比例随之同步；只是便利，失败一律忽略。</summary>
internal static class DraftTitleSynchronization
{
    private static readonly HashSet<ObjectId> Owners = new();
    private static bool _updating;

    internal static void Attach(Document document)
    {
        document.Database.ObjectModified += OnModified;
        document.CommandEnded += OnCommandEnded;
    }

    internal static void Detach(Document document)
    {
        document.Database.ObjectModified -= OnModified;
        document.CommandEnded -= OnCommandEnded;
    }

    private static void OnModified(object? sender, ObjectEventArgs args)
    {
        if (_updating || args.DBObject is not AttributeReference attribute || attribute.IsUndoing) return;
        lock (Owners) Owners.Add(attribute.OwnerId);
    }

    private static void OnCommandEnded(object? sender, CommandEventArgs args)
    {
        ObjectId[] owners;
        lock (Owners)
        {
            owners = Owners.ToArray();
            Owners.Clear();
        }
        if (owners.Length == 0 || sender is not Document document) return;
        try
        {
            _updating = true;
            using var _ = document.LockDocument();
            using var tx = document.Database.TransactionManager.StartTransaction();
            if (!owners.Any(owner => !owner.IsErased && owner.Database == document.Database
                    && FrameExecutor.TitleRefreshNeeded(document.Database, tx, owner))) return;
            FrameExecutor.RefreshTitle(document.Database, tx);
            tx.Commit();
        }
        catch (System.Exception)
        {
            // 同步只是便利，绝不阻塞用户命令。
        }
        finally { _updating = false; }
    }
}
