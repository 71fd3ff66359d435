namespace LanraLor.Host.Abstractions;



/// <summary>Describes the user-visible outcome of a tool operation.</summary>

public enum ToolOutcome

{

    /// <summary>
    /// Both Succeeded factories use this outcome; classification tells them apart.
    /// </summary>
    Succeeded,

    NoChange,

    Cancelled,

    Rejected,

    UnexpectedFailure

}
