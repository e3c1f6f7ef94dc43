/*
 * Snapshots a database's styles, layer, scales, units and lineweight display when constructed, and
 * writes them back on dispose unless Commit ran. PrepareUnits and Configure flag what they
 * touched, so Dispose restores units and the other settings separately. Commit needs the
 * database's top transaction and applies document variables only if Configure ran.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using RenvaTro.Domain;

namespace RenvaTro.AutoCAD;

/// <summary>Sätter tillbaka ändrade inställningar i ursprungs-DB om inget commit sker.</summary>
public sealed class FrameEnvironmentGuard : IDisposable
{
    private readonly Database _database;
    private readonly ObjectId _textStyle;
    private readonly ObjectId _dimStyle;
    private readonly ObjectId _layer;
    private readonly ObjectId _leaderStyle;
    /// <summary>
    /// Owned by the guard and always disposed in Dispose's finally block, whether or not a commit
    /// happened.
    /// </summary>
    private readonly DimStyleTableRecord _dimData;
    private readonly double _dimScale;
    private readonly double _dimlfac;
    private readonly double _textSize;
    private readonly double _ltScale;
    private readonly bool _display;
    private readonly UnitsValue _units;
    private bool _unitsChanged;
    private bool _changed;
    private bool _committed;

    public FrameEnvironmentGuard(Database database)
    {
        _database = database;
        _textStyle = database.Textstyle;
        _dimStyle = database.Dimstyle;
        _dimScale = database.Dimscale;
        _dimlfac = database.Dimlfac;
        _layer = database.Clayer;
        _leaderStyle = database.MLeaderstyle;
        _dimData = database.GetDimstyleData();
        _textSize = database.Textsize;
        _ltScale = database.Ltscale;
        _display = database.LineWeightDisplay;
        _units = database.Insunits;
    }

    internal void PrepareUnits(Transaction transaction)
    {
        // Prepare runs on every call; the OR keeps the flag set once any call reported a change.
        _unitsChanged = DrawingUnitGuard.Prepare(_database, transaction) || _unitsChanged;
    }

    internal void Configure(Database database, Transaction transaction, FrameOptions options)
    {
        // Native pointers are compared so settings are only applied to the database that was
        // snapshotted.
        if (database.UnmanagedObject != _database.UnmanagedObject)
            throw new ArgumentException("Environment guard belongs to another database.");
        // Set before Apply, so a throw partway through Apply still makes Dispose restore the
        // snapshot.
        _changed = true;
        GbEnvironment.Apply(database, transaction, options.Scale);
    }

    public void Commit(Transaction transaction)
    {
        if (_database.TransactionManager.TopTransaction != transaction)
            throw new ArgumentException("Commit requires the guarded database's current transaction.");
        transaction.Commit();
        // Set only after Commit returns, so a failed commit still leads Dispose to restore.
        _committed = true;
        if (_changed) GbEnvironment.ApplyDocumentVariables(_database);
    }

    public void Dispose()
    {
        try
        {
            if (_committed) return;
            if (_unitsChanged)
            {
                // Restored regardless of _changed, since PrepareUnits can run without Configure.
                _database.Insunits = _units;
                _unitsChanged = false;
            }
            if (!_changed) return;
            _database.Textstyle = _textStyle;
            _database.Dimstyle = _dimStyle;
            _database.Clayer = _layer;
            _database.MLeaderstyle = _leaderStyle;
            _database.SetDimstyleData(_dimData);
            _database.Dimscale = _dimScale;
            _database.Dimlfac = _dimlfac;
            _database.Textsize = _textSize;
            _database.Ltscale = _ltScale;
            _database.LineWeightDisplay = _display;
            _changed = false;
        }
        finally
        {
            // The check lets Dispose run more than once without disposing the record twice.
            if (!_dimData.IsDisposed) _dimData.Dispose();
        }
    }
}
