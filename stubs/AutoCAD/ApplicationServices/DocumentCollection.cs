/*
 * Stand-in for the AutoCAD managed API, namespace Autodesk.AutoCAD.ApplicationServices: a plain
 * version written for this project because the CAD host cannot be had here; it is not Autodesk code.
 * The open documents, the active one (its database becomes the working database), document events,
 * the command context, and the queue of command strings run at the next Idle pass.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _documents = new();
        private readonly ConcurrentQueue<(Document Document, string Text, bool Activate)> _queued = new();
        private Document _active;
        private int _untitled;
        internal int CommandDepth;

        internal DocumentCollection() { }

        public int Count => _documents.Count;

        /// <summary>True while no command (nor command-context callback) runs.</summary>
        public bool IsApplicationContext => CommandDepth == 0;

        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (value == _active) return;
                if (value is not null && !_documents.Contains(value)) throw new Runtime.Exception(ErrorStatus.InvalidInput);
                _active = value;
                if (value is null) return;
                HostApplicationServices.WorkingDatabase = value.Database;
                DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
            }
        }

        public event EventHandler<DocumentCollectionEventArgs> DocumentCreated;
        public event EventHandler<DocumentCollectionEventArgs> DocumentToBeDestroyed;
        public event EventHandler<DocumentCollectionEventArgs> DocumentActivated;
        public event EventHandler<DocumentLockModeChangedEventArgs> DocumentLockModeChanged;

        public IEnumerator GetEnumerator() => _documents.ToArray().GetEnumerator();

        /// <summary>Opens a drawing file written by Database.SaveAs and makes it active.</summary>
        public Document Open(string fileName, bool forReadOnly)
        {
            var database = new Database(false, false);
            database.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, true, null);
            database.CloseInput(true);
            return AddDocument(database, Path.GetFullPath(fileName), true);
        }

        /// <summary>Runs the callback as the EXECUTEFUNCTION command of the active document.</summary>
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data)
        {
            if (!IsApplicationContext || _active is null) throw new Runtime.Exception(ErrorStatus.InvalidContext);
            return _active.RunCommandAsync("EXECUTEFUNCTION", CommandFlags.Modal, () => callback(data), Array.Empty<string>(), rethrow: true);
        }

        internal Document AddNew(string templateFileName)
        {
            Database database;
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName))
            {
                database = new Database(false, false);
                database.ReadDwgFile(templateFileName, FileOpenMode.OpenForReadAndAllShare, true, null);
                database.CloseInput(true);
            }
            else database = new Database(true, false);
            return AddDocument(database, $"Drawing{++_untitled}.dwg", false);
        }

        private Document AddDocument(Database database, string name, bool named)
        {
            var document = new Document(database, name, named);
            _documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            MdiActiveDocument = document;
            return document;
        }

        internal void Close(Document document)
        {
            if (!_documents.Contains(document)) return;
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(document));
            _documents.Remove(document);
            if (_active == document)
            {
                _active = null;
                MdiActiveDocument = _documents.Count > 0 ? _documents[^1] : null;
            }
            document.Database.Dispose();
        }

        internal void Queue(Document document, string text, bool activate) => _queued.Enqueue((document, text, activate));

        /// <summary>Runs the queued command strings of open documents, in order.</summary>
        internal void RunQueuedCommands()
        {
            while (IsApplicationContext && _queued.TryDequeue(out var item))
            {
                if (!_documents.Contains(item.Document)) continue;
                if (item.Activate) MdiActiveDocument = item.Document;
                item.Document.Execute(item.Text);
            }
        }

        internal void RaiseLockModeChanged(DocumentLockModeChangedEventArgs args) => DocumentLockModeChanged?.Invoke(this, args);
    }

    public static class DocumentCollectionExtension
    {
        /// <summary>A new drawing from the template file (a default drawing when it is absent), made active.</summary>
        public static Document Add(this DocumentCollection documents, string templateFileName) => documents.AddNew(templateFileName);
    }

    public static class DocumentExtension
    {
        /// <summary>Closes the drawing without saving: DocumentToBeDestroyed, then the database is disposed.</summary>
        public static void CloseAndDiscard(this Document document) => Core.Application.DocumentManager.Close(document);
    }
}
