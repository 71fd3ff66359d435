using System;
using System.Threading;
using System.Threading.Tasks;

namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

/// <summary>
/// Isolates the host Autodesk user identity reading from the portable licensing core.
/// </summary>
public interface IAutodeskUserIdentitySource
{
    /// <summary>
    /// Gets the current Autodesk user identity observation.
    /// </summary>
    AutodeskUserIdentityObservation GetCurrent();
}

/// <summary>
/// Calls the Autodesk Marketplace licensing service.
/// </summary>
public interface IAutodeskMarketplaceClient
{
    /// <summary>
    /// Checks an Autodesk Marketplace license for the explicit Autodesk user and app identifiers under a hard timeout.
    /// </summary>
    Task<AutodeskMarketplaceServiceResult> CheckAsync(
        string userId,
        string appId,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}

/// <summary>
/// Stores a Marketplace lease per installation binding.
/// </summary>
public interface IMarketplaceLeaseStore
{
    /// <summary>
    /// Applies an update to the lease stored for the given binding.
    /// </summary>
    bool TryUpdate(string binding, Action<MarketplaceLease> update);
}
