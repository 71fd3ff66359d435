/*
 * Keeps the processing overlay in step with AutoCAD by subscribing to document-collection events,
 * to each open document's command events and to the quit event. Each of those events is forwarded
 * to the overlay manager as a cancel, command-finished or shutdown call. Start attaches every
 * document that is already open and then listens for new ones; Dispose reverses both and ends by
 * cancelling the active overlay. Each forwarded call goes through Try, so an exception is recorded
 * to telemetry instead of reaching AutoCAD. The attached-document set keeps each document to one
 * subscription.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using ApplicationModel = Autodesk.AutoCAD.ApplicationServices.Application;

namespace LanraLor.Host.Plugin.ProcessingOverlays
{
    /// <summary>
    /// Mirrors AutoCAD command and document state to the single-owner overlay.
    /// Every handler contains failures locally because these AutoCAD events are
    /// not safe to leak into the surrounding command or application lifetime.
    /// </summary>
    internal sealed class ProcessingOverlayLifecycleController : IDisposable
    {
        internal ProcessingOverlayLifecycleController(
            ProcessingOverlayManager manager,
            ProcessingOverlayTelemetry telemetry)
        {
            this.manager = manager ?? throw new ArgumentNullException(nameof(manager));
            this.telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
            // The document collection is captured once here, so Start and Dispose subscribe and
            // unsubscribe on the same instance.
            documents = ApplicationModel.DocumentManager;
        }

        internal void Start()
        {
            // A second Start returns at once, so documents and collection events are not
            // subscribed twice.
            if (started)
            {
                return;
            }

            // Preserve per-command ownership for documents open before install;
            // do not cancel an unrelated active command during attach.
            started = true;
            try
            {
                foreach (Document document in documents)
                {
                    Attach(document);
                }

                documents.DocumentCreated += OnDocumentCreated;
                documents.DocumentActivated += OnDocumentActivated;
                documents.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
                ApplicationModel.QuitWillStart += OnQuitWillStart;
            }
            catch
            {
                // Dispose runs with started already true, which undoes whatever subscriptions
                // succeeded before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            // Without Start there are no subscriptions to remove, but any active overlay is still
            // cancelled.
            if (!started)
            {
                manager.Cancel("lifecycle-dispose");
                return;
            }

            Try("detach-document-created", () => documents.DocumentCreated -= OnDocumentCreated);
            Try("detach-document-activated", () => documents.DocumentActivated -= OnDocumentActivated);
            Try("detach-document-destroy", () => documents.DocumentToBeDestroyed -= OnDocumentToBeDestroyed);
            Try("detach-quit", () => ApplicationModel.QuitWillStart -= OnQuitWillStart);

            // The set is copied first because Detach removes from it, and changing a HashSet while
            // enumerating it throws.
            foreach (Document document in new List<Document>(attachedDocuments))
            {
                Try("detach-document", () => Detach(document));
            }

            started = false;
            manager.Cancel("lifecycle-dispose");
        }

        private void Attach(Document document)
        {
            // Add returns false for a document already in the set, so each document gets at most
            // one subscription to each command event.
            if (!attachedDocuments.Add(document))
            {
                return;
            }

            document.CommandWillStart += OnCommandWillStart;
            // Ended, cancelled and failed commands share one handler, so all three end the overlay
            // the same way.
            document.CommandEnded += OnCommandFinished;
            document.CommandCancelled += OnCommandFinished;
            document.CommandFailed += OnCommandFinished;
        }

        private void Detach(Document document)
        {
            // Remove returns false for a document that was never attached, so detaching the same
            // document twice is a no-op.
            if (!attachedDocuments.Remove(document))
            {
                return;
            }

            document.CommandWillStart -= OnCommandWillStart;
            document.CommandEnded -= OnCommandFinished;
            document.CommandCancelled -= OnCommandFinished;
            document.CommandFailed -= OnCommandFinished;
        }

        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs eventArgs)
        {
            Try("document-created", () => Attach(eventArgs.Document));
        }

        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs eventArgs)
        {
            // Switching to another document closes an overlay owned by a different document;
            // re-activating the owning document leaves it open.
            Try("document-activated", () => manager.CancelUnlessOwnedBy(eventArgs.Document));
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs eventArgs)
        {
            Try("document-destroy", () =>
            {
                // The overlay is cancelled before unsubscribing, while the document being
                // destroyed can still be matched as its owner.
                manager.CancelIfOwnedBy(eventArgs.Document, "document-destroy");
                Detach(eventArgs.Document);
            });
        }

        private void OnCommandWillStart(object sender, CommandEventArgs eventArgs)
        {
            // Only Document senders are forwarded; any other sender is ignored.
            if (sender is Document document)
            {
                // A new command starting in the owning document ends an overlay that has no
                // terminal result yet, with its own reason so telemetry can tell it apart from a
                // normal finish.
                Try("command-will-start", () => manager.CommandFinished(document, "another-command-started"));
            }
        }

        private void OnCommandFinished(object sender, CommandEventArgs eventArgs)
        {
            if (sender is Document document)
            {
                Try("command-finished", () => manager.CommandFinished(document, "command-finished"));
            }
        }

        private void OnQuitWillStart(object sender, EventArgs eventArgs)
        {
            Try("host-shutdown", () => manager.Shutdown("host-shutdown"));
        }

        private void Try(string stage, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                // Failures are only recorded, never rethrown, which lets Dispose carry on to the
                // next detach step after one fails.
                telemetry.RecordFailure(stage, exception);
            }
        }

        /// <summary>
        /// Documents whose command events are currently subscribed; Attach and Detach keep this set
        /// matched to those subscriptions.
        /// </summary>
        private readonly HashSet<Document> attachedDocuments = new HashSet<Document>();
        private readonly DocumentCollection documents;
        private readonly ProcessingOverlayManager manager;
        private readonly ProcessingOverlayTelemetry telemetry;
        private bool started;
    }
}
