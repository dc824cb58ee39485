// Stand-in for the InABox data server (not to be had here): a plain in-memory store of entity records that
// the host fills with Save and the Weave.AI query tool reads with Query.
using System.Collections.Concurrent;

namespace InABox.Core;

public static class Client
{
    private static readonly ConcurrentDictionary<Type, List<Entity>> Records = new();

    public static void Save(params Entity[] entities)
    {
        foreach (var entity in entities)
        {
            var list = Records.GetOrAdd(entity.GetType(), _ => []);
            lock (list)
                list.Add(entity);
        }
    }

    public static IReadOnlyList<Entity> Query(Type entityType)
    {
        if (!Records.TryGetValue(entityType, out var list))
            return [];
        lock (list)
            return list.ToArray();
    }
}
