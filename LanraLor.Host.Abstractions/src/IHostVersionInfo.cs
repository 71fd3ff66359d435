namespace LanraLor.Host.Abstractions;



/// <summary>Describes the Host product release and module contract versions.</summary>

public interface IHostVersionInfo

{

    /// <summary>Gets the exact shared LanraLor product and module release version.</summary>

    System.Version ProductVersion { get; }



    /// <summary>Gets the module API contract version.</summary>

    System.Version ContractVersion { get; }

}
