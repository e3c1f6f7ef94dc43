/*
 * The plug-in as the CAD program runs it, shared by the plug-in tests: the account stand-in in
 * this process, a user signed up through the desktop's AccountSession (every per-user file,
 * the credential store included, under a temporary folder), and StatusPlugin started on the
 * AutoCAD stand-in on a thread of its own that raises Idle in a loop, as stubs/CadHost does.
 * Tools go through Transport's ToolClient over the real pipe with both write gates set as the
 * desktop sets them; typed commands go through Document.SendStringToExecute with their answers;
 * the drawing is read back on the CAD thread.
 */
using System.Text.Json;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.AspNetCore.Builder;
using RenvaTro.AutoCAD;
using RenvaTro.Contracts;
using RenvaTro.Services;
using RenvaTro.Transport;
using Xunit;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenvaTro.Tests;

// The plug-in's state, its pipes and ToolClient's gates are per process, so its tests run alone.
[CollectionDefinition("plug-in", DisableParallelization = true)]
public sealed class PluginCollection : ICollectionFixture<PluginHost>;

public sealed record Drawn(string Handle, string Type, string Layer, string Text, Extents3d? Box = null);

public sealed class PluginHost : IAsyncLifetime
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "renvatro-plugin-" + Guid.NewGuid().ToString("N"));
    private readonly StringWriter _log = new();
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly TextWriter _console = Console.Out;
    private string? _usersToken;
    private TextWriter _writer = null!;
    private WebApplication _services = null!;
    private HttpClient _http = null!;
    private AccountSession _account = null!;
    private SynchronizationContext _cad = null!;
    private StatusPlugin _plugin = null!;
    private volatile bool _stop;

    public CadStatus Status { get; private set; } = null!;
    public string Folder => _folder;

    public async Task InitializeAsync()
    {
        // LocalApplicationData here; Windows ignores it, so a user's own sign-in is put back at the end.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        _usersToken = await new WindowsCredentialStore().ReadAsync();
        _services = StandInServices.Create(["--urls", "http://127.0.0.1:0"]);
        await _services.StartAsync();
        Environment.SetEnvironmentVariable("RENVATRO_ACCOUNT_URL", _services.Urls.First());
        _http = new HttpClient { BaseAddress = new Uri(_services.Urls.First()), Timeout = TimeSpan.FromSeconds(8) };
        _account = new AccountSession(new GalmeniaClient(_http), new WindowsCredentialStore());
        await _account.RegisterAsync("王工", "wang@example.cn", "secret1");
        ToolClient.WriteAuthorized = () => _account.Snapshot.CanWrite;
        ToolClient.WriteContextAuthorized = (pid, session) => Status?.ProcessId == pid && Status.SessionId == session;
        _writer = TextWriter.Synchronized(_log);
        Console.SetOut(_writer);

        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                CadApplication.RaiseIdle();
                _cad = SynchronizationContext.Current!;
                CadApplication.DocumentManager.Add("");
                _plugin = new StatusPlugin();
                _plugin.Initialize();
                started.SetResult();
            }
            catch (Exception exception)
            {
                started.SetException(exception);
                return;
            }
            while (!_stop)
            {
                CadApplication.RaiseIdle();
                Thread.Sleep(5);
            }
        }) { IsBackground = true, Name = "CAD" }.Start();
        await started.Task;
        Status = await ReadyStatus(null);
    }

    public async Task DisposeAsync()
    {
        if (_cad is not null) await OnCad(() => { _plugin.Terminate(); return 0; });
        _stop = true;
        ToolClient.WriteAuthorized = null;
        ToolClient.WriteContextAuthorized = null;
        Console.SetOut(_console);
        _account.Dispose();
        if (_usersToken is null) await new WindowsCredentialStore().ClearAsync();
        else await new WindowsCredentialStore().WriteAsync(_usersToken);
        _http.Dispose();
        await _services.DisposeAsync();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>Runs the work on the CAD thread at its next pass.</summary>
    public Task<T> OnCad<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _cad.Post(_ =>
        {
            try { done.SetResult(work()); }
            catch (Exception exception) { done.SetException(exception); }
        }, null);
        return done.Task;
    }

    /// <summary>The status the desktop reads, once the plug-in reports a ready drawing other than the one given.</summary>
    private async Task<CadStatus> ReadyStatus(string? previousDocument)
    {
        var client = new StatusClient();
        for (var attempt = 0; ; attempt++)
        {
            var status = await client.ReadAsync(Environment.ProcessId, null);
            if ((status.Readiness == CadReadiness.Ready && status.Document is { } document && document.Id != previousDocument) || attempt == 100)
                return status;
            await Task.Delay(50);
        }
    }

    /// <summary>Reads the status again once the active drawing has changed.</summary>
    public async Task DrawingChanged() => Status = await ReadyStatus(Status.Document?.Id);

    /// <summary>Replaces the active drawing with a new one; saved as (and reopened from) the given file when named.</summary>
    public async Task NewDrawing(string? fileName = null)
    {
        await OnCad(() =>
        {
            var old = CadApplication.DocumentManager.MdiActiveDocument;
            var document = CadApplication.DocumentManager.Add("");
            old?.CloseAndDiscard();
            if (fileName is null) return 0;
            document.Database.SaveAs(fileName, DwgVersion.Current);
            CadApplication.DocumentManager.Open(fileName, false);
            document.CloseAndDiscard();
            return 0;
        });
        Status = await ReadyStatus(Status.Document?.Id);
    }

    /// <summary>Sends one tool request for the active drawing through ToolClient.</summary>
    public Task<ToolExecutionResult> Tool(string toolId, string arguments) =>
        Tool(toolId, JsonDocument.Parse(arguments).RootElement);

    public Task<ToolExecutionResult> Tool(string toolId, JsonElement arguments) =>
        new ToolClient().ExecuteAsync(Status.ProcessId, new ToolInvocation(1, Guid.NewGuid().ToString("N"), toolId,
            Status.SessionId, Status.Document!.Id, arguments));

    /// <summary>Types a command with its prompt answers, waits for it to end and returns what it printed.</summary>
    public async Task<string> Command(string text, params string[] answers)
    {
        var name = text.Split(' ')[0].ToUpperInvariant();
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void End(object? sender, CommandEventArgs args)
        {
            if (args.GlobalCommandName == name) ended.TrySetResult();
        }
        var (document, start) = await OnCad(() =>
        {
            var active = CadApplication.DocumentManager.MdiActiveDocument;
            active.CommandEnded += End;
            active.CommandCancelled += End;
            active.CommandFailed += End;
            Editor.TypedInput.Clear();
            foreach (var answer in answers) Editor.TypedInput.Enqueue(answer);
            lock (_writer) return (active, _log.GetStringBuilder().Length);
        });
        await OnCad(() => { document.SendStringToExecute(text + " ", true, false, false); return 0; });
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(30));
        var printed = await OnCad(() =>
        {
            document.CommandEnded -= End;
            document.CommandCancelled -= End;
            document.CommandFailed -= End;
            Editor.TypedInput.Clear();
            lock (_writer) return _log.GetStringBuilder().ToString(start, _log.GetStringBuilder().Length - start);
        });
        // A finished command leaves the plug-in busy until its next capture, as the desktop sees it.
        Status = await ReadyStatus(null);
        return printed;
    }

    /// <summary>Sets the user's pickfirst selection, as a click in the drawing would.</summary>
    public Task Select(params string[] handles) => OnCad(() =>
    {
        var database = CadApplication.DocumentManager.MdiActiveDocument.Database;
        CadApplication.DocumentManager.MdiActiveDocument.Editor.SetImpliedSelection(
            handles.Select(handle => database.GetObjectId(false, new Handle(Convert.ToInt64(handle, 16)), 0)).ToArray());
        return 0;
    });

    /// <summary>The active drawing's model-space entities.</summary>
    public Task<Drawn[]> Entities() => OnCad(() =>
    {
        var database = CadApplication.DocumentManager.MdiActiveDocument.Database;
        using var transaction = database.TransactionManager.StartTransaction();
        var model = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(database), OpenMode.ForRead);
        var entities = model.Cast<ObjectId>().Where(id => !id.IsErased)
            .Select(id => (Entity)transaction.GetObject(id, OpenMode.ForRead))
            .Select(entity => new Drawn(entity.Handle.ToString(), entity.GetType().Name, entity.Layer, entity switch
            {
                DBText text => text.TextString,
                MText text => text.Contents,
                BlockReference block => block.Name,
                Dimension dimension => dimension.DimensionText,
                _ => "",
            }, Box(entity))).ToArray();
        transaction.Commit();
        return entities;
    });

    private static Extents3d? Box(Entity entity)
    {
        try { return entity.GeometricExtents; }
        catch (Autodesk.AutoCAD.Runtime.Exception) { return null; }
    }

    /// <summary>The names of the active drawing's layers.</summary>
    public Task<string[]> Layers() => OnCad(() =>
    {
        var database = CadApplication.DocumentManager.MdiActiveDocument.Database;
        using var transaction = database.TransactionManager.StartTransaction();
        var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        var names = table.Cast<ObjectId>().Select(id => ((LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead)).Name).ToArray();
        transaction.Commit();
        return names;
    });
}
