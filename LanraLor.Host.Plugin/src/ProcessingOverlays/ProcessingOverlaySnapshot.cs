/*
 * Two immutable holders for the processing overlay. One pairs a progress update with a sequence
 * number and a publish time. The other carries the owner window handle, the canvas rectangle, and
 * the correlation and tool identifiers used to start an overlay.
 */
using System;
using LanraLor.Host.Abstractions;

namespace LanraLor.Host.Plugin.ProcessingOverlays
{
    internal sealed class ProcessingOverlaySnapshot
    {
        internal ProcessingOverlaySnapshot(
            ProcessingOverlayProgress progress,
            long sequence,
            long publishedAt)
        {
            // Progress is required and a null argument throws, so readers of a snapshot can use it
            // without a null check.
            Progress = progress ?? throw new ArgumentNullException("progress");
            // Sequence and PublishedAt are stored as given, with no range or ordering check.
            Sequence = sequence;
            PublishedAt = publishedAt;
        }

        internal ProcessingOverlayProgress Progress { get; }

        internal long Sequence { get; }

        internal long PublishedAt { get; }
    }

    internal sealed class ProcessingOverlayStartInfo
    {
        internal ProcessingOverlayStartInfo(
            IntPtr ownerHandle,
            double canvasLeft,
            double canvasTop,
            double canvasWidth,
            double canvasHeight,
            string correlationId,
            string toolId)
        {
            // The handle and canvas values are not validated, so a zero handle or a negative size
            // is accepted.
            OwnerHandle = ownerHandle;
            CanvasLeft = canvasLeft;
            CanvasTop = canvasTop;
            CanvasWidth = canvasWidth;
            CanvasHeight = canvasHeight;
            // Null identifiers become empty strings, so CorrelationId and ToolId are never null.
            CorrelationId = correlationId ?? string.Empty;
            ToolId = toolId ?? string.Empty;
        }

        internal IntPtr OwnerHandle { get; }

        internal double CanvasLeft { get; }

        internal double CanvasTop { get; }

        internal double CanvasWidth { get; }

        internal double CanvasHeight { get; }

        internal string CorrelationId { get; }

        internal string ToolId { get; }
    }
}
