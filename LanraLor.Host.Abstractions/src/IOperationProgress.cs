namespace LanraLor.Host.Abstractions;



/// <summary>Receives operation progress without revealing user interface types.</summary>

public interface IOperationProgress

{

    /// <summary>Reports an ordered progress update.</summary>

    void Report(OperationProgressUpdate update);

}
