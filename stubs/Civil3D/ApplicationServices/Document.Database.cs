// Stand-in: the document lock (Document.LockDocument) that code changing the drawing outside a command takes: written from LanraLor's callers only.
// The host program runs one command at a time, so the lock guards nothing.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed partial class Document
    {
        public DocumentLock LockDocument() => new DocumentLock();
    }

    public sealed partial class DocumentLock : IDisposable
    {
        internal DocumentLock()
        {
        }

        public void Dispose()
        {
        }
    }
}
