/*
 * Sends double-clicks on this add-in's objects to its own edit commands. On BeginDoubleClick it
 * finds the object from the implied selection or, failing that, a title sheet at the click point.
 * It stores the object id in _pending, opens a three-second veto window in _vetoUntil and queues
 * the matching command. While the window is open, OnLockModeChanged vetoes the listed built-in
 * editors. Each queued command takes and clears _pending, keeps the veto on while its editor runs,
 * then shortens it to one more second; Register must run first for any of this to happen.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace RenvaTro.AutoCAD;

// 双击本产品对象时改走本插件的编辑命令，并在短时间内否决
// AutoCAD 原生属性/文字编辑器（通过 DocumentLockModeChanged 的 Veto）。
public static class BomDoubleClick
{
    /// <summary>
    /// Object id passed from the double-click handler to the queued command; it is cleared as soon
    /// as a command reads it.
    /// </summary>
    private static ObjectId _pending = ObjectId.Null;
    /// <summary>
    /// UTC time until which native editors are vetoed. MinValue switches the veto off and MaxValue
    /// keeps it on.
    /// </summary>
    private static DateTime _vetoUntil = DateTime.MinValue;
    private static readonly string[] NativeEditors =
        ["EATTEDIT", "ATTEDIT", "DDATTE", "ATTIPEDIT", "TEXTEDIT", "DDEDIT", "MTEDIT", "BEDIT", "REFEDIT"];

    internal static void Register()
    {
        Application.BeginDoubleClick += OnBeginDoubleClick;
        Application.DocumentManager.DocumentLockModeChanged += OnLockModeChanged;
    }

    internal static void Unregister()
    {
        Application.BeginDoubleClick -= OnBeginDoubleClick;
        Application.DocumentManager.DocumentLockModeChanged -= OnLockModeChanged;
    }

    private static void OnLockModeChanged(object? sender, DocumentLockModeChangedEventArgs args)
    {
        if (DateTime.UtcNow > _vetoUntil) return;
        // Command prefixes are stripped and case is ignored, so "_.-ATTEDIT" matches ATTEDIT.
        var name = (args.GlobalCommandName ?? "").TrimStart('#', '_', '.', '-').ToUpperInvariant();
        if (Array.IndexOf(NativeEditors, name) >= 0) args.Veto();
    }

    private static void OnBeginDoubleClick(object? sender, BeginDoubleClickEventArgs args)
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        if (document == null) return;
        try
        {
            var implied = document.Editor.SelectImplied();
            var viaImplied = implied.Status == PromptStatus.OK && implied.Value.Count == 1;
            var id = viaImplied ? implied.Value[0].ObjectId : ObjectId.Null;
            // Used only for reading and never committed.
            using var tr = document.Database.TransactionManager.StartOpenCloseTransaction();
            if (!viaImplied)
            {
                id = TitleEditCommands.SheetAt(document.Database, tr, args.Location);
            }
            if (id.IsNull)
            {
                return;
            }
            // The order sets priority: a BOM row wins, then a title sheet (the only case also
            // reachable by click location), then notes, leaders and tech notes, which all need the
            // implied selection.
            var command = viaImplied && BomEditCommands.RowIdentity(document.Database, tr, id).HasValue
                ? "_.RENVATRO_BOM_EDIT_PICKED "
                : TitleEditCommands.IsTitleSheet(document.Database, tr, id)
                    ? "_.RENVATRO_TITLE_EDIT_PICKED "
                    : viaImplied && TextNoteCommands.IsNote(tr, id)
                        ? "_.RENVATRO_NOTE_EDIT_PICKED "
                        : viaImplied && LeaderNoteCommands.IsLeader(tr, id)
                            ? "_.RENVATRO_LEADER_EDIT_PICKED "
                            : viaImplied && TechNoteCommands.IsTech(tr, id)
                                ? "_.RENVATRO_TECH_EDIT_PICKED "
                                : "";
            // Any other object keeps the native double-click behaviour, and no veto window is
            // opened.
            if (command.Length == 0) return;
            _pending = id;
            _vetoUntil = DateTime.UtcNow.AddSeconds(3);
            document.Editor.SetImpliedSelection([]);
            // The trailing space in each command string ends the command input. The call activates
            // the document and does not echo the command.
            document.SendStringToExecute(command, true, false, false);
        }
        catch (System.Exception)
        {
            // On any failure the veto window is closed so native editors are not left blocked.
            _vetoUntil = DateTime.MinValue;
        }
    }

    [CommandMethod("RENVATRO_BOM_EDIT_PICKED", CommandFlags.NoHistory)]
    public static void EditPicked()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        var id = _pending;
        _pending = ObjectId.Null;
        // MaxValue keeps vetoing for as long as the editor dialog stays open.
        _vetoUntil = DateTime.MaxValue;
        try
        {
            if (document is not null && !id.IsNull) BomEditCommands.Edit(document, id);
        }
        finally
        {
            Restore();
        }
    }

    [CommandMethod("RENVATRO_TITLE_EDIT_PICKED", CommandFlags.NoHistory)]
    public static void TitlePicked()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        var id = _pending;
        _pending = ObjectId.Null;
        _vetoUntil = DateTime.MaxValue;
        try { if (document is not null && !id.IsNull) TitleEditCommands.Edit(document, id); }
        finally { Restore(); }
    }

    [CommandMethod("RENVATRO_NOTE_EDIT_PICKED", CommandFlags.NoHistory)]
    public static void NotePicked()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        var id = _pending;
        _pending = ObjectId.Null;
        _vetoUntil = DateTime.MaxValue;
        try { if (document is not null && !id.IsNull) TextNoteCommands.Edit(document, id); }
        finally { Restore(); }
    }

    [CommandMethod("RENVATRO_LEADER_EDIT_PICKED", CommandFlags.NoHistory)]
    public static void LeaderPicked()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        var id = _pending;
        _pending = ObjectId.Null;
        _vetoUntil = DateTime.MaxValue;
        try { if (document is not null && !id.IsNull) LeaderNoteCommands.Edit(document, id); }
        finally { Restore(); }
    }

    [CommandMethod("RENVATRO_TECH_EDIT_PICKED", CommandFlags.NoHistory)]
    public static void TechPicked()
    {
        var document = Application.DocumentManager.MdiActiveDocument;
        var id = _pending;
        _pending = ObjectId.Null;
        _vetoUntil = DateTime.MaxValue;
        try { if (document is not null && !id.IsNull) TechNoteCommands.Edit(document, id); }
        finally { Restore(); }
    }

    private static void Restore()
    {
        // After editing, native editors stay blocked for one more second, and then double-clicks
        // behave normally again.
        _vetoUntil = DateTime.UtcNow.AddSeconds(1);
    }
}
