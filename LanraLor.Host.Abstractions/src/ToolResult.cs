using System;

namespace LanraLor.Host.Abstractions;



/// <summary>
/// Immutable tool result; only the factories below create it, so each outcome is paired with a
/// fixed classification.
/// </summary>
public sealed class ToolResult

{

    private ToolResult(ToolOutcome outcome, ToolCompletionClassification completionClassification, string userMessage)

    {

        Outcome = outcome;

        CompletionClassification = completionClassification;

        // A null message becomes empty; only Succeeded can produce an empty message.
        UserMessage = userMessage ?? string.Empty;

    }



    public ToolOutcome Outcome { get; }

    public ToolCompletionClassification CompletionClassification { get; }

    public string UserMessage { get; }



    /// <summary>Creates a successful result.</summary>

    public static ToolResult Succeeded(string message = "") =>
        new(ToolOutcome.Succeeded, ToolCompletionClassification.CompletedSuccessfully, message);

    /// <summary>Creates a successful result with accepted skipped work.</summary>
    public static ToolResult SucceededWithSkips(string message) =>
        new(ToolOutcome.Succeeded, ToolCompletionClassification.CompletedWithSkips, RequireMessage(message));

    /// <summary>Creates a result whose requested work made no changes.</summary>

    public static ToolResult NoChange(string message) =>
        new(ToolOutcome.NoChange, ToolCompletionClassification.NoWork, RequireMessage(message));



    /// <summary>Creates a cancelled result.</summary>

    public static ToolResult Cancelled(string message) =>
        new(ToolOutcome.Cancelled, ToolCompletionClassification.Cancelled, RequireMessage(message));



    /// <summary>Creates a result for rejected user input.</summary>

    public static ToolResult Rejected(string message) =>
        new(ToolOutcome.Rejected, ToolCompletionClassification.NoWork, RequireMessage(message));



    /// <summary>Creates a safe result for an unexpected failure.</summary>

    public static ToolResult UnexpectedFailure(string message) =>
        new(ToolOutcome.UnexpectedFailure, ToolCompletionClassification.Failed, RequireMessage(message));



    /// <summary>
    /// Every factory except Succeeded requires a message that is not null or whitespace.
    /// </summary>
    private static string RequireMessage(string message)

    {

        if (string.IsNullOrWhiteSpace(message))

        {

            throw new ArgumentException("A user-safe message is required.", nameof(message));

        }



        return message;

    }

}
