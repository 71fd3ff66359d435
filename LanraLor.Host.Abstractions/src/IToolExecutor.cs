namespace LanraLor.Host.Abstractions;



/// <summary>Executes registered tools.</summary>

public interface IToolExecutor

{

    /// <summary>

    /// Executes a tool by module and tool identifier.

    /// </summary>

    ToolResult Execute(

        string moduleId,

        string toolId,

        ToolOperation operation);

}
