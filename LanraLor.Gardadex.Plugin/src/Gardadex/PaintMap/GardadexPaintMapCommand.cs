/*
 * Runs an interactive Civil 3D command that paints materials onto bounded plan regions of one TIN
 * surface and then writes the painted triangles into the drawing as 3D faces. RunCore follows a
 * fixed sequence: choose a surface and boundary linework, read the TIN graph and the linework
 * geometry, and build a planar paint map of bounded cells. It then sets up materials and hands
 * control to PaintCells, where each picked point is located in a cell, mapped to TIN triangles and
 * assigned to the active material in a session mirrored by a transient coloured preview. The
 * surface stays hidden while painting, and the preview is cleared and the surface restored before
 * any exception or cancellation is reported. On Finish the session is reconciled against the
 * preview and the triangle totals, faces are written, the palette is saved and an export is
 * offered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.ExceptionServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LanraLor.Host.Abstractions;
using LanraLor.Gardadex.Core.Classification;
using LanraLor.Gardadex.Core.Materials;
using LanraLor.Gardadex.Core.PaintMap;
using LanraLor.Gardadex.Core.Topology;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;
using LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap.Civil3D;
using LanraLor.Gardadex.Plugin.Features.Gardadex.Topology.Civil3D;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.PaintMap
{
    /// <summary>
    /// Holds no state of its own: every object the workflow needs is created in RunCore and passed
    /// down explicitly, so each command run starts fresh and nothing survives between runs.
    /// </summary>
    internal static class GardadexPaintMapCommand
    {
        /// <summary>
        /// Development entry point. It runs the whole workflow with verbose command-line
        /// diagnostics and the TestFailure keyword, passes no host context, and discards the
        /// ToolResult. With a null context the overlay receives a null progress reporter, preflight
        /// rejections are not logged, and no correlation reference appears in the preflight text.
        /// </summary>
        public static void Run()
        {
            RunCore(developmentDiagnostics: true, executionContext: null);
        }

        /// <summary>
        /// Production entry point. The host context is required because its progress reporter
        /// drives the processing overlay, its correlation id is printed in the selection preflight,
        /// and its logger records each rejected supported boundary. Diagnostics are off, so only
        /// summaries are printed and the TestFailure keyword is not offered.
        /// </summary>
        public static ToolResult RunProduction(IToolExecutionContext executionContext)
        {
            if (executionContext is null)
            {
                throw new ArgumentNullException(nameof(executionContext));
            }

            return RunCore(developmentDiagnostics: false, executionContext);
        }

        /// <summary>
        /// Returns Cancelled whenever the user backs out of a prompt or dialog and Succeeded after
        /// the faces are written. It returns Rejected when there is no active drawing or when a
        /// Gardadex topology or material validation exception is thrown at any stage, including
        /// during cleanup. Any other exception type is not handled here and reaches the caller.
        /// </summary>
        private static ToolResult RunCore(
            bool developmentDiagnostics,
            IToolExecutionContext executionContext)
        {
            // Every read and write targets the active MDI document. Without one there is no
            // database or editor, so the command stops before any prompt is shown.
            Document document =
                Application.DocumentManager.MdiActiveDocument;

            if (document is null)
            {
                return ToolResult.Rejected("No active drawing is available.");
            }

            Editor editor = document.Editor;
            // Becomes true only after the surface has actually been hidden. The validation catch
            // uses it to decide whether there is any cleanup status worth reporting.
            bool restoreNeeded = false;
            // Both cleanup flags start as true so that a rejection raised before painting, when
            // nothing was hidden or previewed, never reports a cleanup failure. They can only
            // become false inside the finally block that tears down the preview and the surface
            // scope.
            bool previewCleared = true;
            bool surfaceRestored = true;

            // The overlay is disposed on every exit from this block, whether by a return or an
            // exception. In the development run it receives a null progress reporter.
            using (GardadexProcessingOverlay processingOverlay =
                new GardadexProcessingOverlay(executionContext?.Progress))
            {
                try
                {
                    // Returns null when the user cancels. When the drawing has no TIN surfaces it
                    // throws a validation exception instead, which the outer catch turns into a
                    // Rejected result.
                    GardadexSurfaceChoice surface =
                        SelectSurface(document);

                    if (surface is null)
                    {
                        return ToolResult.Cancelled(
                            "Gardadex was cancelled before surface selection.");
                    }

                    // Null means the user left the selection prompt. Selections containing 3D
                    // faces are rejected and re-prompted inside SelectPaintMapObjects, so they
                    // never reach this point.
                    ObjectId[] paintMapObjectIds =
                        SelectPaintMapObjects(document);

                    if (paintMapObjectIds is null)
                    {
                        return ToolResult.Cancelled(
                            "Gardadex was cancelled before linework selection.");
                    }

                    // The preparation steps advance 0, 1, 2, 3 and finally PreparationStepCount.
                    // Step 2 and step 3 are shown again after a confirmation prompt has hidden the
                    // overlay.
                    processingOverlay.ShowPreparing(
                        0,
                        "Reading the selected surface and boundary network");

                    // The TIN graph is read before the linework because its tolerance seeds the
                    // paint-map policy, and the geometry reader needs that policy's node tolerance
                    // to merge linework endpoints.
                    GardadexTinGraphReadResult graphRead =
                        GardadexTinTopologyReader.ReadGraph(
                            document.Database,
                            surface.ObjectId);

                    processingOverlay.ShowPreparing(
                        1,
                        "Surface triangles and topology read");

                    // The policy's tolerances are derived from the tolerance reported by the TIN
                    // graph read. The gap and curve tolerances that WritePaintMap prints come from
                    // this same policy through the diagnostics.
                    GardadexPaintMapPolicy policy =
                        GardadexPaintMapPolicy.Default(graphRead.Tolerance);

                    GardadexPaintMapGeometryReadResult paintMapGeometry =
                        GardadexPaintMapGeometryReader.Read(
                            document.Database,
                            paintMapObjectIds,
                            policy.NodeTolerance);

                    processingOverlay.ShowPreparing(
                        2,
                        paintMapGeometry.UsableSourceObjectCount +
                        " complete boundaries ingested");

                    // Curve extraction diagnostics are printed before the preflight, so they still
                    // appear when the user cancels at the rejected-boundary prompt.
                    if (developmentDiagnostics)
                    {
                        WriteCurveExtractionDiagnostics(
                            editor,
                            paintMapGeometry);
                    }

                    // Objects of a supported type that the reader nevertheless rejected trigger a
                    // preflight. The report is printed, each rejection is logged when a context
                    // exists, and the user must explicitly answer Continue. The default is Cancel,
                    // so Enter or Esc ends the command with nothing created. The overlay is hidden
                    // while the user is prompted.
                    if (paintMapGeometry.RejectedSupportedSourceObjectCount > 0)
                    {
                        processingOverlay.HidePreparing();
                        WriteSelectionPreflight(
                            editor,
                            paintMapGeometry,
                            executionContext?.CorrelationId);
                        LogRejectedSupportedObjects(
                            executionContext,
                            paintMapGeometry);

                        if (!ConfirmRejectedSupportedObjects(editor))
                        {
                            return ToolResult.Cancelled(
                                "Gardadex was cancelled after rejected supported " +
                                "boundaries were reported. No paint map or " +
                                "output was created.");
                        }

                        // After the user accepts, the same step 2 is shown again, now labelled as
                        // confirmed, so progress does not appear to move backwards.
                        editor.WriteMessage(
                            "\nGardadex will continue without the rejected " +
                            "supported boundaries. The resulting region " +
                            "topology may differ from the complete intended " +
                            "boundary network.");

                        processingOverlay.ShowPreparing(
                            2,
                            paintMapGeometry.UsableSourceObjectCount +
                            " confirmed complete boundaries");
                    }

                    // Build receives only the primitives from the geometry read together with the
                    // policy. Its diagnostics supply the bounded cell count used in progress text
                    // and summaries.
                    GardadexPaintMap paintMap =
                        GardadexPaintMapBuilder.Build(
                            paintMapGeometry.Primitives,
                            policy);

                    processingOverlay.ShowPreparing(
                        3,
                        paintMap.Diagnostics.BoundedCellCount +
                        " bounded paint regions calculated");

                    // Visibility is recorded before Hide is called. This lets the messages
                    // distinguish a surface that was hidden by this command from one that was
                    // already invisible, and lets diagnostics report the original state.
                    bool surfaceOriginalVisibility =
                        GardadexSurfaceVisibilityScope.IsVisible(
                            document.Database,
                            surface.ObjectId);

                    // Development runs dump the full paint-map diagnostics. Production runs print
                    // a short summary that still lists unsupported objects, so the user sees them
                    // before the confirmation below.
                    if (developmentDiagnostics)
                    {
                        WritePaintMap(
                            editor,
                            paintMapGeometry,
                            paintMap.Diagnostics,
                            surfaceOriginalVisibility);
                    }
                    else
                    {
                        WriteProductionPaintMapSummary(
                            editor,
                            paintMapGeometry,
                            paintMap.Diagnostics);
                    }

                    // Unsupported objects were omitted from the paint map, so the user must
                    // confirm before continuing. Only an explicit Continue proceeds; Enter, Esc or
                    // Cancel ends the command before any material setup.
                    if (paintMapGeometry.UnsupportedSourceObjectCount > 0)
                    {
                        processingOverlay.HidePreparing();

                        if (!ConfirmPaintMap(editor))
                        {
                            return ToolResult.Cancelled(
                                "Gardadex was cancelled after unsupported " +
                                "linework was reported.");
                        }

                        processingOverlay.ShowPreparing(
                            3,
                            paintMap.Diagnostics.BoundedCellCount +
                            " bounded paint regions confirmed");
                    }

                    // Setting the step to PreparationStepCount shows preparation as complete just
                    // before the overlay is hidden for the material dialogs.
                    processingOverlay.ShowPreparing(
                        GardadexProcessingOverlay.PreparationStepCount,
                        paintMap.Diagnostics.BoundedCellCount +
                        " paintable regions ready");

                    processingOverlay.HidePreparing();

                    // Returns null when the dialog is not closed with OK or yields no
                    // configuration. The caller treats both cases as cancellation.
                    GardadexMaterialConfiguration materialConfiguration =
                        ShowMaterialSetup(document);

                    if (materialConfiguration is null)
                    {
                        return ToolResult.Cancelled(
                            "Gardadex was cancelled during material setup.");
                    }

                    // ResolveMaterials turns the dialog configuration into definitions.
                    // LayerPlan.Read pairs each definition with its preview colour and whether its
                    // layer already exists, and those runtime materials drive the list, the
                    // preview colours and the writer.
                    IReadOnlyList<GardadexMaterialDefinition> materialDefinitions =
                        materialConfiguration.ResolveMaterials();

                    IReadOnlyList<GardadexRuntimeMaterial> materials =
                        GardadexMaterialLayerPlan.Read(
                            document.Database,
                            materialDefinitions);

                    WriteMaterialList(editor, materials);

                    // The first selection is made with no preselected identity. Cancelling here
                    // ends the command before the surface is hidden.
                    GardadexRuntimeMaterial selectedMaterial =
                        SelectMaterial(materials);

                    if (selectedMaterial is null)
                    {
                        return ToolResult.Cancelled(
                            "Gardadex was cancelled before painting began.");
                    }

                    // Kept in a separate local because PaintCells replaces it by reference
                    // whenever the user switches material with the Material keyword.
                    GardadexRuntimeMaterial activeMaterial =
                        selectedMaterial;

                    editor.WriteMessage(
                        "\nACTIVE MATERIAL = " +
                        activeMaterial.Definition.DisplayName);

                    // The locator is built once over the whole graph and the graph's tolerance,
                    // and every pick in PaintCells reuses it.
                    GardadexTriangleLocator locator =
                        new GardadexTriangleLocator(
                            graphRead.Graph,
                            graphRead.Tolerance);

                    // The session owns triangle-to-material assignment, region numbering and undo
                    // history. Its counts are the reference against which the preview and the
                    // final triangle totals are checked.
                    GardadexMaterialPaintSession session =
                        new GardadexMaterialPaintSession(
                            graphRead.Graph,
                            materialDefinitions);

                    // Maps a plan cell id to its triangle selection, so repainting or reassigning
                    // the same cell skips reclassification. This works because neither the graph
                    // nor the paint map changes during the painting loop.
                    Dictionary<int, GardadexPlanTriangleSelection> triangleCache =
                        new Dictionary<int, GardadexPlanTriangleSelection>();

                    // These locals are declared outside the try so that the finally block and the
                    // code after it can read the paint outcome, the preview count and any captured
                    // exceptions.
                    bool paintCompleted = false;
                    int previewFaceCount = 0;
                    Exception paintException = null;
                    Exception cleanupException = null;
                    GardadexSurfaceVisibilityScope surfaceScope = null;
                    GardadexMultiMaterialTransientPreview preview = null;

                    try
                    {
                        // If Hide throws, surfaceScope stays null and restoreNeeded stays false.
                        // The finally block then has no surface to restore, and the exception is
                        // captured like any painting error.
                        surfaceScope =
                            GardadexSurfaceVisibilityScope.Hide(
                                document,
                                surface.ObjectId);

                        restoreNeeded = true;
                        // The preview is created only after the surface is hidden, so the coloured
                        // transient faces are not drawn over the TIN display.
                        preview =
                            new GardadexMultiMaterialTransientPreview();

                        editor.WriteMessage(
                            surfaceOriginalVisibility
                            ? "\nTIN display temporarily suppressed."
                            : "\nTIN display was already suppressed and remains invisible.");

                        // Returns true only after the user confirms Finish. It returns false on a
                        // confirmed cancel or an unexpected prompt status. Any exception is
                        // captured by the catch below instead of skipping cleanup.
                        paintCompleted = PaintCells(
                            editor,
                            graphRead.Graph,
                            locator,
                            paintMap,
                            triangleCache,
                            session,
                            materials,
                            ref activeMaterial,
                            preview,
                            developmentDiagnostics,
                            processingOverlay);

                        // The face count is read before Clear empties the preview, so
                        // ValidateSession can later compare the painted preview with the session.
                        previewFaceCount =
                            preview.PreviewFaceCount;

                        // Reconciliation is checked only for a completed session, because a
                        // cancelled one produces no output and needs no proof.
                        if (paintCompleted &&
                            previewFaceCount != session.ClassifiedTriangleCount)
                        {
                            throw new GardadexTopologyValidationException(
                                "The transient material preview did not " +
                                "reconcile with classified triangles.");
                        }
                    }
                    catch (Exception exception)
                    {
                        // Capturing rather than propagating lets the finally block clean up first.
                        // ExceptionDispatchInfo later rethrows the exception with its original
                        // stack trace.
                        paintException = exception;
                    }
                    finally
                    {
                        // Cleanup removes the preview first and then restores the surface. Each
                        // step has its own try, so a failure in one never skips the other, and
                        // only the first cleanup exception is kept.
                        if (preview is not null)
                        {
                            try
                            {
                                // Clear's return value and the preview's ClearSucceeded flag must
                                // both be true for the preview to count as cleared. Either one
                                // being false sets a validation exception.
                                previewCleared = preview.Clear() &&
                                                 preview.ClearSucceeded;

                                preview.Dispose();
                                // The screen is refreshed after disposal so that removed transient
                                // graphics disappear from the view immediately.
                                editor.UpdateScreen();

                                if (!previewCleared)
                                {
                                    cleanupException ??=
                                        new GardadexTopologyValidationException(
                                            "Gardadex could not verify removal " +
                                            "of every transient material " +
                                            "preview face.");
                                }
                            }
                            catch (Exception exception)
                            {
                                previewCleared = false;
                                cleanupException ??= exception;
                            }
                        }

                        if (surfaceScope is not null)
                        {
                            // Set to false before the attempt, so an exception thrown by Restore
                            // leaves the flag at FAIL in any later diagnostic.
                            surfaceRestored = false;

                            try
                            {
                                surfaceScope.Restore();
                                surfaceRestored =
                                    surfaceScope.IsRestored;

                                surfaceScope.Dispose();
                            }
                            catch (Exception exception)
                            {
                                cleanupException ??= exception;
                            }
                        }
                    }

                    // A cleanup exception is rethrown ahead of any painting exception, and when
                    // both exist the painting exception is not reported. If the cleanup exception
                    // is a validation exception, the outer catch turns it into Rejected.
                    if (cleanupException is not null)
                    {
                        ExceptionDispatchInfo
                            .Capture(cleanupException)
                            .Throw();
                    }

                    // The painting exception is rethrown only after cleanup has finished, so the
                    // surface is restored and the preview removed before the exception propagates.
                    // Exceptions other than Gardadex validation exceptions escape RunCore entirely.
                    if (paintException is not null)
                    {
                        ExceptionDispatchInfo
                            .Capture(paintException)
                            .Throw();
                    }

                    // Cancellation happens only after cleanup has completed. No faces or layers
                    // have been written at this point, which matches the message returned.
                    if (!paintCompleted)
                    {
                        if (developmentDiagnostics)
                        {
                            WriteCancellationDiagnostic(
                                editor,
                                previewCleared,
                                surfaceRestored);
                        }

                        return ToolResult.Cancelled(
                            "Gardadex was cancelled. No output was created.");
                    }

                    // Finishing with no painted triangles is treated as a rejection through the
                    // outer catch, not as an empty success.
                    if (session.ClassifiedTriangleCount == 0)
                    {
                        throw new GardadexTopologyValidationException(
                            "No plan cells were classified; no output was created.");
                    }

                    // The final reconciliation runs before anything is written to the drawing, so
                    // any mismatch in ownership or triangle totals rejects the run without output.
                    ValidateSession(
                        graphRead.Graph,
                        session,
                        previewFaceCount);

                    // The writer turns the session's output triangles into 3D faces on the
                    // material layers. It returns the created face ids, per-layer planned and
                    // committed counts, and an overall reconciliation flag.
                    GardadexMaterialWriteResult write =
                        GardadexMaterialFaceWriter.Write(
                            document,
                            graphRead.Graph,
                            session,
                            materials);

                    // The palette is saved only after a successful write. A failed save prints its
                    // warning but does not change the result.
                    if (!GardadexLayerPalettePreferenceStore
                            .TrySaveLastSuccessful(
                                materialConfiguration,
                                out string preferenceWarning))
                    {
                        editor.WriteMessage(
                            "\n" + preferenceWarning);
                    }

                    // This runs after the write. If its global reconciliation fails it throws a
                    // validation exception, so the command returns Rejected even though the faces
                    // have already been written.
                    if (developmentDiagnostics)
                    {
                        WriteFinalDiagnostic(
                            editor,
                            surface,
                            graphRead,
                            paintMap,
                            materialDefinitions,
                            session,
                            write,
                            surfaceOriginalVisibility,
                            previewCleared,
                            surfaceRestored);
                    }

                    // The export offer receives exactly the face ids created by this run.
                    GardadexConfirmedTriangleExport.Offer(
                        document,
                        write.CreatedFaceIds);

                    // Example: a 1,000-triangle TIN with 700 output, 50 VOID and 250 unclassified
                    // triangles reports 700 3DFaces from 1,000 source triangles, VOID 50 and
                    // unclassified 250.
                    return ToolResult.Succeeded(
                        $"Gardadex created {write.TotalCommittedFaceCount} 3DFaces " +
                        $"from {graphRead.Graph.Triangles.Count} source TIN " +
                        $"triangles; VOID {session.VoidTriangleCount}, " +
                        $"unclassified {session.UnclassifiedTriangleCount}. " +
                        "Reconciliation passed.");
                }
                catch (Exception exception) when (
                    exception is GardadexTopologyValidationException ||
                    exception is GardadexMaterialValidationException)
                {
                    // Only the two Gardadex validation exception types reach this handler. That
                    // includes rejections raised before painting and ones rethrown after cleanup,
                    // so the outcome is always Rejected with the exception message.
                    if (developmentDiagnostics)
                    {
                        editor.WriteMessage(
                            "\nGardadex diagnostic run rejected: " +
                            exception.Message);
                    }

                    // Cleanup status is printed only when the surface was hidden. Because both
                    // flags start as true, a rejection after a clean teardown still shows PASS.
                    if (restoreNeeded)
                    {
                        if (developmentDiagnostics)
                        {
                            editor.WriteMessage(
                                "\nPREVIEW CLEARED = " +
                                (previewCleared ? "PASS" : "FAIL"));

                            editor.WriteMessage(
                                "\nSURFACE DISPLAY RESTORED = " +
                                (surfaceRestored ? "PASS" : "FAIL"));

                            editor.WriteMessage("\nOUTPUT 3DFACES = 0");
                            editor.WriteMessage("\nNEW GARDADEX MATERIAL LAYERS = 0");
                        }
                    }

                    return ToolResult.Rejected(
                        "Gardadex could not complete the material model: " +
                        exception.Message);
                }
            }
        }

        /// <summary>
        /// Runs the paint loop until the user either confirms Finish, which returns true, or
        /// confirms a cancel or hits an unexpected prompt status, which returns false. The active
        /// material is passed by reference so that a Material switch lasts across iterations.
        /// Validation exceptions from one pick are reported and skipped, while a preview mismatch
        /// or any other exception leaves the loop to RunCore's cleanup.
        /// </summary>
        private static bool PaintCells(
            Editor editor,
            GardadexTinGraph graph,
            GardadexTriangleLocator locator,
            GardadexPaintMap paintMap,
            Dictionary<int, GardadexPlanTriangleSelection> triangleCache,
            GardadexMaterialPaintSession session,
            IReadOnlyList<GardadexRuntimeMaterial> materials,
            ref GardadexRuntimeMaterial activeMaterial,
            GardadexMultiMaterialTransientPreview preview,
            bool developmentDiagnostics,
            GardadexProcessingOverlay processingOverlay)
        {
            // Each pass shows one point prompt. Keywords are handled and loop back, and a picked
            // point goes through cell location, triangle selection, session painting and preview
            // validation.
            while (true)
            {
                PromptPointOptions promptOptions =
                    new PromptPointOptions(
                        developmentDiagnostics
                        ? "\n" + activeMaterial.Definition.DisplayName +
                          " > Pick region or [Material/UndoLast/Finish/TestFailure]: "
                        : "\n" + activeMaterial.Definition.DisplayName +
                          " > Pick region or [Material/UndoLast/Finish]: ");

                // The keywords are registered on every pass because a new options object is built
                // each time. TestFailure is offered only in development runs.
                promptOptions.Keywords.Add("Material");
                promptOptions.Keywords.Add("UndoLast");
                promptOptions.Keywords.Add("Finish");

                if (developmentDiagnostics)
                {
                    promptOptions.Keywords.Add("TestFailure");
                }

                PromptPointResult result =
                    editor.GetPoint(promptOptions);

                // Esc at the paint prompt asks first. Only a confirmed discard ends painting, and
                // declining keeps every painted region.
                if (result.Status == PromptStatus.Cancel)
                {
                    if (ConfirmCancelPainting(editor))
                    {
                        return false;
                    }

                    editor.WriteMessage(
                        "\nGardadex session retained; returning to paint mode.");

                    continue;
                }

                // Any keyword not matched below, such as TestFailure in a production run, falls
                // through to the final continue and the prompt is shown again.
                if (result.Status == PromptStatus.Keyword)
                {
                    if (string.Equals(
                            result.StringResult,
                            "Material",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // The current identity lets the dialog preselect the active material.
                        // Cancelling the dialog keeps the current material unchanged.
                        GardadexRuntimeMaterial chosen =
                            SelectMaterial(
                                materials,
                                activeMaterial.Definition.Identity);

                        if (chosen is null)
                        {
                            continue;
                        }

                        activeMaterial = chosen;

                        editor.WriteMessage(
                            "\nACTIVE MATERIAL = " +
                            activeMaterial.Definition.DisplayName);

                        continue;
                    }

                    if (string.Equals(
                            result.StringResult,
                            "UndoLast",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // UndoLast reports its own validation failures. ValidatePreview then
                        // checks that the preview still mirrors the session, and a mismatch throws
                        // out of the loop.
                        UndoLast(
                            editor,
                            graph,
                            session,
                            materials,
                            preview);

                        ValidatePreview(session, preview);
                        continue;
                    }

                    if (string.Equals(
                            result.StringResult,
                            "Finish",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // The summary is printed before the confirmation so the user can review
                        // the counts. Answering No, or pressing Enter, returns to painting with
                        // the session intact.
                        WriteMaterialSummary(
                            editor,
                            materials,
                            session);

                        if (ConfirmCreateModel(editor))
                        {
                            return true;
                        }

                        editor.WriteMessage(
                            "\nGardadex session retained; returning to paint mode.");

                        continue;
                    }

                    if (developmentDiagnostics &&
                        string.Equals(
                            result.StringResult,
                            "TestFailure",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // This is not a Gardadex validation exception, so it escapes both the
                        // per-pick catch and RunCore's filtered catch. It exercises the cleanup
                        // path and then reaches the caller.
                        throw new InvalidOperationException(
                            "Spike-only TestFailure invoked during the planar " +
                            "multi-material paint session.");
                    }

                    continue;
                }

                // Any other status ends painting as if cancelled, and the caller still performs
                // full cleanup.
                if (result.Status != PromptStatus.OK)
                {
                    return false;
                }

                // Painting progress has four positions out of 3: locating the cell, triangles
                // identified, preview refresh, and coloured.
                processingOverlay.ShowPainting(
                    0,
                    3,
                    "Locating the selected paint region");

                GardadexPlanCell cell;
                GardadexPlanTriangleSelection selection;
                GardadexMaterialPaintResult paintResult;

                // A validation exception anywhere in this block rejects only the current pick. The
                // message is printed and the loop continues with the same session, preview and
                // cache.
                try
                {
                    // GetPoint returns coordinates in the current UCS. Transforming them by the
                    // UCS matrix gives world coordinates, which are then reduced to plan XY to
                    // match the paint map and graph.
                    Point3d paintPoint =
                        result.Value.TransformBy(
                            editor.CurrentUserCoordinateSystem);

                    GardadexPoint2 point =
                        new GardadexPoint2(paintPoint.X, paintPoint.Y);

                    locator.Locate(point);

                    GardadexPlanCellLocation cellLocation =
                        paintMap.Locate(point);

                    // A point outside every bounded cell, or a lookup with no cell, is rejected
                    // first. A point on projected linework is rejected separately, because it
                    // touches more than one cell.
                    if (cellLocation.Location ==
                        GardadexPlanPointLocation.Outside ||
                        cellLocation.Cell is null)
                    {
                        throw new GardadexTopologyValidationException(
                            "The selected point is not inside a bounded Gardadex " +
                            "plan cell.");
                    }

                    if (cellLocation.Location ==
                        GardadexPlanPointLocation.Boundary)
                    {
                        throw new GardadexTopologyValidationException(
                            "Pick safely inside a Gardadex plan cell, away from " +
                            "projected design linework.");
                    }

                    cell = cellLocation.Cell;

                    // The first pick in a cell classifies its triangles and caches them by cell
                    // id. Later picks in that cell reuse the same selection.
                    if (!triangleCache.TryGetValue(
                            cell.Id,
                            out selection))
                    {
                        selection =
                            GardadexPlanTriangleClassifier.Select(
                                graph,
                                paintMap,
                                cell.Id);

                        triangleCache.Add(cell.Id, selection);
                    }

                    // A narrow cell can contain no triangle centroids at all. Painting it would
                    // assign nothing, so the pick is rejected instead.
                    if (selection.TriangleIds.Count == 0)
                    {
                        throw new GardadexTopologyValidationException(
                            "The selected plan cell contains no source " +
                            "TIN triangle centroids.");
                    }

                    processingOverlay.ShowPainting(
                        1,
                        3,
                        selection.TriangleIds.Count +
                        " surface triangles identified");

                    // The colour is copied into a local before the lambda captures it, so the
                    // preview uses the colour of the material active at this pick.
                    GardadexRuntimeColor previewColor =
                        activeMaterial.PreviewColor;

                    // The first attempt passes confirmReassignment as false. The branches below
                    // handle the Duplicate and ReassignmentRequired kinds; any other kind goes
                    // straight to preview validation and reporting. The preparePreview callback
                    // lets the session push the resolved region into the transient preview.
                    paintResult =
                        session.PaintResolvedCellWithPreview(
                            cell.Id,
                            selection.TriangleIds,
                            activeMaterial.Definition,
                            confirmReassignment: false,
                            preparePreview: region =>
                                preview.SetRegion(
                                    editor,
                                    graph,
                                    region,
                                    previewColor));
                }
                catch (GardadexTopologyValidationException exception)
                {
                    processingOverlay.HidePainting();

                    editor.WriteMessage(
                        "\nGardadex selection rejected: " +
                        exception.Message);

                    continue;
                }

                // The cell already holds the active material, so nothing is changed and the prompt
                // returns.
                if (paintResult.Kind ==
                    GardadexMaterialPaintKind
                        .Duplicate)
                {
                    processingOverlay.HidePainting();

                    editor.WriteMessage(
                        "\nRegion already painted as " +
                        paintResult.Material.DisplayName + ".");

                    editor.WriteMessage(
                        "\nNo changes made.");

                    continue;
                }

                // Another material owns the cell. The user must answer Yes explicitly, and Enter,
                // No or Esc leave the classification as it is.
                if (paintResult.Kind ==
                    GardadexMaterialPaintKind
                        .ReassignmentRequired)
                {
                    processingOverlay.HidePainting();

                    editor.WriteMessage(
                        "\nRegion is currently classified as " +
                        paintResult.PreviousMaterial.DisplayName + ".");

                    if (!ConfirmReassignment(
                            editor,
                            activeMaterial.Definition.DisplayName))
                    {
                        editor.WriteMessage(
                            "\nRegion classification unchanged.");

                        continue;
                    }

                    processingOverlay.ShowPainting(
                        1,
                        3,
                        selection.TriangleIds.Count +
                        " surface triangles ready for reassignment");

                    try
                    {
                        GardadexRuntimeColor previewColor =
                            activeMaterial.PreviewColor;

                        // The second call is made only after explicit confirmation, and it passes
                        // confirmReassignment as true so that the previous owner is overwritten.
                        paintResult =
                            session.PaintResolvedCellWithPreview(
                                cell.Id,
                                selection.TriangleIds,
                                activeMaterial.Definition,
                                confirmReassignment: true,
                                preparePreview: region =>
                                    preview.SetRegion(
                                        editor,
                                        graph,
                                        region,
                                        previewColor));
                    }
                    catch (GardadexTopologyValidationException exception)
                    {
                        processingOverlay.HidePainting();

                        editor.WriteMessage(
                            "\nGardadex preview rejected: " +
                            exception.Message);

                        continue;
                    }
                }

                // After every successful paint or reassignment, the preview's face and region
                // counts must match the session. A mismatch throws out of the loop into RunCore's
                // cleanup and results in Rejected.
                processingOverlay.ShowPainting(
                    2,
                    3,
                    "Refreshing the " +
                    activeMaterial.Definition.DisplayName + " preview");

                ValidatePreview(session, preview);

                // Development runs print preview object, batch and timing figures after each pick.
                // The times use G17 formatting.
                if (developmentDiagnostics)
                {
                    editor.WriteMessage(
                        "\nPREVIEW TRANSIENT OBJECTS = " +
                        preview.PreviewTransientObjectCount);

                    editor.WriteMessage(
                        "\nPREVIEW MESH BATCHES = " +
                        preview.PreviewMeshBatchCount);

                    editor.WriteMessage(
                        "\nPREVIEW CONSTRUCTION = " +
                        Format(preview.LastConstructionMilliseconds) +
                        " ms");

                    editor.WriteMessage(
                        "\nPREVIEW SCREEN REFRESH = " +
                        Format(preview.LastScreenRefreshMilliseconds) +
                        " ms");
                }

                processingOverlay.ShowPainting(
                    3,
                    3,
                    paintResult.Region.TriangleIds.Count +
                    " surface triangles coloured");

                processingOverlay.HidePainting();

                // A reassignment reports both the previous and the new material. A first paint
                // reports the region number, with the plan cell, area and triangle count added in
                // development runs.
                if (paintResult.Kind == GardadexMaterialPaintKind.Reassigned)
                {
                    editor.WriteMessage(
                        $"\nRegion {paintResult.Region.RegionNumber} " +
                        $"reassigned from {paintResult.PreviousMaterial.DisplayName} " +
                        $"to {paintResult.Material.DisplayName}.");
                }
                else
                {
                    editor.WriteMessage(
                        $"\nRegion {paintResult.Region.RegionNumber}");

                    if (developmentDiagnostics)
                    {
                        editor.WriteMessage($"\nPLAN CELL ID = {cell.Id}");
                        editor.WriteMessage("\nPLAN AREA = " + Format(cell.Area));
                        editor.WriteMessage(
                            $"\nTIN TRIANGLES = {paintResult.Region.TriangleIds.Count}");
                    }

                    editor.WriteMessage(
                        "\nPainted as " +
                        paintResult.Material.DisplayName + ".");
                }

                // Shown only in development runs, and only when the painted region reaches the
                // visible edge of the surface.
                if (developmentDiagnostics &&
                    paintResult.Region.TerminatesAtVisiblePerimeter)
                {
                    editor.WriteMessage(
                        $"\nRegion reaches {paintResult.Region.VisiblePerimeterEdgeIds.Count} " +
                        "visible surface-perimeter edges.");
                }

                if (developmentDiagnostics)
                {
                    editor.WriteMessage(
                        "\nPreview displayed in " +
                        activeMaterial.PreviewColor.Description + ".");
                }
            }
        }

        /// <summary>
        /// Prints guidance and throws a validation exception when the drawing has no TIN surfaces
        /// at all. Otherwise it offers List or Pick, where Enter means List. It returns null on Esc
        /// or any other status.
        /// </summary>
        private static GardadexSurfaceChoice SelectSurface(
            Document document)
        {
            document.Editor.WriteMessage(
                "\nUse the existing Civil 3D FG or RG TIN surface, one surface per Gardadex operation.\n" +
                "Do not export surface faces first; Gardadex creates the final triangle faces.");

            IReadOnlyList<GardadexSurfaceChoice> surfaces =
                GardadexSurfaceCatalog.Read(document.Database);

            if (surfaces.Count == 0)
            {
                throw new GardadexTopologyValidationException(
                    "The drawing contains no Civil 3D TIN surfaces.");
            }

            PromptKeywordOptions options =
                new PromptKeywordOptions(
                    "\nSelect FG/RG surface [List/Pick] <List>: ")
                {
                    AllowNone = true
                };

            options.Keywords.Add("List");
            options.Keywords.Add("Pick");

            PromptResult result =
                document.Editor.GetKeywords(options);

            if (result.Status == PromptStatus.Cancel)
            {
                return null;
            }

            // Enter gives the None status, which is handled the same as typing List, so the
            // surface dialog is the default.
            if (result.Status == PromptStatus.None ||
                (result.Status == PromptStatus.OK &&
                 string.Equals(
                     result.StringResult,
                     "List",
                     StringComparison.OrdinalIgnoreCase)))
            {
                return SelectSurfaceFromDialog(surfaces);
            }

            if (result.Status == PromptStatus.OK &&
                string.Equals(
                    result.StringResult,
                    "Pick",
                    StringComparison.OrdinalIgnoreCase))
            {
                return PickSurface(document);
            }

            // Any other outcome, such as an unexpected status or keyword, is treated as
            // cancellation.
            return null;
        }

        /// <summary>
        /// Returns the dialog's selected surface only when the dialog closes with OK, and null
        /// otherwise.
        /// </summary>
        private static GardadexSurfaceChoice SelectSurfaceFromDialog(
            IReadOnlyList<GardadexSurfaceChoice> surfaces)
        {
            using (GardadexSurfaceSelectionDialog dialog =
                new GardadexSurfaceSelectionDialog(surfaces))
            {
                return Application.ShowModalDialog(dialog) ==
                       System.Windows.Forms.DialogResult.OK
                    ? dialog.SelectedSurface
                    : null;
            }
        }

        /// <summary>
        /// Because exactMatch is true, only objects of exactly the TinSurface class can be picked,
        /// and anything else shows the reject message. A non-OK result returns null; otherwise the
        /// catalog builds the choice from the picked id.
        /// </summary>
        private static GardadexSurfaceChoice PickSurface(
            Document document)
        {
            PromptEntityOptions options =
                new PromptEntityOptions(
                    "\nPick one FG/RG Civil 3D TIN surface: ");

            options.SetRejectMessage(
                "\nSelect an existing Civil 3D FG or RG TIN surface, not 3D faces. " +
                "Do not export faces first; Gardadex creates the final triangle faces.");

            options.AddAllowedClass(
                typeof(Autodesk.Civil.DatabaseServices.TinSurface),
                exactMatch: true);

            PromptEntityResult result =
                document.Editor.GetEntity(options);

            return result.Status != PromptStatus.OK
                ? null
                : GardadexSurfaceCatalog.ReadChoice(
                    document.Database,
                    result.ObjectId);
        }

        /// <summary>
        /// Repeats the selection until it contains no 3D faces, or returns null when the user
        /// leaves the prompt. Duplicates are not allowed and objects outside the current space are
        /// rejected.
        /// </summary>
        private static ObjectId[] SelectPaintMapObjects(
            Document document)
        {
            Editor editor = document.Editor;
            editor.WriteMessage(
                "\nSelect feature lines/breaklines and polylines forming closed material-region boundaries.\n" +
                "Supported lines may join to close a region; use polyline/feature-line segments for curves. " +
                "Do not select exported 3D faces.");

            PromptSelectionOptions options =
                new PromptSelectionOptions
                {
                    MessageForAdding =
                        "\nSelect grading/material-region boundary linework: ",
                    AllowDuplicates = false,
                    RejectObjectsFromNonCurrentSpace = true
                };

            while (true)
            {
                PromptSelectionResult result =
                    editor.GetSelection(options);

                if (result.Status != PromptStatus.OK)
                {
                    return null;
                }

                ObjectId[] selectedObjects =
                    result.Value.GetObjectIds();

                // One 3D face anywhere in the set rejects the whole selection. Nothing in the
                // drawing is changed, and the user selects again.
                if (!GardadexRegionSelection.ContainsFaces(
                        document.Database,
                        selectedObjects))
                {
                    return selectedObjects;
                }

                editor.WriteMessage(
                    "\nSelection rejected: 3D faces are not Gardadex region boundaries. " +
                    "Select feature lines/breaklines or polylines forming closed regions. " +
                    "Gardadex creates the final triangle faces itself. " +
                    "No drawing change was made; select again or Esc.");
            }
        }

        /// <summary>
        /// Only an explicit Continue returns true. Enter, Cancel and Esc all decline, matching the
        /// &lt;Cancel&gt; default shown in the prompt.
        /// </summary>
        private static bool ConfirmPaintMap(Editor editor)
        {
            PromptKeywordOptions options =
                new PromptKeywordOptions(
                    "\nUnsupported selected objects were omitted. " +
                    "Continue with the Gardadex paint map? [Continue/Cancel] <Cancel>: ")
                {
                    AllowNone = true
                };

            options.Keywords.Add("Continue");
            options.Keywords.Add("Cancel");

            PromptResult result =
                editor.GetKeywords(options);

            return result.Status == PromptStatus.OK &&
                   string.Equals(
                       result.StringResult,
                       "Continue",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Enter returns None and keeps the session, matching the &lt;No&gt; default. Any other
        /// outcome is decided below.
        /// </summary>
        private static bool ConfirmCancelPainting(Editor editor)
        {
            PromptKeywordOptions options =
                new PromptKeywordOptions(
                    "\nCancel Gardadex and discard the active paint session? " +
                    "[Yes/No] <No>: ")
                {
                    AllowNone = true
                };

            options.Keywords.Add("Yes");
            options.Keywords.Add("No");

            PromptResult result =
                editor.GetKeywords(options);

            if (result.Status == PromptStatus.None)
            {
                return false;
            }

            // Reaching this line with a non-OK status means the prompt itself was cancelled.
            // This is treated as confirming the discard.
            return result.Status != PromptStatus.OK ||
                   string.Equals(
                       result.StringResult,
                       "Yes",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only an explicit Continue accepts working without the rejected boundaries. Any other
        /// answer or status ends the command with nothing created.
        /// </summary>
        private static bool ConfirmRejectedSupportedObjects(
            Editor editor)
        {
            PromptKeywordOptions options =
                new PromptKeywordOptions(
                    "\nContinue without rejected supported objects? " +
                    "[Continue/Cancel] <Cancel>: ")
                {
                    AllowNone = true
                };

            options.Keywords.Add("Continue");
            options.Keywords.Add("Cancel");

            PromptResult result =
                editor.GetKeywords(options);

            return result.Status == PromptStatus.OK &&
                   string.Equals(
                       result.StringResult,
                       "Continue",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prints the preflight counts and the detail lines, which are capped by
        /// CommandLineDetailLimit. The reconciliation compares the number of collected diagnostics,
        /// not the number of printed lines, with the rejected count. For example, 3 diagnostics for
        /// 3 rejections prints "3 / 3 PASS", and 2 for 3 prints UNAVAILABLE.
        /// </summary>
        private static void WriteSelectionPreflight(
            Editor editor,
            GardadexPaintMapGeometryReadResult geometry,
            string correlationReference)
        {
            editor.WriteMessage("\nGARDADEX SELECTION PREFLIGHT");
            editor.WriteMessage($"\nSelected objects = {geometry.SourceObjectCount}");
            editor.WriteMessage(
                $"\nUsable Gardadex boundaries = {geometry.UsableSourceObjectCount}");
            editor.WriteMessage(
                $"\nUnsupported selected objects omitted = {geometry.UnsupportedSourceObjectCount}");
            editor.WriteMessage(
                $"\nSupported boundaries rejected = {geometry.RejectedSupportedSourceObjectCount}");
            editor.WriteMessage("\nRejected supported objects:");

            foreach (string line in
                     GardadexSupportedObjectRejectionDiagnostics.FormatCommandLine(
                         geometry.RejectedSupportedObjectDiagnostics,
                         correlationReference,
                         detailLimit: GardadexSupportedObjectRejectionDiagnostics.CommandLineDetailLimit))
            {
                editor.WriteMessage("\n" + line);
            }

            int emittedRejectionDetails =
                geometry.RejectedSupportedObjectDiagnostics.Count;

            editor.WriteMessage(
                $"\nRejected supported object detail reconciliation = " +
                $"{emittedRejectionDetails} / {geometry.RejectedSupportedSourceObjectCount} " +
                (emittedRejectionDetails ==
                 geometry.RejectedSupportedSourceObjectCount
                    ? "PASS"
                    : "UNAVAILABLE"));

            editor.WriteMessage(
                "\nContinuing without rejected supported objects may change " +
                "region closure, cell topology, material boundaries, and connectivity.");
        }

        /// <summary>
        /// Logs each rejected diagnostic at Warning level in the order chosen by Order, one entry
        /// per diagnostic. It does nothing in the development run, which has no context.
        /// </summary>
        private static void LogRejectedSupportedObjects(
            IToolExecutionContext executionContext,
            GardadexPaintMapGeometryReadResult geometry)
        {
            if (executionContext is null)
            {
                return;
            }

            foreach (GardadexSupportedObjectRejectionDiagnostic diagnostic in
                     GardadexSupportedObjectRejectionDiagnostics.Order(
                         geometry.RejectedSupportedObjectDiagnostics))
            {
                LogRejectedSupportedObject(
                    executionContext.Logger,
                    GardadexSupportedObjectRejectionDiagnostics
                        .FormatMachineReadable(diagnostic),
                    null);
            }
        }

        /// <summary>
        /// LoggerMessage.Define parses the template once and returns a delegate that takes the
        /// logger, the diagnostic text and an exception. The callers pass null for the exception.
        /// Event id 2001 groups these entries in the logs.
        /// </summary>
        private static readonly Action<
            Microsoft.Extensions.Logging.ILogger,
            string,
            Exception> LogRejectedSupportedObject =
                Microsoft.Extensions.Logging.LoggerMessage.Define<string>(
                    Microsoft.Extensions.Logging.LogLevel.Warning,
                    new Microsoft.Extensions.Logging.EventId(
                        2001,
                        "GardadexSupportedBoundaryRejected"),
                    "Gardadex supported boundary rejected during selection preflight: {Diagnostic}");

        /// <summary>
        /// The production summary prints counts only. Unsupported object details are added when any
        /// unsupported objects exist, so the user sees them before the confirmation prompt.
        /// </summary>
        private static void WriteProductionPaintMapSummary(
            Editor editor,
            GardadexPaintMapGeometryReadResult geometry,
            GardadexPaintMapDiagnostics diagnostics)
        {
            editor.WriteMessage("\nGardadex paint map prepared.");
            editor.WriteMessage(
                $"\nUsable Gardadex boundaries = {geometry.UsableSourceObjectCount}");
            editor.WriteMessage(
                $"\nBounded paint regions = {diagnostics.BoundedCellCount}");

            if (geometry.RejectedSupportedSourceObjectCount > 0)
            {
                editor.WriteMessage(
                    "\nSupported boundaries excluded by acknowledged preflight = " +
                    geometry.RejectedSupportedSourceObjectCount);
            }

            if (geometry.UnsupportedSourceObjectCount > 0)
            {
                editor.WriteMessage(
                    $"\nUnsupported selected objects omitted = {geometry.UnsupportedSourceObjectCount}");

                WriteUnsupportedObjectDiagnostics(editor, geometry);
            }
        }

        /// <summary>
        /// The development dump prints source counts, rejection and unsupported details, segment
        /// and closure statistics, policy tolerances, the cell count, performance figures and one
        /// block for each automatic gap closure.
        /// </summary>
        private static void WritePaintMap(
            Editor editor,
            GardadexPaintMapGeometryReadResult geometry,
            GardadexPaintMapDiagnostics diagnostics,
            bool surfaceOriginallyVisible)
        {
            editor.WriteMessage("\nGARDADEX PAINT MAP");
            editor.WriteMessage(
                $"\nSOURCE OBJECTS = {geometry.SourceObjectCount}");
            editor.WriteMessage(
                $"\nUSABLE SOURCE OBJECTS = {geometry.UsableSourceObjectCount}");
            editor.WriteMessage(
                $"\nUNSUPPORTED SOURCE OBJECTS = {geometry.UnsupportedSourceObjectCount}");
            editor.WriteMessage(
                $"\nREJECTED SUPPORTED SOURCE OBJECTS = {geometry.RejectedSupportedSourceObjectCount}");

            if (geometry.RejectedSupportedSourceObjectCount > 0)
            {
                WriteRejectedSupportedObjectDiagnostics(
                    editor,
                    geometry,
                    null);
            }

            WriteUnsupportedObjectDiagnostics(editor, geometry);
            editor.WriteMessage(
                $"\nFEATURE LINE OBJECTS = {geometry.FeatureLineObjectCount}");
            editor.WriteMessage(
                $"\nLINE OBJECTS = {geometry.LineObjectCount}");
            editor.WriteMessage(
                $"\nPOLYLINE OBJECTS = {geometry.PolylineObjectCount}");
            editor.WriteMessage(
                $"\nRAW FEATURE LINE SEGMENTS = {geometry.RawFeatureLineSegmentCount}");
            editor.WriteMessage(
                $"\nCURVED FEATURE LINE SEGMENTS = {geometry.CurvedFeatureLineSegmentCount}");
            editor.WriteMessage(
                "\nSELECTIVE FEATURE LINE GETBULGE CALLS = " +
                geometry.SelectiveFeatureLineGetBulgeCallCount);
            editor.WriteMessage(
                $"\nPROJECTED SOURCE SEGMENTS = {diagnostics.ProjectedSourceSegmentCount}");
            editor.WriteMessage(
                $"\nCURVED SOURCE SEGMENTS = {diagnostics.CurvedSourceSegmentCount}");
            editor.WriteMessage(
                $"\nTESSELLATED CURVE CHORDS = {diagnostics.TessellatedCurveChordCount}");
            editor.WriteMessage(
                $"\nZERO-LENGTH PLAN SEGMENTS = {diagnostics.ZeroLengthPlanSegmentCount}");
            editor.WriteMessage(
                $"\nPLAN INTERSECTIONS NODED = {diagnostics.PlanIntersectionCount}");
            editor.WriteMessage(
                $"\nSUB-RESOLUTION PLAN RINGS OMITTED = {diagnostics.SuppressedSubResolutionRingCount}");
            editor.WriteMessage(
                $"\nOPEN/DANGLING ENDPOINTS BEFORE CLOSURE = {diagnostics.DanglingEndpointCountBeforeClosure}");
            editor.WriteMessage(
                $"\nENDPOINT-ENDPOINT CLOSURES = {diagnostics.EndpointEndpointClosureCount}");
            editor.WriteMessage(
                $"\nENDPOINT-SEGMENT CLOSURES = {diagnostics.EndpointSegmentClosureCount}");
            editor.WriteMessage(
                $"\nTOTAL AUTOMATIC GAP CLOSURES = {diagnostics.TotalAutomaticGapClosureCount}");
            editor.WriteMessage(
                $"\nAMBIGUOUS ENDPOINTS = {diagnostics.AmbiguousEndpointCount}");
            editor.WriteMessage(
                $"\nCROSSING-REJECTED CLOSURE CANDIDATES = {diagnostics.CrossingRejectedCandidateCount}");
            editor.WriteMessage(
                $"\nUNRESOLVED DANGLING ENDPOINTS = {diagnostics.UnresolvedDanglingEndpointCount}");
            editor.WriteMessage(
                "\nMAXIMUM CLOSURE GAP = " +
                Format(diagnostics.MaximumClosureGap));
            editor.WriteMessage(
                "\nPAINT MAP GAP TOLERANCE = " +
                Format(diagnostics.Policy.GapTolerance));
            editor.WriteMessage(
                "\nCURVE CHORD TOLERANCE = " +
                Format(diagnostics.Policy.CurveMaximumSagitta));
            editor.WriteMessage(
                "\nCURVE MAXIMUM CHORD SWEEP = " +
                Format(diagnostics.Policy.CurveMaximumChordSweepDegrees) +
                " degrees");
            editor.WriteMessage(
                $"\nBOUNDED PAINT CELLS = {diagnostics.BoundedCellCount}");
            editor.WriteMessage(
                "\nSURFACE ORIGINALLY VISIBLE = " +
                (surfaceOriginallyVisible ? "YES" : "NO"));
            WritePaintMapPerformance(editor, geometry, diagnostics.Performance);

            foreach (GardadexGapClosureDiagnostic closure in
                     diagnostics.Closures)
            {
                WriteClosure(editor, closure);
            }
        }

        /// <summary>
        /// Returns immediately when nothing was unsupported. Otherwise it groups the diagnostics
        /// and sums the group counts for the reconciliation. For example, groups of 2 and 1 against
        /// an unsupported count of 3 print "3 / 3 PASS".
        /// </summary>
        private static void WriteUnsupportedObjectDiagnostics(
            Editor editor,
            GardadexPaintMapGeometryReadResult geometry)
        {
            if (geometry.UnsupportedSourceObjectCount == 0)
            {
                return;
            }

            IReadOnlyList<GardadexUnsupportedObjectDiagnosticGroup> groups =
                GardadexUnsupportedObjectDiagnostics.Group(
                    geometry.UnsupportedObjectDiagnostics);

            int emittedCount = groups.Sum(group => group.Count);
            editor.WriteMessage("\nUnsupported object details:");

            foreach (GardadexUnsupportedObjectDiagnosticGroup group in groups)
            {
                editor.WriteMessage(
                    "\n" + GardadexUnsupportedObjectDiagnostics.Format(group));
            }

            editor.WriteMessage(
                $"\nUnsupported object detail reconciliation = " +
                $"{emittedCount} / {geometry.UnsupportedSourceObjectCount} " +
                (emittedCount == geometry.UnsupportedSourceObjectCount
                    ? "PASS"
                    : "UNAVAILABLE"));
        }

        /// <summary>
        /// Same detail output as the preflight, but without the counts header and without a
        /// correlation reference. WritePaintMap calls it only when at least one supported object
        /// was rejected.
        /// </summary>
        private static void WriteRejectedSupportedObjectDiagnostics(
            Editor editor,
            GardadexPaintMapGeometryReadResult geometry,
            string correlationReference)
        {
            if (geometry.RejectedSupportedSourceObjectCount == 0)
            {
                return;
            }

            editor.WriteMessage("\nRejected supported object details:");

            foreach (string line in
                     GardadexSupportedObjectRejectionDiagnostics.FormatCommandLine(
                         geometry.RejectedSupportedObjectDiagnostics,
                         correlationReference,
                         detailLimit: GardadexSupportedObjectRejectionDiagnostics.CommandLineDetailLimit))
            {
                editor.WriteMessage("\n" + line);
            }

            editor.WriteMessage(
                $"\nRejected supported object detail reconciliation = " +
                $"{geometry.RejectedSupportedObjectDiagnostics.Count} / " +
                $"{geometry.RejectedSupportedSourceObjectCount} " +
                (geometry.RejectedSupportedObjectDiagnostics.Count ==
                 geometry.RejectedSupportedSourceObjectCount
                    ? "PASS"
                    : "UNAVAILABLE"));
        }

        /// <summary>
        /// Prints the provenance of each feature line, then its extraction path. The three fallback
        /// paths have explicit labels and any other value is shown as TRANSIENT-EXPLODE SELECTIVE.
        /// Only fallback paths add the candidate-versus-declared curve count and the GetBulge call
        /// count.
        /// </summary>
        private static void WriteCurveExtractionDiagnostics(
            Editor editor,
            GardadexPaintMapGeometryReadResult geometry)
        {
            foreach (GardadexFeatureLineCurveExtractionDiagnostic diagnostic in
                     geometry.FeatureLineCurveExtractionDiagnostics)
            {
                editor.WriteMessage(
                    $"\nFEATURE LINE {diagnostic.Handle} PROVENANCE = " +
                    $"TYPE {diagnostic.ObjectClass}; " +
                    $"CORRIDOR {diagnostic.Corridor}; " +
                    $"BASELINE {diagnostic.Baseline}; " +
                    $"REGION {diagnostic.Region}; " +
                    $"CODE {diagnostic.Code}");

                string method = diagnostic.Path switch
                {
                    GardadexFeatureLineCurveExtractionPath
                        .AllPointsCircularSpanFallback =>
                            "ALLPOINTS CIRCULAR-SPAN FALLBACK",

                    GardadexFeatureLineCurveExtractionPath
                        .IdentityMappedBoundedScanFallback =>
                            "IDENTITY-MAPPED BOUNDED-SCAN FALLBACK",

                    GardadexFeatureLineCurveExtractionPath
                        .AutoCorridorNativeSampleFallback =>
                            "AUTO-CORRIDOR NATIVE-SAMPLE FALLBACK",

                    _ => "TRANSIENT-EXPLODE SELECTIVE"
                };

                editor.WriteMessage(
                    $"\nFEATURE LINE {diagnostic.Handle} CURVE EXTRACTION PATH = " +
                    method);

                if (diagnostic.Path is
                    GardadexFeatureLineCurveExtractionPath
                        .AllPointsCircularSpanFallback or
                    GardadexFeatureLineCurveExtractionPath
                        .IdentityMappedBoundedScanFallback or
                    GardadexFeatureLineCurveExtractionPath
                        .AutoCorridorNativeSampleFallback)
                {
                    editor.WriteMessage(
                        $"\nFEATURE LINE {diagnostic.Handle} " +
                        $"FALLBACK CURVE CANDIDATES = " +
                        $"{diagnostic.FallbackCandidateCount} / " +
                        $"{diagnostic.DeclaredCurveCount}");

                    editor.WriteMessage(
                        $"\nFEATURE LINE {diagnostic.Handle} " +
                        $"FALLBACK AUTHORITATIVE GETBULGE CALLS = " +
                        $"{diagnostic.AuthoritativeGetBulgeCallCount}");
                }
            }
        }

        /// <summary>
        /// Stage times 01 through 10 are printed in build order. The total preparation time adds
        /// the source read TimeSpan to the core build TimeSpan before formatting, for example 12.5
        /// ms plus 40 ms prints 52.5.
        /// </summary>
        private static void WritePaintMapPerformance(
            Editor editor,
            GardadexPaintMapGeometryReadResult geometry,
            GardadexPaintMapPerformanceDiagnostics performance)
        {
            editor.WriteMessage("\nGARDADEX PAINT MAP PERFORMANCE");
            editor.WriteMessage(
                "\n01 SOURCE READ / XY PROJECTION = " +
                FormatMilliseconds(
                    geometry.SourceReadAndProjectionElapsed) + " ms");
            editor.WriteMessage(
                "\n02 CURVE TESSELLATION = " +
                FormatMilliseconds(
                    performance.CurveTessellationElapsed) + " ms");
            editor.WriteMessage(
                "\n03 INITIAL NODING = " +
                FormatMilliseconds(performance.InitialNodingElapsed) + " ms");
            editor.WriteMessage(
                "\n04 MERGE / DEDUPE = " +
                FormatMilliseconds(
                    performance.MergeAndDeduplicationElapsed) + " ms");
            editor.WriteMessage(
                "\n05 DANGLING DISCOVERY = " +
                FormatMilliseconds(
                    performance.DanglingDiscoveryElapsed) + " ms");
            editor.WriteMessage(
                "\n06 ENDPOINT-ENDPOINT CLOSURE = " +
                FormatMilliseconds(
                    performance.EndpointEndpointClosureElapsed) + " ms");
            editor.WriteMessage(
                "\n07 ENDPOINT-SEGMENT CLOSURE = " +
                FormatMilliseconds(
                    performance.EndpointSegmentClosureElapsed) + " ms");
            editor.WriteMessage(
                "\n08 FINAL RENODING = " +
                FormatMilliseconds(
                    performance.FinalRenodingElapsed) + " ms");
            editor.WriteMessage(
                "\n09 HALF-EDGE / CELL ENUMERATION = " +
                FormatMilliseconds(
                    performance.HalfEdgeAndCellEnumerationElapsed) + " ms");
            editor.WriteMessage(
                "\n10 SEED / CELL SPATIAL INDEX = " +
                FormatMilliseconds(
                    performance.CellSpatialIndexConstructionElapsed) + " ms");
            editor.WriteMessage(
                "\nTOTAL CORE PAINT-MAP BUILD = " +
                FormatMilliseconds(
                    performance.TotalBuildElapsed) + " ms");
            editor.WriteMessage(
                "\nTOTAL SOURCE + CORE PREPARATION = " +
                FormatMilliseconds(
                    geometry.SourceReadAndProjectionElapsed +
                    performance.TotalBuildElapsed) + " ms");
            editor.WriteMessage(
                $"\nTESSELLATED PLAN SEGMENTS = " +
                $"{performance.TessellatedPlanSegmentCount}");
            editor.WriteMessage(
                $"\nINITIAL BROAD-PHASE PAIRS = " +
                $"{performance.InitialBroadPhasePairCount}");
            editor.WriteMessage(
                $"\nINITIAL EXACT INTERSECTION TESTS = " +
                $"{performance.InitialExactIntersectionTestCount}");
            editor.WriteMessage(
                $"\nINITIAL ATOMIC EDGES BEFORE / AFTER DEDUPE = " +
                $"{performance.InitialAtomicEdgeCountBeforeDeduplication} / " +
                $"{performance.InitialAtomicEdgeCountAfterDeduplication}");
            editor.WriteMessage(
                $"\nFINAL BROAD-PHASE PAIRS = " +
                $"{performance.FinalBroadPhasePairCount}");
            editor.WriteMessage(
                $"\nFINAL EXACT INTERSECTION TESTS = " +
                $"{performance.FinalExactIntersectionTestCount}");
            editor.WriteMessage(
                $"\nFINAL ATOMIC EDGES BEFORE / AFTER DEDUPE = " +
                $"{performance.FinalAtomicEdgeCountBeforeDeduplication} / " +
                $"{performance.FinalAtomicEdgeCountAfterDeduplication}");
            editor.WriteMessage(
                $"\nEXACT DUPLICATE SEGMENT PAIRS = " +
                $"{performance.ExactDuplicateSegmentPairCount}");
            editor.WriteMessage(
                $"\nPARTIAL COLLINEAR OVERLAP PAIRS = " +
                $"{performance.PartialCollinearOverlapPairCount}");
            editor.WriteMessage(
                $"\nCOINCIDENT ATOMIC EDGES DEDUPED = " +
                $"{performance.CoincidentAtomicEdgeDeduplicationCount}");
            editor.WriteMessage(
                $"\nENDPOINT-ENDPOINT CANDIDATE TESTS = " +
                $"{performance.EndpointEndpointCandidateTestCount}");
            editor.WriteMessage(
                $"\nENDPOINT-SEGMENT CANDIDATE TESTS = " +
                $"{performance.EndpointSegmentCandidateTestCount}");
            editor.WriteMessage(
                $"\nCLOSURE CROSSING EDGE TESTS = " +
                $"{performance.ClosureCrossingEdgeTestCount}");
            editor.WriteMessage(
                "\nCANDIDATE ORDER = STABLE SOURCE / EDGE ID ORDER");
            editor.WriteMessage(
                "\nEXACT GEOMETRY PREDICATES = UNCHANGED");
        }

        /// <summary>
        /// Prints up to three decimal places with invariant culture and trailing zeros dropped. For
        /// example, 12.34567 ms becomes "12.346" and 5 ms becomes "5".
        /// </summary>
        private static string FormatMilliseconds(
            TimeSpan elapsed)
        {
            return elapsed.TotalMilliseconds.ToString(
                "0.###",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Segment and endpoint indices are stored zero-based and printed one-based, so index 0
        /// shows as SEGMENT 1. When there is no target endpoint, the closure snapped onto a segment
        /// and the target segment is printed instead.
        /// </summary>
        private static void WriteClosure(
            Editor editor,
            GardadexGapClosureDiagnostic closure)
        {
            string type = closure.Type ==
                          GardadexGapClosureType.EndpointEndpoint
                ? "ENDPOINT-ENDPOINT"
                : "ENDPOINT-SEGMENT";

            editor.WriteMessage(
                $"\nClosure {closure.ClosureNumber}");
            editor.WriteMessage(
                "\n  CLOSURE TYPE = " + type);
            editor.WriteMessage(
                $"\n  SOURCE = HANDLE {closure.SourceEndpoint.Source.SourceObjectHandle}, " +
                $"SEGMENT {closure.SourceEndpoint.Source.SourceSegmentIndex + 1}, " +
                $"ENDPOINT {closure.SourceEndpoint.EndpointIndex + 1}, " +
                FormatPoint(closure.SourceEndpoint.Position));

            if (closure.TargetEndpoint is not null)
            {
                editor.WriteMessage(
                    $"\n  TARGET = HANDLE {closure.TargetEndpoint.Source.SourceObjectHandle}, " +
                    $"SEGMENT {closure.TargetEndpoint.Source.SourceSegmentIndex + 1}, " +
                    $"ENDPOINT {closure.TargetEndpoint.EndpointIndex + 1}, " +
                    FormatPoint(closure.TargetPoint));
            }
            else
            {
                editor.WriteMessage(
                    $"\n  TARGET = HANDLE {closure.TargetSegment.SourceObjectHandle}, " +
                    $"SEGMENT {closure.TargetSegment.SourceSegmentIndex + 1}, " +
                    FormatPoint(closure.TargetPoint));
            }

            editor.WriteMessage(
                "\n  GAP = " + Format(closure.GapDistance));
            editor.WriteMessage(
                $"\n  COMPETING CANDIDATES = {closure.CompetingCandidateCount}");
            editor.WriteMessage(
                $"\n  CROSSING REJECTIONS = {closure.CrossingRejectionCount}");
            editor.WriteMessage(
                "\n  PAIRING = SHORTEST VALID DETERMINISTIC CANDIDATE");
        }

        /// <summary>
        /// The session calls back for the undone action. A null restored material means the region
        /// had no earlier owner, so it is removed from the preview. Otherwise it is recoloured with
        /// the restored material's preview colour. A validation exception is reported and the
        /// method returns without messages about the action.
        /// </summary>
        private static void UndoLast(
            Editor editor,
            GardadexTinGraph graph,
            GardadexMaterialPaintSession session,
            IReadOnlyList<GardadexRuntimeMaterial> materials,
            GardadexMultiMaterialTransientPreview preview)
        {
            GardadexMaterialUndoResult result;

            try
            {
                result = session.UndoLastWithPreview(action =>
                {
                    if (action.RestoredMaterial is null)
                    {
                        preview.RemoveRegion(editor, action.Region.RegionNumber);
                        return;
                    }

                    GardadexRuntimeMaterial restored =
                        FindRuntimeMaterial(materials, action.RestoredMaterial);

                    preview.SetRegion(
                        editor,
                        graph,
                        action.Region,
                        restored.PreviewColor);
                });
            }
            catch (GardadexTopologyValidationException exception)
            {
                editor.WriteMessage(
                    "\nUndoLast retained the previous state: " +
                    exception.Message);

                return;
            }

            // HasAction is false when the session has nothing to undo, and the user is told so
            // without any change.
            if (!result.HasAction)
            {
                editor.WriteMessage("\nUndoLast: No Gardadex material action to undo.");
                return;
            }

            if (result.RestoredMaterial is null)
            {
                editor.WriteMessage(
                    $"\nUndoLast: Removed Region {result.Region.RegionNumber} " +
                    $"from {result.RemovedMaterial.DisplayName}.");
            }
            else
            {
                editor.WriteMessage(
                    $"\nUndoLast: Restored Region {result.Region.RegionNumber} " +
                    $"from {result.RemovedMaterial.DisplayName} " +
                    $"to {result.RestoredMaterial.DisplayName}.");
            }
        }

        /// <summary>
        /// Matches on identity, ignoring case. LINQ Single throws InvalidOperationException when no
        /// material or more than one material matches.
        /// </summary>
        private static GardadexRuntimeMaterial FindRuntimeMaterial(
            IReadOnlyList<GardadexRuntimeMaterial> materials,
            GardadexMaterialDefinition material)
        {
            return materials.Single(item =>
                string.Equals(
                    item.Definition.Identity,
                    material.Identity,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both the face count and the region count must match the session. For example, 2 regions
        /// with 120 triangles require 2 preview regions and 120 preview faces.
        /// </summary>
        private static void ValidatePreview(
            GardadexMaterialPaintSession session,
            GardadexMultiMaterialTransientPreview preview)
        {
            if (preview.PreviewFaceCount != session.ClassifiedTriangleCount ||
                preview.PreviewRegionCount != session.PaintedRegionCount)
            {
                throw new GardadexTopologyValidationException(
                    "The transient material preview differs from Gardadex session ownership.");
            }
        }

        /// <summary>
        /// Checks that each triangle has at most one owner, that the preview count matches the
        /// classified count, and that every source triangle is output, VOID or unclassified. For
        /// example, 1,000 source triangles must equal 700 output plus 50 VOID plus 250
        /// unclassified.
        /// </summary>
        private static void ValidateSession(
            GardadexTinGraph graph,
            GardadexMaterialPaintSession session,
            int previewFaceCount)
        {
            if (!session.TriangleOwnershipIsValid())
            {
                throw new GardadexTopologyValidationException(
                    "A TIN triangle has more than one Gardadex material owner.");
            }

            if (previewFaceCount != session.ClassifiedTriangleCount)
            {
                throw new GardadexTopologyValidationException(
                    "The cleared preview count did not reconcile with the session.");
            }

            if (graph.Triangles.Count != session.OutputTriangleCount +
                    session.VoidTriangleCount + session.UnclassifiedTriangleCount)
            {
                throw new GardadexTopologyValidationException(
                    "Source, output, VOID, and unclassified triangles do not reconcile.");
            }
        }

        /// <summary>
        /// Loads the saved palette, falling back to defaults with a warning when that fails. A
        /// non-empty warning is printed before the dialog opens. Returns null unless the dialog
        /// closes with OK and provides a configuration.
        /// </summary>
        private static GardadexMaterialConfiguration ShowMaterialSetup(
            Document document)
        {
            GardadexMaterialConfiguration configuration =
                GardadexLayerPalettePreferenceStore.LoadOrDefaults(
                    out string loadWarning);

            if (loadWarning.Length > 0)
            {
                document.Editor.WriteMessage(
                    "\nGardadex could not use the saved user layer palette. " +
                    "Usable defaults were loaded instead. " +
                    loadWarning);
            }

            using (GardadexMaterialSetupDialog dialog =
                new GardadexMaterialSetupDialog(
                    document.Database,
                    configuration))
            {
                return Application.ShowModalDialog(dialog) !=
                       System.Windows.Forms.DialogResult.OK ||
                       dialog.Configuration is null
                    ? null
                    : dialog.Configuration;
            }
        }

        /// <summary>
        /// Materials are numbered from 1 in list order. VOID materials have a preview colour but no
        /// output layer. Other materials state whether an existing layer colour is preserved or a
        /// new layer with its default ACI will be created on Finish.
        /// </summary>
        private static void WriteMaterialList(
            Editor editor,
            IReadOnlyList<GardadexRuntimeMaterial> materials)
        {
            editor.WriteMessage("\nGARDADEX MATERIALS");

            for (int index = 0; index < materials.Count; index++)
            {
                GardadexRuntimeMaterial material = materials[index];
                GardadexMaterialDefinition definition = material.Definition;
                string customColour = definition.UsesCustomColor
                    ? ", deterministic custom colour"
                    : string.Empty;

                if (definition.IsVoid)
                {
                    editor.WriteMessage(
                        $"\n{index + 1}. {definition.DisplayName} — preview " +
                        $"{material.PreviewColor.Description}; no output " +
                        $"layer{customColour}");
                }
                else
                {
                    string layerStatus =
                        material.LayerAlreadyExists
                        ? "existing layer colour preserved"
                        : "new layer on Finish, default ACI " +
                          definition.DefaultColorIndex;

                    editor.WriteMessage(
                        $"\n{index + 1}. {definition.DisplayName} — " +
                        $"{definition.LayerName}; preview " +
                        $"{material.PreviewColor.Description}; " +
                        $"{layerStatus}{customColour}");
                }
            }
        }

        /// <summary>
        /// The identity is optional, and only the Material keyword passes one so the dialog can
        /// preselect the current material. Any dialog result other than OK returns null.
        /// </summary>
        private static GardadexRuntimeMaterial SelectMaterial(
            IReadOnlyList<GardadexRuntimeMaterial> materials,
            string activeMaterialIdentity = null)
        {
            using (GardadexMaterialSelectionDialog dialog =
                new GardadexMaterialSelectionDialog(
                    materials,
                    activeMaterialIdentity))
            {
                return Application.ShowModalDialog(dialog) !=
                       System.Windows.Forms.DialogResult.OK
                    ? null
                    : dialog.SelectedMaterial;
            }
        }

        /// <summary>
        /// Only an explicit Yes confirms. Enter, No and Esc leave the cell with its current
        /// material, matching the &lt;No&gt; default.
        /// </summary>
        private static bool ConfirmReassignment(
            Editor editor,
            string materialName)
        {
            PromptKeywordOptions options =
                new PromptKeywordOptions(
                    "\nReassign to " + materialName + "? [Yes/No] <No>: ")
                {
                    AllowNone = true
                };

            options.Keywords.Add("Yes");
            options.Keywords.Add("No");

            PromptResult result =
                editor.GetKeywords(options);

            return result.Status == PromptStatus.OK &&
                   string.Equals(
                       result.StringResult,
                       "Yes",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only an explicit Yes creates the model. Any other answer returns the user to painting
        /// with the session intact.
        /// </summary>
        private static bool ConfirmCreateModel(
            Editor editor)
        {
            PromptKeywordOptions options =
                new PromptKeywordOptions(
                    "\nCreate Gardadex material model? [Yes/No] <No>: ")
                {
                    AllowNone = true
                };

            options.Keywords.Add("Yes");
            options.Keywords.Add("No");

            PromptResult result =
                editor.GetKeywords(options);

            return result.Status == PromptStatus.OK &&
                   string.Equals(
                       result.StringResult,
                       "Yes",
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prints the region and triangle counts of each material from the session. VOID triangles
        /// are reported as excluded and have no layer. The totals at the end match the figures
        /// ValidateSession later checks.
        /// </summary>
        private static void WriteMaterialSummary(
            Editor editor,
            IReadOnlyList<GardadexRuntimeMaterial> materials,
            GardadexMaterialPaintSession session)
        {
            editor.WriteMessage("\nGARDADEX MATERIAL SUMMARY");

            foreach (GardadexRuntimeMaterial material in materials)
            {
                GardadexMaterialSummary summary =
                    session.GetSummary(material.Definition);

                editor.WriteMessage(
                    "\n" + material.Definition.DisplayName);
                editor.WriteMessage(
                    $"\n  Regions = {summary.RegionCount}");

                if (material.Definition.IsVoid)
                {
                    editor.WriteMessage(
                        $"\n  Triangles excluded = {summary.TriangleCount}");
                }
                else
                {
                    editor.WriteMessage(
                        $"\n  Triangles = {summary.TriangleCount}");
                    editor.WriteMessage(
                        "\n  Output layer = " +
                        material.Definition.LayerName);
                }
            }

            editor.WriteMessage(
                $"\nTOTAL CLASSIFIED TRIANGLES = {session.ClassifiedTriangleCount}");
            editor.WriteMessage(
                $"\nTOTAL OUTPUT TRIANGLES = {session.OutputTriangleCount}");
            editor.WriteMessage(
                $"\nVOID TRIANGLES = {session.VoidTriangleCount}");
            editor.WriteMessage(
                $"\nUNCLASSIFIED TRIANGLES = {session.UnclassifiedTriangleCount}");
        }

        /// <summary>
        /// Prints per-layer planned and committed face counts along with global checks. Passing
        /// requires cleared preview, restored surface, valid ownership, material reconciliation,
        /// committed faces equal to output triangles, and source triangles equal to output plus
        /// VOID plus unclassified. If any check fails, a validation exception is thrown.
        /// </summary>
        private static void WriteFinalDiagnostic(
            Editor editor,
            GardadexSurfaceChoice surface,
            GardadexTinGraphReadResult graphRead,
            GardadexPaintMap paintMap,
            IReadOnlyList<GardadexMaterialDefinition> materials,
            GardadexMaterialPaintSession session,
            GardadexMaterialWriteResult written,
            bool surfaceOriginallyVisible,
            bool previewCleared,
            bool surfaceRestored)
        {
            editor.WriteMessage("\nGARDADEX SPIKE TEST 5 DIAGNOSTIC");
            editor.WriteMessage("\nSURFACE = " + surface.Name);
            editor.WriteMessage($"\nSOURCE TIN TRIANGLES = {graphRead.Graph.Triangles.Count}");
            editor.WriteMessage($"\nBOUNDED PAINT CELLS = {paintMap.Cells.Count}");
            editor.WriteMessage($"\nTOTAL AUTOMATIC GAP CLOSURES = {paintMap.Diagnostics.TotalAutomaticGapClosureCount}");
            editor.WriteMessage($"\nENDPOINT-ENDPOINT CLOSURES = {paintMap.Diagnostics.EndpointEndpointClosureCount}");
            editor.WriteMessage($"\nENDPOINT-SEGMENT CLOSURES = {paintMap.Diagnostics.EndpointSegmentClosureCount}");
            editor.WriteMessage($"\nMATERIALS = {materials.Count}");
            editor.WriteMessage($"\nPAINTED REGIONS = {session.PaintedRegionCount}");
            editor.WriteMessage($"\nTOTAL CLASSIFIED TRIANGLES = {session.ClassifiedTriangleCount}");
            editor.WriteMessage($"\nTOTAL OUTPUT TRIANGLES = {session.OutputTriangleCount}");
            editor.WriteMessage($"\nVOID TRIANGLES = {session.VoidTriangleCount}");
            editor.WriteMessage($"\nUNCLASSIFIED TRIANGLES = {session.UnclassifiedTriangleCount}");

            foreach (GardadexMaterialLayerWriteResult layer in written.Materials)
            {
                editor.WriteMessage("\n" + layer.Material.DisplayName);
                editor.WriteMessage($"\n  PLANNED TRIANGLES = {layer.PlannedFaceCount}");
                editor.WriteMessage($"\n  OUTPUT 3DFACES = {layer.CommittedFaceCount}");
                editor.WriteMessage(
                    "\n  RECONCILIATION = " +
                    (layer.PlannedFaceCount == layer.CommittedFaceCount ? "PASS" : "FAIL"));
            }

            editor.WriteMessage($"\nOUTPUT 3DFACES = {written.TotalCommittedFaceCount}");
            editor.WriteMessage("\nPREVIEW CLEANUP = " + (previewCleared ? "PASS" : "FAIL"));
            editor.WriteMessage("\nSURFACE RESTORATION = " + (surfaceRestored ? "PASS" : "FAIL"));
            editor.WriteMessage("\nORIGINAL SURFACE VISIBILITY = " +
                                (surfaceOriginallyVisible ? "VISIBLE" : "INVISIBLE"));
            editor.WriteMessage("\nTRIANGLE OWNERSHIP = " +
                                (session.TriangleOwnershipIsValid() ? "PASS" : "FAIL"));
            editor.WriteMessage("\nMATERIAL RECONCILIATION = " +
                                (written.MaterialReconciled ? "PASS" : "FAIL"));

            bool passed = previewCleared & surfaceRestored &&
                          session.TriangleOwnershipIsValid() &&
                          written.MaterialReconciled &&
                          written.TotalCommittedFaceCount == session.OutputTriangleCount &&
                          graphRead.Graph.Triangles.Count ==
                            session.OutputTriangleCount + session.VoidTriangleCount +
                            session.UnclassifiedTriangleCount;

            editor.WriteMessage(
                "\nGLOBAL RECONCILIATION = " +
                (passed ? "PASS" : "FAIL"));

            if (!passed)
            {
                throw new GardadexTopologyValidationException(
                    "Spike 5 final reconciliation failed.");
            }
        }

        /// <summary>
        /// The output and layer figures are fixed at zero, because the cancel path returns before
        /// any write.
        /// </summary>
        private static void WriteCancellationDiagnostic(
            Editor editor,
            bool previewCleared,
            bool surfaceRestored)
        {
            editor.WriteMessage("\nGARDADEX SPIKE TEST 5 CANCELLED");
            editor.WriteMessage("\nPREVIEW CLEARED = " + (previewCleared ? "PASS" : "FAIL"));
            editor.WriteMessage("\nSURFACE DISPLAY RESTORED = " + (surfaceRestored ? "PASS" : "FAIL"));
            editor.WriteMessage("\nOUTPUT 3DFACES = 0");
            editor.WriteMessage("\nNEW GARDADEX MATERIAL LAYERS = 0");
        }

        /// <summary>
        /// Both coordinates use the same round-trip formatting as Format.
        /// </summary>
        private static string FormatPoint(GardadexPoint2 point)
        {
            return $"(X={Format(point.X)}, Y={Format(point.Y)})";
        }

        /// <summary>
        /// G17 with invariant culture prints enough significant digits to round-trip a double
        /// exactly. For example, 0.1 prints as "0.10000000000000001".
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString(
                "G17",
                CultureInfo.InvariantCulture);
        }
    }
}
