/*
 * Stores the subscription snapshot as JSON in one file; a missing file or a JSON null loads as the
 * empty snapshot.
 */
using Newtonsoft.Json;

namespace Weave.Subscription;

public class SubscriptionCache(string file) : ISubscriptionCache
{
    public SubscriptionSnapshot Load() =>
        File.Exists(file)
            ? JsonConvert.DeserializeObject<SubscriptionSnapshot>(File.ReadAllText(file)) ?? SubscriptionSnapshot.Empty
            : SubscriptionSnapshot.Empty;

    public void Save(SubscriptionSnapshot state)
    {
        File.WriteAllText(file, JsonConvert.SerializeObject(state));
    }
}
