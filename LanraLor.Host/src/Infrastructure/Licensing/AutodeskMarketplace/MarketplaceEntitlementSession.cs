/*
 * Decides Marketplace grants from persisted per-entitlement leases without blocking on the
 * network. Validate finds or creates a Slot for the entitlement and updates its lease inside the
 * store's lock. It folds in any finished background check, decides grant or denial and may start a
 * new check, whose Completion is read on a later Validate or Pump. ObserveIdentity, the generation
 * counter and the set of pending invalidations keep results for a previous account from being
 * applied, and Validate refuses while invalidations are unsaved. Fields such as slots, account and
 * generation have no locking; only the lease file is locked, by the store.
 */
namespace LanraLor.Host.Infrastructure.Licensing.AutodeskMarketplace;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanraLor.Host.Core.Execution;

public sealed class MarketplaceEntitlementSession : IDisposable
{
    public const string Policy = "marketplace-v1-24h-30d-7d-r1";

    /// <summary>
    /// The backoff after failed checks is indexed by the failure count: 0 gives 1 minute, 1 gives
    /// 5, 2 gives 15, and 3 or more gives 60.
    /// </summary>
    private static readonly int[] RetryMinutes = { 1, 5, 15, 60 };
    private readonly IMarketplaceLeaseStore store;
    private readonly IAutodeskMarketplaceClient client;
    private readonly Func<DateTimeOffset> clock;
    private readonly Action<string> status;
    /// <summary>
    /// Keyed by entitlement ID for the current account only; cleared whenever the account changes
    /// or the session is disposed.
    /// </summary>
    private readonly Dictionary<string, Slot> slots = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds bindings whose leases must be invalidated on disk; an entry is removed only after the
    /// store reports a successful update.
    /// </summary>
    private readonly HashSet<string> invalidations = new(StringComparer.Ordinal);
    private string account = string.Empty;
    /// <summary>
    /// Incremented on account change and on dispose; a Completion stamped with an older value is
    /// discarded.
    /// </summary>
    private long generation;
    private bool disposed;
    private bool identityObserved;

    /// <summary>
    /// Maps an entitlement ID and major version to an app ID; any other pair gives null, which
    /// Validate turns into a denial.
    /// </summary>
    public static string? AppId(string entitlement, int major)
    {
        return major == 1 && string.Equals(entitlement, "et.surface-tools.v1", StringComparison.Ordinal)
            ? "YOUR_SURFACE_TOOLS_MARKETPLACE_APP_ID"
            : major == 1 && string.Equals(entitlement, "et.sean.v1", StringComparison.Ordinal)
                ? "YOUR_SEAN_MARKETPLACE_APP_ID"
                : null;
    }

    public MarketplaceEntitlementSession(
        IMarketplaceLeaseStore store,
        IAutodeskMarketplaceClient client,
        Func<DateTimeOffset> clock,
        Action<string> status)
    {
        this.store = store;
        this.client = client;
        this.clock = clock;
        this.status = status;
    }

    public void ObserveIdentity(string userId)
    {
        if (disposed)
        {
            return;
        }

        // A null becomes empty, and an empty account makes Validate deny until a user is observed.
        userId = (userId ?? string.Empty).Trim();
        if (account != userId)
        {
            generation++;
            // On any change after the first observation, the leases of both the old and the new
            // account for both entitlements are queued, even those without a slot here; the
            // binding built here must match the format Validate uses.
            if (identityObserved)
            {
                foreach (var previous in new[] { account, userId })
                {
                    if (previous.Length > 0)
                    {
                        foreach (var entitlement in new[] { "et.surface-tools.v1", "et.sean.v1" })
                        {
                            invalidations.Add(Policy + "|" + previous + "|" + AppId(entitlement, 1) + "|" + entitlement + "|1");
                        }
                    }
                }
            }

            // Existing slots are queued for invalidation and their in-flight checks cancelled, so
            // no result for the old account is folded in.
            foreach (var slot in slots.Values)
            {
                invalidations.Add(slot.Binding);
                slot.Cancel();
            }
            slots.Clear();
            account = userId;
        }

        identityObserved = true;
        // Every call retries the queued invalidations; a failed store update keeps its binding
        // queued, so Validate keeps answering busy. Iterating a copy allows removal during the
        // loop.
        foreach (var binding in invalidations.ToArray())
        {
            _ = store.TryUpdate(binding, lease =>
            {
                lease.Invalidate();
            }) && invalidations.Remove(binding);
        }
    }

