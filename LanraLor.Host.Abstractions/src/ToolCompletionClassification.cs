/*
 * Completion categories set by ToolResult factories; none of those factories yields Unknown.
 */
namespace LanraLor.Host.Abstractions;

public enum ToolCompletionClassification
{
    Unknown = -1,
    CompletedSuccessfully = 0,
    CompletedWithSkips = 1,
    Cancelled = 2,
    NoWork = 3,
    Failed = 4,
}
