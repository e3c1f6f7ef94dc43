/*
 * Stand-in for the AutoCAD managed API, namespace Autodesk.AutoCAD.ApplicationServices: a plain
 * version written for this project because the CAD host cannot be had here; it is not Autodesk code.
 * A Document joins a Database with its Editor, runs commands (Command* events, CommandInProgress,
 * the lock-mode veto) and queues command strings sent to it; the DocumentCollection runs them at
 * the next Idle pass, dispatching the [CommandMethod] method of that name found by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public enum DocumentLockMode
    {
        Read = 4,
    }

    public sealed class DocumentLock : IDisposable
    {
        private Document _document;

        internal DocumentLock(Document document)
        {
            _document = document;
            _document.LockCount++;
        }

        public void Dispose()
        {
            if (_document is null) return;
            _document.LockCount--;
            _document = null;
        }
    }

    public sealed class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) => GlobalCommandName = globalCommandName;
        public string GlobalCommandName { get; }
    }

    public sealed class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) => Document = document;
        public Document Document { get; }
    }

    /// <summary>Raised before a command locks its document; Veto keeps the command from running.</summary>
    public sealed class DocumentLockModeChangedEventArgs : EventArgs
    {
        public DocumentLockModeChangedEventArgs(Document document, string globalCommandName)
        {
            Document = document;
            GlobalCommandName = globalCommandName;
        }

        public Document Document { get; }
        public string GlobalCommandName { get; }
        internal bool Vetoed { get; private set; }

        public void Veto() => Vetoed = true;
    }

    public sealed class Document
    {
        /// <summary>System variables that belong to the drawing rather than to the application.</summary>
        internal static readonly HashSet<string> DrawingVariables = new(StringComparer.OrdinalIgnoreCase) { "DIMLAYER", "HPLAYER" };

        internal readonly Dictionary<string, string> Variables = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<Type, object> CommandObjects = new();
        internal int LockCount;
        private readonly string _name;
        private readonly bool _named;

        internal Document(Database database, string name, bool named)
        {
            Database = database;
            _name = name;
            _named = named;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        /// <summary>A drawing saved under a file name (Database.SaveAs) is named by it from then on, as after CAD's SAVEAS.</summary>
        public string Name => Database.SavedAs ? Database.Filename : _name;
        public bool IsNamedDrawing => _named || Database.SavedAs;

        /// <summary>Global name of the running command, empty when none runs.</summary>
        public string CommandInProgress { get; private set; } = "";

        public event EventHandler<CommandEventArgs> CommandWillStart;
        public event EventHandler<CommandEventArgs> CommandEnded;
        public event EventHandler<CommandEventArgs> CommandCancelled;
        public event EventHandler<CommandEventArgs> CommandFailed;

        public DocumentLock LockDocument() => new(this);

        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) =>
            new(this);

        /// <summary>
        /// Queues the text; the next Idle pass runs it. The first word names the command (prefixes
        /// _ . - ' are dropped); the rest answers its prompts, a space or line end ending each answer.
        /// </summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            if (echoCommand) Editor.WriteMessage("\n命令: " + command.TrimEnd() + "\n");
            Core.Application.DocumentManager.Queue(this, command, activate);
        }

        internal void Execute(string text)
        {
            var words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var name = words[0].TrimStart('_', '.', '-', '\'').ToUpperInvariant();
            var method = CommandRegistry.Find(name, out var flags);
            if (method is null)
            {
                // A command of the real host (ATTEDIT, say) would lock the document first; a veto stops it silently.
                var veto = new DocumentLockModeChangedEventArgs(this, name);
                Core.Application.DocumentManager.RaiseLockModeChanged(veto);
                if (!veto.Vetoed) Editor.WriteMessage($"\n未知命令“{name}”（替身中没有此命令）。\n");
                return;
            }
            _ = RunCommandAsync(name, flags, () =>
            {
                object target = null;
                if (!method.IsStatic && !CommandObjects.TryGetValue(method.DeclaringType, out target))
                    CommandObjects[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
                try { return method.Invoke(target, null) as Task ?? Task.CompletedTask; }
                catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
                {
                    ExceptionDispatchInfo.Throw(ex.InnerException);
                    throw;
                }
            }, words.Skip(1), rethrow: false);
        }

        /// <summary>
        /// Runs a command body: lock-mode veto, CommandWillStart, the body, then CommandFailed,
        /// CommandCancelled (a prompt was cancelled) or CommandEnded. Session commands stay in the
        /// application context.
        /// </summary>
        internal async Task RunCommandAsync(string name, CommandFlags flags, Func<Task> body, IEnumerable<string> answers, bool rethrow)
        {
            var manager = Core.Application.DocumentManager;
            var veto = new DocumentLockModeChangedEventArgs(this, name);
            manager.RaiseLockModeChanged(veto);
            if (veto.Vetoed) return;
            var session = (flags & CommandFlags.Session) != 0;
            if (!session) manager.CommandDepth++;
            var previous = CommandInProgress;
            CommandInProgress = name;
            var prompts = Editor.BeginCommand(answers);
            System.Exception failure = null;
            try
            {
                CommandWillStart?.Invoke(this, new CommandEventArgs(name));
                await body();
            }
            catch (System.Exception ex) { failure = ex; }
            try
            {
                var args = new CommandEventArgs(name);
                if (failure is not null) CommandFailed?.Invoke(this, args);
                else if (Editor.EndCommand(prompts)) CommandCancelled?.Invoke(this, args);
                else CommandEnded?.Invoke(this, args);
            }
            finally
            {
                if (failure is not null) Editor.EndCommand(prompts);
                CommandInProgress = previous;
                if (!session) manager.CommandDepth--;
            }
            if (failure is null) return;
            if (rethrow) ExceptionDispatchInfo.Throw(failure);
            Editor.WriteMessage($"\n命令 {name} 出错：{failure.Message}\n");
        }
    }

    /// <summary>[CommandMethod] methods of the loaded assemblies by upper-case global name.</summary>
    internal static class CommandRegistry
    {
        private static readonly Dictionary<string, (System.Reflection.MethodInfo Method, CommandFlags Flags)> Commands = new();
        private static int _scanned;

        internal static System.Reflection.MethodInfo Find(string name, out CommandFlags flags)
        {
            lock (Commands)
            {
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();
                if (assemblies.Length != _scanned)
                {
                    _scanned = assemblies.Length;
                    Commands.Clear();
                    foreach (var assembly in assemblies.Where(a => !a.IsDynamic && !a.GetName().Name.StartsWith("System", StringComparison.Ordinal) && !a.GetName().Name.StartsWith("Microsoft", StringComparison.Ordinal)))
                        foreach (var type in Types(assembly))
                            foreach (var method in type.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                                foreach (var attribute in method.GetCustomAttributes(typeof(CommandMethodAttribute), false).Cast<CommandMethodAttribute>())
                                    Commands[attribute.GlobalName.ToUpperInvariant()] = (method, attribute.Flags);
                }
                var found = Commands.TryGetValue(name, out var entry);
                flags = entry.Flags;
                return found ? entry.Method : null;
            }
        }

        /// <summary>Types that cannot load here (such as Windows Forms ones) are skipped.</summary>
        private static IEnumerable<Type> Types(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException ex) { return ex.Types.Where(t => t is not null); }
        }
    }
}
