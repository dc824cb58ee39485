/*
 * Defines the subscription contracts. A service covers products, purchases, active entitlements
 * and restoring purchases. A coordinator exposes the current SubscriptionSnapshot, raises Changed
 * with a snapshot and answers entitlement checks. A cache loads and saves snapshots. Immutable
 * records carry products, purchase outcomes, entitlements and snapshots.
 */
namespace Weave.Subscription;

public enum Entitlement
{
    Subscribed = 0,
}

public interface ISubscriptionCache
{
    SubscriptionSnapshot Load();
    void Save(SubscriptionSnapshot state);
}

public interface ISubscriptionCoordinator
{
    SubscriptionSnapshot Current { get; }
    event EventHandler<SubscriptionSnapshot> Changed;
    Task InitializeAsync(CancellationToken ct = default);
    Task RefreshAsync(CancellationToken ct = default);
    Task<bool> PurchaseAsync(string productId, CancellationToken ct = default);
    Task<bool> RestoreAsync(CancellationToken ct = default);
    bool IsEntitledTo(Entitlement entitlement);
}

public interface ISubscriptionService
{
    Task InitializeAsync(CancellationToken ct = default);
    Task<IReadOnlyList<SubscriptionProduct>> GetProductsAsync(IEnumerable<string> productIds, CancellationToken ct = default);
    Task<PurchaseResult> PurchaseAsync(string productId, CancellationToken ct = default);
    Task<IReadOnlyList<ActiveEntitlement>> GetActiveEntitlementsAsync(CancellationToken ct = default);
    Task RestorePurchasesAsync(CancellationToken ct = default);
}

public static class ProductIds
{
    public const string Monthly = "com.evtenia.weave.monthly";
    public const string Yearly = "com.evtenia.weave.yearly";
    /// <summary>
    /// Both product identifiers in one list, monthly before yearly, in the form GetProductsAsync
    /// accepts.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [Monthly, Yearly];
}

public sealed record SubscriptionProduct(string Id, string Title, string Price);

/// <summary>
/// Error defaults to null, so a successful result needs only the flag.
/// </summary>
public sealed record PurchaseResult(bool Success, string? Error = null);

/// <summary>
/// ExpiresAt is nullable, so an entitlement may carry no expiry time.
/// </summary>
public sealed record ActiveEntitlement(string ProductId, DateTimeOffset? ExpiresAt);

public sealed record SubscriptionSnapshot(IReadOnlyList<ActiveEntitlement> Entitlements, string? LastError = null)
{
    /// <summary>
    /// A static get-only property, so every use shares one snapshot with no entitlements and no
    /// error.
    /// </summary>
    public static SubscriptionSnapshot Empty { get; } = new([]);
}
