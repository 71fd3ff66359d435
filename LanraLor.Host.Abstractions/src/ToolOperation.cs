namespace LanraLor.Host.Abstractions;



/// <summary>Performs one operation using Host-managed services.</summary>

public delegate ToolResult ToolOperation(IToolExecutionContext context);
