/*
 * Connects AutoCAD document and command events to the overlay, so catalogued commands can request
 * a supplemental graphic and the overlay is cancelled when that command ends, another command
 * starts, documents switch or close, or AutoCAD quits. Start subscribes to every open document and
 * to the collection and quit events, and Dispose undoes those subscriptions before cancelling the
 * overlay. attachedDocuments is the shared record of which documents carry command handlers, so
 * Attach and Detach stay paired. Each handler body runs through TryDecorativeAction, so an
 * exception is logged by stage instead of reaching the AutoCAD event that raised it.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using AutoCadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using LanraLor.Host.Core.SupplementalGraphics;

namespace LanraLor.Host.Plugin.SupplementalGraphics
{
    internal sealed class SupplementalGraphicsController : IDisposable
    {
        private readonly SupplementalGraphicsCatalog catalog;
        private readonly SupplementalGraphicsPreferenceService preferences;
        private readonly SupplementalGraphicOverlayManager overlay;
        private readonly SupplementalGraphicsTelemetry telemetry;
        private readonly DocumentCollection documents;
        /// <summary>
        /// Documents whose command events are currently subscribed; Dispose walks this set to
        /// unsubscribe them.
        /// </summary>
        private readonly HashSet<Document> attachedDocuments = new HashSet<Document>();
        /// <summary>
        /// Guards Start against running twice and tells Dispose whether there are subscriptions to
        /// remove.
        /// </summary>
        private bool started;

        internal SupplementalGraphicsController(
            SupplementalGraphicsCatalog catalog,
            SupplementalGraphicsPreferenceService preferences,
            SupplementalGraphicOverlayManager overlay,
            SupplementalGraphicsTelemetry telemetry)
        {
            if (catalog == null) throw new ArgumentNullException("catalog");
            if (preferences == null) throw new ArgumentNullException("preferences");
            if (overlay == null) throw new ArgumentNullException("overlay");
            if (telemetry == null) throw new ArgumentNullException("telemetry");

            this.catalog = catalog;
            this.preferences = preferences;
            this.overlay = overlay;
            this.telemetry = telemetry;
            documents = AutoCadApp.DocumentManager;
        }

        internal void Start()
        {
            // started is set before the try so that a failure partway through still lets Dispose
            // remove whatever was subscribed.
            if (started) return;
            started = true;
            try
            {
                foreach (Document document in documents) Attach(document);
                documents.DocumentCreated += OnDocumentCreated;
                documents.DocumentActivated += OnDocumentActivated;
                documents.DocumentToBeDestroyed += OnDocumentToBeDestroyed;
                AutoCadApp.QuitWillStart += OnQuitWillStart;
            }
            catch
            {
                // Removing a handler that was never added is a no-op, so Dispose can undo a
                // partial start safely before the exception is rethrown.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (started)
            {
                TryDecorativeAction("detach-document-created", () => documents.DocumentCreated -= OnDocumentCreated);
                TryDecorativeAction("detach-document-activated", () => documents.DocumentActivated -= OnDocumentActivated);
                TryDecorativeAction("detach-document-destroy", () => documents.DocumentToBeDestroyed -= OnDocumentToBeDestroyed);
                TryDecorativeAction("detach-quit", () => AutoCadApp.QuitWillStart -= OnQuitWillStart);
                // The set is copied first because Detach removes from it, and changing a HashSet
                // while enumerating it throws.
                foreach (Document document in new List<Document>(attachedDocuments))
                {
                    TryDecorativeAction("detach-document", () => Detach(document));
                }
                started = false;
            }
            // Runs even when Start was never called, so disposing always cancels any overlay.
            TryDecorativeAction("controller-dispose", () => overlay.Cancel("controller-dispose"));
        }

        private void Attach(Document document)
        {
            // A document already in the set is skipped, so its handlers are never subscribed
            // twice.
            if (!attachedDocuments.Add(document)) return;
            document.CommandWillStart += OnCommandWillStart;
            document.CommandEnded += OnCommandFinished;
            document.CommandCancelled += OnCommandFinished;
            document.CommandFailed += OnCommandFinished;
        }

        private void Detach(Document document)
        {
            // Only documents that Attach recorded are unsubscribed; a second call for the same
            // document does nothing.
            if (!attachedDocuments.Remove(document)) return;
            document.CommandWillStart -= OnCommandWillStart;
            document.CommandEnded -= OnCommandFinished;
            document.CommandCancelled -= OnCommandFinished;
            document.CommandFailed -= OnCommandFinished;
        }

        private void OnDocumentCreated(object sender, DocumentCollectionEventArgs eventArgs)
        {
            TryDecorativeAction("document-created", () => Attach(eventArgs.Document));
        }

        private void OnDocumentActivated(object sender, DocumentCollectionEventArgs eventArgs)
        {
            TryDecorativeAction("document-activated", () => overlay.CancelUnlessOwnedBy(eventArgs.Document));
        }

        private void OnDocumentToBeDestroyed(object sender, DocumentCollectionEventArgs eventArgs)
        {
            TryDecorativeAction("document-destroy", () =>
            {
                // Cancels before detaching, while the document's overlay can still be matched to
                // it; detaching also drops the document from the set.
                overlay.CancelIfOwnedBy(eventArgs.Document, "document-destroy");
                Detach(eventArgs.Document);
            });
        }

        private void OnCommandWillStart(object sender, CommandEventArgs eventArgs)
        {
            // Command events are raised by the document, so sender identifies which document's
            // overlay to check.
            Document document = sender as Document;
            if (document == null) return;
            TryDecorativeAction("command-will-start", () =>
            {
                SupplementalGraphicsCommandDecision decision = SupplementalGraphicsCommandDecision.Evaluate(
                    catalog,
                    eventArgs.GlobalCommandName,
                    preferences.Enabled);
                // Every outcome except a show request cancels an overlay this document owns, each
                // with its own reason string.
                if (decision.Action == SupplementalGraphicsCommandAction.Ignore)
                {
                    overlay.CancelIfOwnedBy(document, "another-command-started");
                    return;
                }
                if (decision.Action == SupplementalGraphicsCommandAction.Disabled)
                {
                    overlay.CancelIfOwnedBy(document, "animations-disabled");
                    return;
                }
                if (decision.Action == SupplementalGraphicsCommandAction.Unsupported)
                {
                    overlay.CancelIfOwnedBy(document, "unsupported-graphic");
                    // Unsupported registrations are also logged by graphic id.
                    telemetry.RecordUnsupported(decision.Registration.GraphicId);
                    return;
                }
                overlay.RequestShow(document, decision.Profile);
            });
        }

        private void OnCommandFinished(object sender, CommandEventArgs eventArgs)
        {
            Document document = sender as Document;
            // Only commands found in the catalog cancel the overlay; unrelated commands ending
            // leave it alone. One handler serves ended, cancelled and failed commands.
            if (document == null || !catalog.TryGet(eventArgs.GlobalCommandName, out _)) return;
            TryDecorativeAction("command-finished", () => overlay.CancelIfOwnedBy(document, "command-finished"));
        }

        private void OnQuitWillStart(object sender, EventArgs eventArgs)
        {
            TryDecorativeAction("quit", () => overlay.Cancel("autocad-quit"));
        }

        private void TryDecorativeAction(string stage, Action action)
        {
            // Routes each handler body through the fail-open wrapper, tagging any failure with the
            // stage name for the warning log.
            SupplementalGraphicsFailOpen.Execute(
                action,
                exception => telemetry.RecordFailure(stage, exception));
        }
    }
}