    public EntitlementDecision Validate(string entitlementId, Version version, bool retry = false)
    {
        var app = AppId(entitlementId, version.Major);
        if (disposed || app == null)
        {
            return EntitlementDecision.Denied("This product version has no Marketplace entitlement mapping.");
        }
        if (account.Length == 0)
        {
            return EntitlementDecision.Denied("Sign in to Autodesk with the account that purchased this product, then retry.");
        }

        // Never issue or reuse a remote request until identity invalidation is durable and acknowledged.
        if (invalidations.Count > 0)
        {
            return EntitlementDecision.Denied("Marketplace state is busy. Retry shortly.");
        }
        // Slots are created lazily; the binding ties the lease file to policy, account, app ID and
        // entitlement, so a new account gets separate leases.
        if (!slots.TryGetValue(entitlementId, out var slot))
        {
            slot = new Slot(Policy + "|" + account + "|" + app + "|" + entitlementId + "|1");
            slots.Add(entitlementId, slot);
        }

        // The clock is read once, so every check inside the update sees the same instant.
        var now = clock();
        var granted = false;
        var warn = false;
        var activated = false;
        var needsRequest = false;
        var revision = string.Empty;
        // The callback runs under the store's file lock on the loaded lease, or on a new lease
        // that requires online verification, and reports back through the captured locals.
        if (!store.TryUpdate(slot.Binding, lease =>
            {
                // クロックが逆行した場合はライセンスを無効化します
                var backward = lease.HighWater - now > TimeSpan.FromMinutes(5);
                // With HighWater at 12:00 and now at 11:50 the clock has gone back 10 minutes; a
                // lease that already requires online verification is left as is, keeping its
                // revision.
                if (backward && !lease.RequiresOnline)
                {
                    lease.Invalidate();
                }
                
                // HighWater never decreases: with HighWater 12:00 and now 11:58, effective stays
                // 12:00 and, at 2 minutes behind, the check is not treated as backward.
                var effective = now > lease.HighWater ? now : lease.HighWater;
                lease.HighWater = effective;
                
                if (slot.Request != null && slot.Request.IsCompleted)
                {
                    // IsCompleted holds, so GetResult does not block here.
                    var completed = slot.Request.GetAwaiter().GetResult();
                    slot.Finish();
                    
                    // A result is used only if it belongs to the current account generation and
                    // the lease revision has not changed since the check started.
                    if (completed.Generation == generation && completed.Revision == lease.Revision)
                    {
                        // 有効なレスポンスのみを受け入れて、有効期限を更新する
                        if (completed.Status == AutodeskMarketplaceServiceStatus.Entitled && !backward &&
                            completed.At <= now && now - completed.At <= TimeSpan.FromSeconds(30))
                        {
                            // A result must be at most 30 seconds old and not from the future: a
                            // completion at 12:00:00 read at 12:00:40 fails this test.
                            lease.Verified = completed.At;
                            lease.RequiresOnline = false;
                            // A new revision makes any other in-flight completion carrying the old
                            // revision stale.
                            lease.Revision = Guid.NewGuid().ToString("N");
                            slot.Failures = 0;
                            // After a successful verification, the next routine check falls due 24
                            // hours after the effective time.
                            slot.Next = effective + TimeSpan.FromHours(24);
                            activated = true;
                        }
                        else
                        {
                            // 接続障害以外のエラーではリースを無効化し、失敗回数に応じて再試行を遅らせます
                            if (!IsOutage(completed.Status))
                            {
                                lease.Invalidate();
                            }
                            
                            // The post-increment uses the count before this failure: the first
                            // failure waits 1 minute, and the fourth and later failures wait 60.
                            slot.Next = effective + TimeSpan.FromMinutes(RetryMinutes[Math.Min(slot.Failures++, RetryMinutes.Length - 1)]);
                        }
                    }
                    else
                    {
                        // A stale result adds no backoff, so a fresh check may start right away.
                        slot.Next = effective;
                    }
                }
                
                // 現在のリースの有効性を確認する
                granted = !backward && !lease.RequiresOnline && lease.Verified.HasValue && lease.Verified.Value <= effective && effective < lease.Verified.Value + TimeSpan.FromDays(30);
                
                // Warns after day 23 of the 30-day window, when fewer than seven days remain, and
                // at most once per day: a lease verified on day 0 warns at day 23.5 and again no
                // earlier than day 24.5.
                if (granted && effective > lease.Verified!.Value + TimeSpan.FromDays(23) &&
                    (!lease.LastWarning.HasValue || effective >= lease.LastWarning.Value + TimeSpan.FromDays(1)))
                {
                    warn = true;
                    lease.LastWarning = effective;
                }
                
                // 有効でない場合はサーバー通信を割り当てます
                needsRequest = slot.Request == null && !backward &&
                    (retry || effective >= slot.Next) &&
                    (!granted || effective >= lease.Verified!.Value + TimeSpan.FromHours(24));
                
                // The revision is captured so the background check can be matched to this lease
                // state when it completes.
                revision = lease.Revision;
            }))
        {
            // A failed store update queues the binding, which keeps Validate busy until
            // ObserveIdentity persists the invalidation, and cancels any in-flight check.
            invalidations.Add(slot.Binding);
            slot.Cancel();
            return EntitlementDecision.Denied("Marketplace activation state is unavailable. Retry or repair user permissions.");
        }

        // Status callbacks run outside the store update, after the lease has been written.
        if (warn)
        {
            status("Marketplace offline allowance has fewer than seven days remaining. Reconnect to verify your purchase.");
        }
        if (activated)
        {
            status("Autodesk purchase verified. Retry your command when ready.");
        }

        if (needsRequest)
        {
            // Account and generation are captured now, so a later identity change cannot alter the
            // request or the stamp on its result.
            var capturedAccount = account;
            var capturedGeneration = generation;
            slot.Cancellation = new CancellationTokenSource();
            var cancellation = slot.Cancellation.Token;

            // The task is not awaited; its Completion is folded in by a later Validate or Pump.
            slot.Request = Task.Run(async () =>
            {
                AutodeskMarketplaceServiceStatus status;
                try
                {
                    // The 10-second timeout lies within the client's accepted range of up to one
                    // minute.
                    var result = await client.CheckAsync(capturedAccount, app!, TimeSpan.FromSeconds(10), cancellation).ConfigureAwait(false);
                    status = result.Status;
                }
                catch (OperationCanceledException)
                {
                    status = AutodeskMarketplaceServiceStatus.Timeout;
                }
                catch (Exception)
                {
                    status = AutodeskMarketplaceServiceStatus.UnexpectedResponse;
                }
                
                // At is stamped after the call returns, which is the time the 30-second freshness
                // check compares with now.
                return new Completion(capturedGeneration, revision, status, clock());
            });
        }

        // The decision reflects the lease before any check started here, so a first activation is
        // denied until a later call reads the result.
        return granted
            ? EntitlementDecision.Granted()
            : EntitlementDecision.Denied("Checking Autodesk purchase. Initial activation or renewal requires internet access and the purchasing Autodesk account. Retry when verification completes.");
    }

