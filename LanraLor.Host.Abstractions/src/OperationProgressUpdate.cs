/*
 * Immutable progress snapshot that rejects a blank stage or counts outside 0 ≤ completed ≤ total,
 * and turns a null message into an empty string.
 */
using System;

namespace LanraLor.Host.Abstractions;



public sealed class OperationProgressUpdate

{
    /// <summary>
    /// Shorthand for an update that carries no processing-overlay details.
    /// </summary>
    public OperationProgressUpdate(string stage, int completedUnits, int totalUnits, string message)
        : this(stage, completedUnits, totalUnits, message, processingOverlay: null)
    {
    }

    public OperationProgressUpdate(
        string stage,
        int completedUnits,
        int totalUnits,
        string message,
        ProcessingOverlayProgress? processingOverlay)
    {
        if (string.IsNullOrWhiteSpace(stage))
        {
            throw new ArgumentException("A progress stage is required.", nameof(stage));
        }

        if (completedUnits < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(completedUnits));
        }

        // A total of zero is allowed only with zero completed: (0, 0) passes, while (3, 2) throws.
        if (totalUnits < completedUnits)
        {
            throw new ArgumentOutOfRangeException(nameof(totalUnits));
        }

        Stage = stage;
        CompletedUnits = completedUnits;
        TotalUnits = totalUnits;
        Message = message ?? string.Empty;
        // The overlay may stay null; when present, it carries its own validated counts.
        ProcessingOverlay = processingOverlay;
    }

    public string Stage { get; }

    public int CompletedUnits { get; }

    public int TotalUnits { get; }

    public string Message { get; }

    public ProcessingOverlayProgress? ProcessingOverlay { get; }
}
