/*
 * Stand-in for the AutoCAD managed API, namespaces Autodesk.AutoCAD.ApplicationServices(.Core): a
 * plain version written for this project because the CAD host cannot be had here; it is not
 * Autodesk code. The two Application classes: the document manager, Idle, double-click, system
 * variables, preferences and modal dialogs. RaiseIdle is the stand-in's own entry for the host
 * program: it binds the calling thread as the CAD thread (continuations come back to it, as on
 * the host's UI thread), runs queued commands and raises Idle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly HostContext Context = new();
        private static readonly Dictionary<string, object> Variables = new(StringComparer.OrdinalIgnoreCase)
        {
            ["PICKFIRST"] = (short)1,
            ["BACKGROUNDPLOT"] = (short)2,
        };

        public static DocumentCollection DocumentManager { get; } = new();

        public static event EventHandler Idle;

        /// <summary>DIMLAYER and HPLAYER belong to the active drawing; the others to the application.</summary>
        public static object GetSystemVariable(string name)
        {
            var document = DocumentManager.MdiActiveDocument;
            if (Document.DrawingVariables.Contains(name))
                return document is null ? "." : document.Variables.TryGetValue(name, out var own) ? own : ".";
            lock (Variables)
                return Variables.TryGetValue(name, out var value)
                    ? value
                    : throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "未知系统变量 " + name);
        }

        public static void SetSystemVariable(string name, object value)
        {
            if (Document.DrawingVariables.Contains(name))
            {
                var document = DocumentManager.MdiActiveDocument ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidContext);
                document.Variables[name] = Convert.ToString(value);
                return;
            }
            lock (Variables)
            {
                if (!Variables.TryGetValue(name, out var old))
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "未知系统变量 " + name);
                Variables[name] = Convert.ChangeType(value, old.GetType());
            }
        }

        /// <summary>There is no screen; nothing to repaint.</summary>
        public static void UpdateScreen() { }

        /// <summary>
        /// Stand-in entry for the host program's loop: makes the calling thread the CAD thread, runs
        /// work posted back to it, then commands queued by SendStringToExecute, then raises Idle.
        /// </summary>
        public static void RaiseIdle()
        {
            if (SynchronizationContext.Current != Context)
                SynchronizationContext.SetSynchronizationContext(Context);
            Context.Run();
            DocumentManager.RunQueuedCommands();
            Context.Run();
            Idle?.Invoke(null, EventArgs.Empty);
            Context.Run();
        }

        /// <summary>Runs posted continuations on the thread that pumps RaiseIdle.</summary>
        private sealed class HostContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _work = new();

            public override void Post(SendOrPostCallback d, object state) => _work.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Current == this) { d(state); return; }
                using var done = new ManualResetEventSlim();
                Post(_ => { try { d(state); } finally { done.Set(); } }, null);
                done.Wait();
            }

            internal void Run()
            {
                while (_work.TryDequeue(out var item)) item.Callback(item.State);
            }
        }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        /// <summary>Read through dynamic by the plug-in: Preferences.Files.TemplateDwgPath.</summary>
        public static object Preferences { get; } = new PreferencesObject();

        public static event EventHandler<BeginDoubleClickEventArgs> BeginDoubleClick;

        /// <summary>Stand-in entry for the host program: a user's double-click at the point.</summary>
        public static void RaiseBeginDoubleClick(Point3d location) =>
            BeginDoubleClick?.Invoke(null, new BeginDoubleClickEventArgs(location));

        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form formToShow) =>
            formToShow.ShowDialog();
    }

    public sealed class PreferencesObject
    {
        public PreferencesFiles Files { get; } = new();
    }

    public sealed class PreferencesFiles
    {
        /// <summary>The drawing-template folder; ACAD_TEMPLATE_PATH sets it, else a Template folder beside the stand-in.</summary>
        public string TemplateDwgPath { get; set; } =
            Environment.GetEnvironmentVariable("ACAD_TEMPLATE_PATH") ?? Path.Combine(AppContext.BaseDirectory, "Template");
    }

    public sealed class BeginDoubleClickEventArgs : EventArgs
    {
        public BeginDoubleClickEventArgs(Point3d location) => Location = location;
        public Point3d Location { get; }
    }
}