    /// <summary>
    /// Re-runs Validate for every known slot so finished checks are folded in and renewals are
    /// scheduled without a user command; lookups use major version 1.
    /// </summary>
    public void Pump()
    {
        if (disposed)
        {
            return;
        }

        foreach (var entitlement in slots.Keys.ToArray())
        {
            _ = Validate(entitlement, new Version(1, 0));
        }
    }

    /// <summary>
    /// Completes when every check in flight has finished.
    /// </summary>
    internal Task PendingChecks => Task.WhenAll(slots.Values.Where(s => s.Request is not null).Select(s => s.Request!));

    /// <summary>
    /// Incrementing the generation discards late results; afterwards Validate denies, and
    /// ObserveIdentity and Pump return at once.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        generation++;
        foreach (var slot in slots.Values)
        {
            slot.Cancel();
        }
        slots.Clear();
    }

    /// <summary>
    /// Outage statuses leave the lease intact and only delay the next check; every other failure
    /// also invalidates the lease.
    /// </summary>
    private static bool IsOutage(AutodeskMarketplaceServiceStatus status)
    {
        return status is AutodeskMarketplaceServiceStatus.NetworkUnavailable
            or AutodeskMarketplaceServiceStatus.Timeout
            or AutodeskMarketplaceServiceStatus.ServiceUnavailable;
    }

    /// <summary>
    /// Holds the in-memory state of one entitlement; Next starts at DateTimeOffset.MinValue, so the
    /// first check is due at once.
    /// </summary>
    private sealed class Slot
    {
        public Slot(string binding)
        {
            Binding = binding;
        }

        public string Binding { get; }
        public Task<Completion>? Request { get; set; }
        public CancellationTokenSource? Cancellation { get; set; }
        public int Failures { get; set; }
        public DateTimeOffset Next { get; set; }

        /// <summary>
        /// Detaches the request and disposes its token source without cancelling it.
        /// </summary>
        public void Finish()
        {
            Request = null;
            Cancellation?.Dispose();
            Cancellation = null;
        }

        public void Cancel()
        {
            Cancellation?.Cancel();
            Finish();
        }
    }

    /// <summary>
    /// Holds the result of one background check, tagged with the generation and lease revision it
    /// was started under.
    /// </summary>
    private sealed class Completion
    {
        public Completion(long generation, string revision, AutodeskMarketplaceServiceStatus status, DateTimeOffset at)
        {
            Generation = generation;
            Revision = revision;
            Status = status;
            At = at;
        }

        public long Generation { get; }
        public string Revision { get; }
        public AutodeskMarketplaceServiceStatus Status { get; }
        public DateTimeOffset At { get; }
    }
}
