/*
 * Sets up and owns the plugin's runtime inside AutoCAD. At creation it discovers modules from
 * bundle roots and builds a catalog from them, then wires a tool executor with entitlement checks,
 * settings and progress reporting, and builds the ribbon and compact toolbar models. The
 * processing-overlay and supplemental-graphics subsystems are optional and fail open: if
 * construction or startup throws, the error is logged and the subsystem is disposed and nulled,
 * while commands stay available. The caller first runs Create and then the Publish and Start
 * methods, and RibbonLifecycle re-runs EnsureRibbon when the palette set is created or a workspace
 * loads. Entitlements come from a signed-license validator wrapped by a marketplace session that
 * is polled on Idle, or from a deny-all validator when the trust key cannot be loaded.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using LanraLor.Host.Abstractions;
using LanraLor.Host.Core;
using LanraLor.Host.Core.Catalog;
using LanraLor.Host.Core.Discovery;
using LanraLor.Host.Core.Execution;
using LanraLor.Host.Core.Manifests;
using LanraLor.Host.Core.Ribbon;
using LanraLor.Host.Core.CompactToolbar;
using LanraLor.Host.Plugin.CompactToolbar;
using LanraLor.Host.Plugin.SupplementalGraphics;
using LanraLor.Host.Plugin.ProcessingOverlays;
using LanraLor.Host.Core.SupplementalGraphics;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using LanraLor.Host.Infrastructure.Licensing;
using LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;
using LanraLor.Host.Infrastructure.Logging;
using LanraLor.Host.Infrastructure.Settings;
using Microsoft.Extensions.Logging;
using Exception = System.Exception;

namespace LanraLor.Host.Plugin;

/// <summary>
/// Owns the logger factory and the entitlement validator's lifetime. The optional subsystems are
/// held in nullable, mutable fields so that a failure can drop them without stopping the runtime.
/// </summary>
internal sealed class HostRuntime : IDisposable
{
    /// <summary>
    /// Log delegates defined once and reused. Each has its own event id (2001 to 2006), so
    /// discovery, catalog, ribbon, license and overlay problems can be filtered apart in the logs.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> LogDiscoveryIssue =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(2001, "ModuleDiscoveryIssue"),
            "Module discovery issue: {Issue}");

    private static readonly Action<ILogger, string, Exception?> LogCatalogIssue =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(2002, "ModuleCatalogIssue"),
            "Module catalog issue: {Issue}");

    private static readonly Action<ILogger, Exception?> LogRibbonFailure =
        LoggerMessage.Define(
            LogLevel.Error,
            new EventId(2003, "RibbonSynchronizationFailed"),
            "LanraLor ribbon synchronization failed.");

    private static readonly Action<ILogger, Exception?> LogLicenseConfigurationFailure =
        LoggerMessage.Define(
            LogLevel.Error,
            new EventId(2004, "LicenseConfigurationInvalid"),
            "The installed trusted license public key is invalid; all entitlements remain denied.");

    private static readonly Action<ILogger, string, Exception?> LogSupplementalGraphicsFailure =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(2005, "SupplementalGraphicsUnavailable"),
            "Supplemental graphics failed open at {Stage}; LanraLor commands remain available.");

    private static readonly Action<ILogger, string, Exception?> LogProcessingOverlayFailure =
        LoggerMessage.Define<string>(
            LogLevel.Warning,
            new EventId(2006, "ProcessingOverlayUnavailable"),
            "Processing overlay failed open at {Stage}; LanraLor commands remain available.");

    /// <summary>
    /// Disposed last in Dispose, because the other components were built with loggers taken from
    /// it.
    /// </summary>
    private readonly BoundedFileLoggerFactory loggerFactory;
    private readonly ILogger logger;
    private readonly IHostServices services;
    private readonly HostRibbonAdapter ribbonAdapter;
    private readonly CompactToolbarModel compactToolbarModel;
    /// <summary>
    /// These three live or die together: StartSupplementalGraphics does nothing unless all three
    /// are non-null, and every failure path nulls all three.
    /// </summary>
    private SupplementalGraphicsPreferenceService? supplementalGraphicsPreferences;
    private SupplementalGraphicOverlayManager? supplementalGraphicsOverlay;
    private SupplementalGraphicsController? supplementalGraphicsController;
    private ProcessingOverlayManager? processingOverlayManager;
    private ProcessingOverlayLifecycleController? processingOverlayController;
    /// <summary>
    /// Guards PublishServices so the service bridges are published at most once per runtime.
    /// </summary>
    private bool published;
    /// <summary>
    /// Set through the object initializer in Create, not through the constructor. Dispose releases
    /// it first and nulls it.
    /// </summary>
    private IDisposable? entitlementLifetime;

    private HostRuntime(
        BoundedFileLoggerFactory loggerFactory,
        ILogger logger,
        IHostServices services,
        HostRibbonAdapter ribbonAdapter,
        CompactToolbarModel compactToolbarModel,
        SupplementalGraphicsPreferenceService? supplementalGraphicsPreferences,
        SupplementalGraphicOverlayManager? supplementalGraphicsOverlay,
        SupplementalGraphicsController? supplementalGraphicsController,
        ProcessingOverlayManager? processingOverlayManager,
        ProcessingOverlayLifecycleController? processingOverlayController)
    {
        this.loggerFactory = loggerFactory;
        this.logger = logger;
        this.services = services;
        this.ribbonAdapter = ribbonAdapter;
        this.compactToolbarModel = compactToolbarModel;
        this.supplementalGraphicsPreferences = supplementalGraphicsPreferences;
        this.supplementalGraphicsOverlay = supplementalGraphicsOverlay;
        this.supplementalGraphicsController = supplementalGraphicsController;
        this.processingOverlayManager = processingOverlayManager;
        this.processingOverlayController = processingOverlayController;
    }

    /// <summary>
    /// Builds in a fixed order: discovery, catalog, processing overlay, entitlement validator,
    /// executor, ribbon and toolbar models, supplemental graphics. Each later step depends on the
    /// catalog, and the executor needs the overlay manager. If any step outside the two fail-open
    /// blocks throws, the validator and logger factory are disposed and the exception is rethrown.
    /// </summary>
    public static HostRuntime Create()
    {
        string commonData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LanraLor");
        string localData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LanraLor");
        // Logs go under the local application data folder. The bounded factory receives 5L * 1024L
        // * 1024L = 5,242,880 bytes and a count of 5.
        var loggerFactory = new BoundedFileLoggerFactory(Path.Combine(localData, "Logs"), 5L * 1024L * 1024L, 5);
        ILogger logger = loggerFactory.CreateLogger("LanraLor.Host");
        // Declared outside the try so the outer catch can release the validator if a later step
        // throws.
        IDisposable? entitlementLifetime = null;

        try
        {
            ModuleDiscoveryResult discovery =
                new ApprovedRootModuleDiscovery(
                    new ProgramFilesBundleRootProvider(),
                    new PhysicalBundleFileSystem(),
                    new ModuleManifestParser()).Discover();
            // Discovery issues are only logged as code and path; they do not stop startup.
            foreach (DiscoveryIssue issue in discovery.Issues)
            {
                LogDiscoveryIssue(logger, issue.Code + ": " + issue.Path, null);
            }

            // Modules are checked against the host contract version and the Civil 3D release from
            // CurrentCivil3DRelease. Catalog issues are logged like discovery issues.
            ModuleCatalog catalog = new ModuleCatalogBuilder().Build(
                discovery.Modules,
                new ModuleCatalogContext(CurrentHostApiVersion(), CurrentCivil3DRelease()));
            foreach (CatalogIssue issue in catalog.Issues)
            {
                LogCatalogIssue(logger, issue.Code + ": " + issue.Identity, null);
            }

            ProcessingOverlayManager? processingOverlayManager = null;
            ProcessingOverlayLifecycleController? processingOverlayController = null;
            // Fail-open block: whatever part was built is disposed, both references become null,
            // and the executor then gets a progress factory without an overlay.
            try
            {
                ProcessingOverlayTelemetry processingOverlayTelemetry = new ProcessingOverlayTelemetry(logger);
                processingOverlayManager = new ProcessingOverlayManager(processingOverlayTelemetry);
                processingOverlayController = new ProcessingOverlayLifecycleController(
                    processingOverlayManager,
                    processingOverlayTelemetry);
            }
            catch (Exception exception)
            {
                // TryDispose accepts null and swallows exceptions, so this is safe whether
                // construction failed before or after the controller existed.
                TryDispose(processingOverlayController);
                TryDispose(processingOverlayManager);
                processingOverlayController = null;
                processingOverlayManager = null;
                TryLogProcessingOverlayFailure(logger, "construction", exception);
            }

            // May return the deny-all validator instead of throwing when the licensing trust
            // configuration cannot be read.
            IEntitlementValidator entitlementValidator = CreateEntitlementValidator(commonData, logger);
            entitlementLifetime = entitlementValidator as IDisposable;
            // The settings root is shared under common application data. processingOverlayManager
            // may be null here, which makes every lease report SceneOverlayProtocolVersion 0.
            var executor = new ToolExecutor(
                new ModuleCatalogExecutionRegistry(catalog),
                entitlementValidator,
                loggerFactory,
                new FileScopedSettingsStoreFactory(Path.Combine(commonData, "Settings")),
                new NativeExecutionProgressFactory(processingOverlayManager),
                new GuidCorrelationIdFactory(),
                new AutoCadToolResultPresenter());
            var versionInfo = new HostVersionInfo(
                typeof(HostRuntime).Assembly.GetName().Version ?? new Version(1, 0, 0, 0),
                CurrentHostApiVersion());
            var services = new HostServices(executor, versionInfo);
            var model = new RibbonModelBuilder().Build(catalog);
            var toolbarModel = CompactToolbarModelBuilder.Build(catalog);
            var preferences = new RibbonVisibilityPreferenceStore(
                Path.Combine(localData, "Settings", "ribbon-visibility.json"));

            SupplementalGraphicsPreferenceService? graphicsPreferences = null;
            SupplementalGraphicOverlayManager? graphicsOverlay = null;
            SupplementalGraphicsController? graphicsController = null;
            // Second fail-open block, built the same way as the processing overlay one. The
            // graphics catalog is derived from the same module catalog, and preferences are stored
            // in a per-user JSON file.
            try
            {
                var graphicsCatalog = SupplementalGraphicsCatalogBuilder.Build(catalog);
                graphicsPreferences = new SupplementalGraphicsPreferenceService(
                    new SupplementalGraphicsPreferenceStore(Path.Combine(
                        localData,
                        "Settings",
                        "supplemental-graphics.json")));
                var graphicsTelemetry = new SupplementalGraphicsTelemetry(logger);
                graphicsOverlay = new SupplementalGraphicOverlayManager(graphicsTelemetry);
                graphicsController = new SupplementalGraphicsController(
                    graphicsCatalog,
                    graphicsPreferences,
                    graphicsOverlay,
                    graphicsTelemetry);
            }
            catch (Exception exception)
            {
                TryDispose(graphicsController);
                TryDispose(graphicsOverlay);
                graphicsPreferences = null;
                graphicsOverlay = null;
                graphicsController = null;
                TryLogSupplementalGraphicsFailure(logger, "construction", exception);
            }

            // The constructor does not take the entitlement lifetime, so the object initializer
            // sets it after construction.
            return new HostRuntime(
                loggerFactory,
                logger,
                services,
                new HostRibbonAdapter(model, preferences),
                toolbarModel,
                graphicsPreferences,
                graphicsOverlay,
                graphicsController,
                processingOverlayManager,
                processingOverlayController)
            {
                entitlementLifetime = entitlementValidator as IDisposable
            };
        }
        catch
        {
            // Releases what Create owns so far, then rethrows so the caller sees why startup
            // failed.
            TryDispose(entitlementLifetime);
            loggerFactory.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Publishes the executor services and the toolbar model to their static bridges, only once.
    /// </summary>
    public void PublishServices()
    {
        if (!published)
        {
            HostServiceBridge.Publish(services);
            CompactToolbarCommandServices.Publish(compactToolbarModel);
            published = true;
        }
    }

    /// <summary>
    /// Copies the fields to locals and returns early when construction already dropped the
    /// subsystem. Command services are published only after controller.Start succeeds. Any startup
    /// failure logs at stage "startup", disposes the controller and overlay, and clears all three
    /// fields.
    /// </summary>
    public void StartSupplementalGraphics()
    {
        SupplementalGraphicsController? controller = supplementalGraphicsController;
        SupplementalGraphicsPreferenceService? preferences = supplementalGraphicsPreferences;
        SupplementalGraphicOverlayManager? overlay = supplementalGraphicsOverlay;
        if (controller is null || preferences is null || overlay is null)
        {
            return;
        }

        try
        {
            controller.Start();
            SupplementalGraphicsCommandServices.Publish(preferences, overlay);
        }
        catch (Exception exception)
        {
            TryLogSupplementalGraphicsFailure(logger, "startup", exception);
            TryDispose(controller);
            TryDispose(overlay);
            supplementalGraphicsController = null;
            supplementalGraphicsOverlay = null;
            supplementalGraphicsPreferences = null;
        }
    }

    /// <summary>
    /// Same fail-open pattern for the processing overlay. After a startup failure the fields are
    /// null, but a progress factory created earlier still holds its own reference to the manager.
    /// </summary>
    public void StartProcessingOverlays()
    {
        ProcessingOverlayLifecycleController? controller = processingOverlayController;
        if (controller is null)
        {
            return;
        }

        try
        {
            controller.Start();
        }
        catch (Exception exception)
        {
            TryLogProcessingOverlayFailure(logger, "startup", exception);
            TryDispose(controller);
            TryDispose(processingOverlayManager);
            processingOverlayController = null;
            processingOverlayManager = null;
        }
    }

    /// <summary>
    /// Called through RibbonLifecycle, which sends any exception from here to RecordRibbonFailure.
    /// </summary>
    public void EnsureRibbon()
    {
        ribbonAdapter.EnsurePresent();
    }

    public void RecordRibbonFailure(Exception exception)
    {
        LogRibbonFailure(logger, exception);
    }

    /// <summary>
    /// Disposes the entitlement validator first, which unsubscribes its Idle handler. Next it
    /// clears the toolbar and graphics command bridges, then disposes the controllers before their
    /// managers, and the logger factory last. Each step uses TryDispose, so one failing component
    /// does not stop the rest of teardown.
    /// </summary>
    public void Dispose()
    {
        TryDispose(entitlementLifetime);
        entitlementLifetime = null;

        CompactToolbarCommandServices.Clear(compactToolbarModel);
        SupplementalGraphicsPreferenceService? preferences = supplementalGraphicsPreferences;
        if (preferences is not null)
        {
            // The graphics bridge is cleared by the preferences instance it was published with, so
            // this runs only when that instance still exists.
            SupplementalGraphicsCommandServices.Clear(preferences);
        }

        TryDispose(supplementalGraphicsController);
        supplementalGraphicsController = null;
        TryDispose(supplementalGraphicsOverlay);
        supplementalGraphicsOverlay = null;
        supplementalGraphicsPreferences = null;
        TryDispose(processingOverlayController);
        processingOverlayController = null;
        TryDispose(processingOverlayManager);
        processingOverlayManager = null;

        loggerFactory.Dispose();
    }

    /// <summary>
    /// Swallows every exception from Dispose, so cleanup paths never throw.
    /// </summary>
    private static void TryDispose(IDisposable? disposable)
    {
        try
        {
            disposable?.Dispose();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Logging is wrapped too, so a failing logger cannot break the fail-open path that called it.
    /// </summary>
    private static void TryLogSupplementalGraphicsFailure(
        ILogger logger,
        string stage,
        Exception exception)
    {
        try
        {
            LogSupplementalGraphicsFailure(logger, stage, exception);
        }
        catch (Exception)
        {
        }
    }

    private static void TryLogProcessingOverlayFailure(
        ILogger logger,
        string stage,
        Exception exception)
    {
        try
        {
            LogProcessingOverlayFailure(logger, stage, exception);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Built from the contract's supported major and current minor versions. The catalog check and
    /// the published version info both use it.
    /// </summary>
    private static Version CurrentHostApiVersion()
    {
        return new Version(HostContract.SupportedMajor, HostContract.CurrentMinor);
    }

    /// <summary>
    /// The trust key path is resolved one directory above the assembly folder. For example, an
    /// assembly in X\bin gives X\Licensing\trusted-public-key.json; with no parent, the assembly
    /// folder itself is used. Only IO, access, cryptographic and invalid-data exceptions lead to
    /// deny-all; any other exception type propagates out of Create.
    /// </summary>
    private static IEntitlementValidator CreateEntitlementValidator(
        string commonData,
        ILogger logger)
    {
        string assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
            ?? string.Empty;
        string anchorPath = Path.Combine(
            Directory.GetParent(assemblyDirectory)?.FullName ?? assemblyDirectory,
            "Licensing",
            "trusted-public-key.json");

        try
        {
            RSAParameters anchor = TrustedPublicKeyFileLoader.Load(anchorPath);
            // The key loaded from disk must match the anchor built into the binary before a
            // license validator is created with it.
            EmbeddedTrustAnchor.AssertMatches(anchor);

            return new MarketplaceEntitlementValidator(new SignedLicenseValidator(
                new DirectoryLicenseFileStore(Path.Combine(commonData, "Licensing")),
                anchor,
                OfflineLicenseState.ForCurrentUser(),
                () => DateTimeOffset.UtcNow,
                message => Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                    Environment.NewLine + message)));
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is CryptographicException ||
            exception is InvalidDataException)
        {
            LogLicenseConfigurationFailure(logger, exception);
            return new DenyAllEntitlementValidator(
                "The LanraLor licensing trust configuration is unavailable. Repair the Host and try again.");
        }
    }

    /// <summary>
    /// The catalog is always built against Civil 3D 2024.
    /// </summary>
    private static Civil3DRelease CurrentCivil3DRelease()
    {
        return Civil3DRelease.Civil3D2024;
    }
}

/// <summary>
/// Denies every request with the same recovery message, whatever the entitlement id, product or
/// version.
/// </summary>
internal sealed class DenyAllEntitlementValidator : IEntitlementValidator
{
    private readonly string recoveryMessage;

    public DenyAllEntitlementValidator(string recoveryMessage)
    {
        this.recoveryMessage = recoveryMessage;
    }

    public EntitlementDecision Validate(
        string entitlementId,
        string productDisplayName,
        Version moduleVersion)
    {
        return EntitlementDecision.Denied(recoveryMessage);
    }
}

/// <summary>
/// Version pair published to modules; both values are required and null throws.
/// </summary>
internal sealed class HostVersionInfo : IHostVersionInfo
{
    public HostVersionInfo(Version productVersion, Version contractVersion)
    {
        ProductVersion = productVersion ?? throw new ArgumentNullException("productVersion");
        ContractVersion = contractVersion ?? throw new ArgumentNullException("contractVersion");
    }

    public Version ProductVersion { get; }

    public Version ContractVersion { get; }
}


/// <summary>
/// Combines a direct license validator with a marketplace session. The session gets the current
/// online identity at construction and is then refreshed and pumped from AutoCAD's Idle event at
/// most once per second.
/// </summary>
internal sealed class MarketplaceEntitlementValidator : IEntitlementValidator, IDisposable
{
    /// <summary>
    /// Redirects are disabled. The client is owned here and disposed after the session that uses
    /// it.
    /// </summary>
    private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
    /// <summary>
    /// Monotonic clock for the Idle throttle; nextIdle is a threshold in its elapsed milliseconds.
    /// </summary>
    private readonly Stopwatch cadence = Stopwatch.StartNew();
    private readonly MarketplaceCompositeValidator composite;
    private readonly MarketplaceEntitlementSession session;
    private long nextIdle;
    private bool disposed;

    public MarketplaceEntitlementValidator(IEntitlementValidator direct)
    {
        // Lease files are stored per user under LanraLor\Marketplace. The session uses UTC time
        // and Present for user messages.
        session = new MarketplaceEntitlementSession(new MarketplaceLeaseStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanraLor", "Marketplace")), new AutodeskMarketplaceHttpClient(http), () => DateTimeOffset.UtcNow, Present);
        composite = new MarketplaceCompositeValidator(direct, session, ReadIdentity);
        // Observes the identity before subscribing to Idle, so the session knows the current user
        // before the first Validate.
        Observe();
        Application.Idle += OnIdle;
    }

    public EntitlementDecision Validate(string entitlementId, string productDisplayName, Version moduleVersion)
    {
        return composite.Validate(entitlementId, productDisplayName, moduleVersion);
    }

    private void Observe()
    {
        session.ObserveIdentity(ReadIdentity());
    }

    /// <summary>
    /// Returns an empty string when the ONLINEUSERID system variable is null or cannot be read.
    /// </summary>
    private static string ReadIdentity()
    {
        try
        {
            return Convert.ToString(Application.GetSystemVariable("ONLINEUSERID"), CultureInfo.InvariantCulture) ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs at most once per 1000 ms of stopwatch time. For example, a pump at 1200 ms sets
    /// nextIdle to 2200, so Idle at 1900 returns and Idle at 2500 runs and sets 3500. Exceptions
    /// are swallowed so the handler never throws into the host's Idle loop.
    /// </summary>
    private void OnIdle(object sender, EventArgs args)
    {
        if (disposed || cadence.ElapsedMilliseconds < nextIdle)
        {
            return;
        }

        nextIdle = cadence.ElapsedMilliseconds + 1000L;
        try
        {
            Observe();
            session.Pump();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Wraps the message in newlines on the active command line and ignores any failure.
    /// </summary>
    private static void Present(string message)
    {
        try
        {
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(
                "\n" + message + "\n");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Idempotent. Unsubscribes from Idle before disposing the session and HTTP client, and OnIdle
    /// also checks disposed for a handler already in flight.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        Application.Idle -= OnIdle;
        session.Dispose();
        http.Dispose();
    }
}

/// <summary>
/// Creates one lease per tool run, all sharing the optional overlay manager passed in at
/// construction.
/// </summary>
internal sealed class NativeExecutionProgressFactory : IExecutionProgressFactory
{
    private readonly ProcessingOverlayManager? processingOverlay;

    internal NativeExecutionProgressFactory(ProcessingOverlayManager? processingOverlay = null)
    {
        this.processingOverlay = processingOverlay;
    }

    public IExecutionProgressLease Create(
        string moduleId,
        string toolId,
        string correlationId)
    {
        return new NativeExecutionProgressLease(moduleId, toolId, correlationId, processingOverlay);
    }
}

/// <summary>
/// Maps a tool's progress updates onto an AutoCAD ProgressMeter and, when possible, an on-screen
/// processing overlay. It also turns a user break into cancellation, and when disposed it cancels
/// an overlay that was shown but never completed.
/// </summary>
internal sealed class NativeExecutionProgressLease : IExecutionProgressLease, IOperationProgress
{
    /// <summary>
    /// One tenth of a second expressed in Stopwatch ticks, used as the minimum gap between accepted
    /// meter updates.
    /// </summary>
    private static readonly long MinimumReportTicks = Stopwatch.Frequency / 10L;

    private readonly string moduleId;
    private readonly string toolId;
    private readonly string correlationId;
    private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
    private readonly ProcessingOverlayManager? processingOverlay;
    private string stage = string.Empty;
    private ProgressMeter? meter;
    private int totalUnits;
    private int meteredUnits;
    private long lastReportTicks;
    private bool disposed;
    private bool overlayPublished;
    private bool overlayUnavailable;
    private bool completionReported;

    internal NativeExecutionProgressLease(
        string moduleId,
        string toolId,
        string correlationId,
        ProcessingOverlayManager? processingOverlay)
    {
        this.moduleId = moduleId ?? string.Empty;
        this.toolId = toolId ?? string.Empty;
        this.correlationId = correlationId ?? string.Empty;
        this.processingOverlay = processingOverlay;
    }

    public IOperationProgress Progress => this;

    public CancellationToken CancellationToken => cancellation.Token;

    /// <summary>
    /// Reports 1 only while an overlay manager exists and the lease is not disposed.
    /// </summary>
    public int SceneOverlayProtocolVersion =>
        processingOverlay is not null && !disposed ? 1 : 0;

    public bool IsSceneOverlayVisible => overlayPublished && !overlayUnavailable && !disposed;

    /// <summary>
    /// Rejects null and reports after disposal, and polls for a user break first, which can throw
    /// OperationCanceledException before any work. Overlay publishing runs before the throttle, so
    /// even throttled updates still reach the overlay.
    /// </summary>
    public void Report(OperationProgressUpdate update)
    {
        if (update is null)
        {
            throw new ArgumentNullException("update");
        }

        ThrowIfDisposed();
        PollCancellation();

        // A false result or exception from Publish marks the overlay unavailable for the rest of
        // this lease. overlayPublished follows the IsVisible flag of the last accepted snapshot.
        if (update.ProcessingOverlay is not null && processingOverlay is not null && !overlayUnavailable)
        {
            try
            {
                if (processingOverlay.Publish(
                    moduleId,
                    toolId,
                    correlationId,
                    update.ProcessingOverlay))
                {
                    overlayPublished = update.ProcessingOverlay.IsVisible;
                }
                else
                {
                    overlayUnavailable = true;
                }
            }
            catch (Exception)
            {
                overlayUnavailable = true;
            }
        }

        // The first update, a zero-completed update and a completed-equals-total update always
        // pass; any other update within 100 ms of the last accepted one is dropped. For example, 3
        // of 10 arriving 50 ms later is dropped, but 10 of 10 is not.
        long now = Stopwatch.GetTimestamp();
        if (update.CompletedUnits != 0 &&
            update.CompletedUnits != update.TotalUnits &&
            lastReportTicks != 0L &&
            now - lastReportTicks < MinimumReportTicks)
        {
            return;
        }

        lastReportTicks = now;
        // A new stage or total restarts the meter. Totals are normalised with Math.Max(1, ...), so
        // 0 or a negative total is treated as 1.
        if (!string.Equals(stage, update.Stage, StringComparison.Ordinal) ||
            totalUnits != Math.Max(1, update.TotalUnits))
        {
            ResetMeter(update);
        }

        // ProgressMeter only steps forward, so the meter advances one call per unit. From 3
        // metered to 7 completed gives 4 calls. Completed values above the total are clamped, and
        // backward values do nothing.
        int completedUnits = Math.Min(update.CompletedUnits, totalUnits);
        while (meter is not null && meteredUnits < completedUnits)
        {
            meter.MeterProgress();
            meteredUnits++;
        }
    }

    /// <summary>
    /// Runs once per lease and is ignored after disposal. It forwards the result only when the last
    /// accepted overlay snapshot was visible.
    /// </summary>
    public void Complete(ToolResult result)
    {
        if (result is null)
        {
            throw new ArgumentNullException("result");
        }

        if (disposed || completionReported)
        {
            return;
        }

        completionReported = true;
        if (!overlayPublished || processingOverlay is null)
        {
            return;
        }

        try
        {
            processingOverlay.Complete(correlationId, result);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// An overlay still shown without a completion is cancelled with the reason
    /// "progress-lease-dispose". The meter is stopped and the token source released.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        if (overlayPublished && !completionReported && processingOverlay is not null)
        {
            try
            {
                processingOverlay.Cancel(correlationId, "progress-lease-dispose");
            }
            catch (Exception)
            {
            }
        }

        meter?.Stop();
        meter = null;
        cancellation.Dispose();
        disposed = true;
    }

    /// <summary>
    /// Once a break cancels the source, it stays cancelled, so every later Report call also throws.
    /// </summary>
    private void PollCancellation()
    {
        if (HostApplicationServices.Current.UserBreak())
        {
            cancellation.Cancel();
        }

        cancellation.Token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Stops any previous meter and starts a new one labelled with the message, or with the stage
    /// when the message is blank.
    /// </summary>
    private void ResetMeter(OperationProgressUpdate update)
    {
        meter?.Stop();
        stage = update.Stage;
        totalUnits = Math.Max(1, update.TotalUnits);
        meteredUnits = 0;
        meter = new ProgressMeter();
        meter.Start(string.IsNullOrWhiteSpace(update.Message) ? update.Stage : update.Message);
        meter.SetLimit(totalUnits);
    }

    private void ThrowIfDisposed()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }
    }
}

/// <summary>
/// Loads ribbon icons from .xaml or .png files. Any other extension or any failure returns null
/// rather than throwing.
/// </summary>
internal static class RibbonImageLoader
{
    public static System.Windows.Media.ImageSource? TryLoad(string path)
    {
        try
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(
                extension,
                ".xaml",
                StringComparison.OrdinalIgnoreCase))
            {
                using (Stream stream = File.OpenRead(path))
                {
                    // The XAML root must itself be an ImageSource, otherwise the result is null.
                    // It is frozen so it can be shared across threads.
                    var image = XamlReader.Load(stream) as
                        System.Windows.Media.ImageSource;
                    image?.Freeze();
                    return image;
                }
            }

            if (string.Equals(
                extension,
                ".png",
                StringComparison.OrdinalIgnoreCase))
            {
                using (Stream stream = File.OpenRead(path))
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the image stays valid
                    // after the using block closes the file.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }

            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// Keeps the ribbon present across palette-set creation and workspace loads. Ribbon failures go to
/// the recordFailure callback instead of escaping into AutoCAD events.
/// </summary>
internal sealed class RibbonLifecycle : IDisposable
{
    private readonly Action ensureRibbon;
    private readonly Action<Exception> recordFailure;
    private RibbonPaletteSet? paletteSet;
    private bool started;

    public RibbonLifecycle(
        Action ensureRibbon,
        Action<Exception> recordFailure)
    {
        this.ensureRibbon = ensureRibbon ?? throw new ArgumentNullException("ensureRibbon");
        this.recordFailure =
            recordFailure ?? throw new ArgumentNullException("recordFailure");
    }

    /// <summary>
    /// started is set before the try so that Dispose does real cleanup if subscribing or attaching
    /// throws, after which the exception is rethrown. The current palette set may be null when the
    /// ribbon does not exist yet, in which case the creation event attaches it later.
    /// </summary>
    public void Start()
    {
        if (started)
        {
            return;
        }

        started = true;
        try
        {
            RibbonServices.RibbonPaletteSetCreated += OnRibbonPaletteSetCreated;
            AttachTo(RibbonServices.RibbonPaletteSet);
            EnsureRibbon();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Removes both subscriptions and allows Start to run again.
    /// </summary>
    public void Dispose()
    {
        if (!started)
        {
            return;
        }

        RibbonServices.RibbonPaletteSetCreated -= OnRibbonPaletteSetCreated;
        AttachTo(null);
        started = false;
    }

    private void OnRibbonPaletteSetCreated(object sender, EventArgs eventArgs)
    {
        AttachTo(RibbonServices.RibbonPaletteSet);
        EnsureRibbon();
    }

    private void OnWorkspaceLoaded(object sender, EventArgs eventArgs)
    {
        EnsureRibbon();
    }

    /// <summary>
    /// Moves the WorkspaceLoaded subscription to the new palette set. Passing the same instance
    /// again is a no-op, which avoids a double subscription.
    /// </summary>
    private void AttachTo(RibbonPaletteSet? current)
    {
        if (ReferenceEquals(paletteSet, current))
        {
            return;
        }

        if (paletteSet is not null)
        {
            paletteSet.WorkspaceLoaded -= OnWorkspaceLoaded;
        }

        paletteSet = current;
        if (paletteSet is not null)
        {
            paletteSet.WorkspaceLoaded += OnWorkspaceLoaded;
        }
    }

    /// <summary>
    /// Sends exceptions to recordFailure, so a ribbon error never propagates from Start or from the
    /// event handlers.
    /// </summary>
    private void EnsureRibbon()
    {
        try
        {
            ensureRibbon();
        }
        catch (Exception exception)
        {
            recordFailure(exception);
        }
    }
}
