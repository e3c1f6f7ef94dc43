/*
 * Stand-in for the AutoCAD managed API, namespace Autodesk.AutoCAD.Runtime: a plain version written
 * for this project because the CAD host cannot be had here; it is not Autodesk code. Holds the
 * wrapper base class, run-time class info, the host's exception and error codes, and the command
 * and extension-application attributes, with only the members the plug-in and the stand-in use.
 */
using System;
using System.Threading;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Base of every wrapped host object; UnmanagedObject is a unique number standing in for the native pointer.</summary>
    public abstract class DisposableWrapper : IDisposable
    {
        private static long _next;
        protected DisposableWrapper() => UnmanagedObject = new IntPtr(Interlocked.Increment(ref _next));

        public IntPtr UnmanagedObject { get; }
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            DeleteUnmanagedObject();
            GC.SuppressFinalize(this);
        }

        protected virtual void DeleteUnmanagedObject() { }
    }

    /// <summary>Run-time class of a host object; DatabaseServices types are named "AcDb" + type name.</summary>
    public sealed class RXClass
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<Type, RXClass> Classes = new();
        private readonly Type _type;
        private RXClass(Type type) => _type = type;

        internal static RXClass Of(Type type) => Classes.GetOrAdd(type, t => new RXClass(t));

        public string Name => (_type.Namespace == "Autodesk.AutoCAD.DatabaseServices" ? "AcDb" : "") + _type.Name;

        public bool IsDerivedFrom(RXClass other) => other is not null && other._type.IsAssignableFrom(_type);

        public override string ToString() => Name;
    }

    public class RXObject : DisposableWrapper
    {
        public static RXClass GetClass(Type type) => RXClass.Of(type ?? throw new ArgumentNullException(nameof(type)));
    }

    public enum ErrorStatus
    {
        NotApplicable,
        KeyNotFound,
        DuplicateRecordName,
        WasErased,
        NotOpenForWrite,
        NullObjectId,
        InvalidInput,
        FileNotFound,
        FilerError,
        InvalidIndex,
        NotInDatabase,
        AlreadyInDb,
        WrongDatabase,
        InvalidContext,
    }

    /// <summary>The host's exception, carrying an ErrorStatus.</summary>
    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) => ErrorStatus = status;
        public Exception(ErrorStatus status, string message) : base(message) => ErrorStatus = status;

        public ErrorStatus ErrorStatus { get; }
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        NoHistory = 0x100,
        Session = 0x200000,
    }

    /// <summary>Marks a static or instance method as the host command named GlobalName.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
            Flags = flags;
        }

        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>Loaded by the host: Initialize when the assembly loads, Terminate when it shuts down.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }
}
