// Stand-in for AutoCAD's open-drawing list (Autodesk.AutoCAD.ApplicationServices.DocumentCollection): written from LanraLor's callers only.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public sealed partial class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public sealed partial class DocumentCollection : IEnumerable
    {
        private readonly List<Document> documents = new List<Document>();

        internal DocumentCollection()
        {
        }

        public event DocumentCollectionEventHandler? DocumentCreated;

        public event DocumentCollectionEventHandler? DocumentActivated;

        /// <summary>
        /// This stub never raises DocumentToBeDestroyed, as it closes no drawing; AutoCAD raises it
        /// before a drawing closes.
        /// </summary>
        public event DocumentCollectionEventHandler? DocumentToBeDestroyed;

        /// <summary>The active drawing, or null when none is open.</summary>
        public Document? MdiActiveDocument { get; private set; }

        /// <summary>Opens a drawing file (null: an empty drawing) and makes it the active document.</summary>
        public Document Open(string? fileName)
        {
            var document = new Document(Database.OpenDrawing(fileName));
            if (fileName != null)
                document.Name = System.IO.Path.GetFullPath(fileName);
            Application.SetSystemVariable("DWGTITLED", fileName == null ? (short)0 : (short)1);
            documents.Add(document);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(document));
            MdiActiveDocument = document;
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(document));
            return document;
        }

        public IEnumerator GetEnumerator()
        {
            return documents.ToArray().GetEnumerator();
        }
    }
}
