// Stand-in for the app store behind ISubscriptionService (StoreKit in-app subscriptions), which cannot be had
// here. It answers as a store where nothing was bought: no products on offer, no purchase completes and there is
// no entitlement, so the program runs on its free tier. It implements the program's own interface, so it is
// compiled into the program (a project of its own would make a reference cycle).
namespace Weave.Subscription;

public class AppStoreSubscriptionService : ISubscriptionService
{
    public Task InitializeAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task<IReadOnlyList<SubscriptionProduct>> GetProductsAsync(IEnumerable<string> productIds, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<SubscriptionProduct>>([]);

    public Task<PurchaseResult> PurchaseAsync(string productId, CancellationToken ct = default) =>
        Task.FromResult(new PurchaseResult(false, "The app store is not available."));

    public Task<IReadOnlyList<ActiveEntitlement>> GetActiveEntitlementsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<ActiveEntitlement>>([]);

    public Task RestorePurchasesAsync(CancellationToken ct = default) => Task.CompletedTask;
}
