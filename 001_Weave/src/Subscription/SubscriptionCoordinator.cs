/*
 * Keeps the current subscription snapshot. It starts from the cached copy and then refreshes it
 * from the service. Every change goes through Update, which sets Current and raises Changed. Only
 * snapshots built from a successful fetch are saved to the cache; a failure keeps the previous
 * entitlements and records the error message. Purchase and restore refresh afterwards and answer
 * by checking the Subscribed entitlement again.
 */
namespace Weave.Subscription;

public class SubscriptionCoordinator(ISubscriptionService service, ISubscriptionCache cache) : ISubscriptionCoordinator
{
    public SubscriptionSnapshot Current { get; private set; } = SubscriptionSnapshot.Empty;

    public event EventHandler<SubscriptionSnapshot>? Changed;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        // The cached snapshot is published first, so listeners have a state before the network
        // call finishes or fails.
        Update(cache.Load());
        await RefreshAsync(ct);
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            var entitlements = await service.GetActiveEntitlementsAsync(ct);
            // Update returns the snapshot it published, so the cache receives exactly what
            // listeners were given.
            cache.Save(Update(new SubscriptionSnapshot(entitlements)));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is excluded from this catch and propagates, leaving Current untouched.
            // Other failures copy the current snapshot with only LastError changed.
            Update(Current with { LastError = e.Message });
        }
    }

    public async Task<bool> PurchaseAsync(string productId, CancellationToken ct = default)
    {
        var result = await service.PurchaseAsync(productId, ct);
        // A failed purchase records the error and skips the refresh.
        if (!result.Success)
        {
            Update(Current with { LastError = result.Error });
            return false;
        }
        await RefreshAsync(ct);
        return IsEntitledTo(Entitlement.Subscribed);
    }

    public async Task<bool> RestoreAsync(CancellationToken ct = default)
    {
        await service.RestorePurchasesAsync(ct);
        await RefreshAsync(ct);
        return IsEntitledTo(Entitlement.Subscribed);
    }

    /// <summary>
    /// Subscribed holds when any entitlement is for a known product and either has no expiry or
    /// expires later than now; an expiry one second in the past no longer counts. Every other
    /// entitlement value is false.
    /// </summary>
    public bool IsEntitledTo(Entitlement entitlement) => entitlement switch
    {
        Entitlement.Subscribed => Current.Entitlements.Any(e =>
            ProductIds.All.Contains(e.ProductId) && (e.ExpiresAt == null || e.ExpiresAt > DateTimeOffset.UtcNow)),
        _ => false
    };

    private SubscriptionSnapshot Update(SubscriptionSnapshot snapshot)
    {
        Current = snapshot;
        Changed?.Invoke(this, snapshot);
        return snapshot;
    }
}
