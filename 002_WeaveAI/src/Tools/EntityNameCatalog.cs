using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InABox.Core;

namespace Weave.AI.Tools;

public static class EntityNameCatalog
{
    /// <summary>
    /// Built on first access only. Lazy's default mode is thread-safe, so concurrent first callers
    /// share one type scan.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, Type>> _entities =
        new(BuildEntityMap);

    public static IReadOnlyDictionary<string, Type> Entities
        => _entities.Value;

    /// <summary>
    /// Maps a queryable entity type name to its <see cref="Type"/>, ignoring
    /// case. Null for an unknown name.
    /// </summary>
    public static Type Resolve(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        // Trimmed so " Job " resolves too. Case is handled by the map's comparer.
        Entities.TryGetValue(name.Trim(), out var type);
        return type;
    }

    /// <summary>
    /// The queryable entity names in <see cref="Entities"/> that contain the
    /// given text, ignoring case. An empty or all blank search returns every
    /// entity. Sorted, so the result is the same on every call.
    /// </summary>
    public static List<string> Search(string search)
    {
        var names = Entities.Keys.ToList();

        if (!string.IsNullOrWhiteSpace(search))
        {
            var needle = search.Trim();
            names = names
                .Where(n => n.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        // Dictionary key order is not guaranteed, so sorting here is what keeps the prompt list
        // identical from call to call.
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    /// <summary>
    /// Every queryable entity type, keyed by its type name. A name collision
    /// keeps the first one seen rather than throwing inside this static
    /// initialiser.
    /// </summary>
    private static IReadOnlyDictionary<string, Type> BuildEntityMap()
    {
        var types = CoreUtils.TypeList(IsQueryableEntity);
        // Keys are bare type names compared ignoring case. Two types whose names differ only by
        // namespace or case collide, and the first listed wins.
        var map = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        foreach (var type in types)
            if (!map.ContainsKey(type.Name))
                map.Add(type.Name, type);

        return map;
    }

    /// <summary>
    /// A concrete, remotable entity with a parameterless constructor.
    /// </summary>
    private static bool IsQueryableEntity(Type type)
    {
        if (!typeof(Entity).IsAssignableFrom(type)) return false;
        if (!typeof(IRemotable).IsAssignableFrom(type)) return false;
        if (type.IsAbstract) return false;
        // Only a public parameterless constructor passes this check.
        if (type.GetConstructor(Type.EmptyTypes) == null) return false;
        return true;
    }

    /// <summary>
    /// The entity-names section of the prompt: every queryable entity in the
    /// installation, except those <see cref="EntitySchemaTool"/> blocks.
    /// </summary>
    public static string BuildNameSection()
    {
        // A null search returns every name, already sorted.
        var entityNames = Search(null).Where(name => !IsBlockedName(name)).ToList();

        var sb = new StringBuilder();
        sb.AppendLine("## Entity names");
        sb.AppendLine();
        sb.AppendLine("Every queryable entity in this installation, in full. The list is complete, so if a name is not here the entity does not exist, and there is no tool that will find one. Do not guess a variant of a name you see here. These are type names for code: use them exactly as spelled.");
        sb.AppendLine();
        sb.AppendLine(string.Join(", ", entityNames));
        return sb.ToString();
    }

    private static bool IsBlockedName(string name)
    {
        var entityType = Resolve(name);
        if (entityType == null)
            return false;

        return EntitySchemaTool.IsBlockedEntity(entityType);
    }

    /// <summary>
    /// The schema preview: "### Name" followed by at most
    /// <paramref name="maxColumnsPerEntity"/> "PropertyName:TypeName"
    /// columns, name ascending. Entities with more columns than the cap get
    /// an explicit elision line rather than being silently truncated.
    /// </summary>
    public static string BuildSchemaSection(IReadOnlyList<Type> entityTypes, int maxColumnsPerEntity)
    {
        var sb = new StringBuilder();
        foreach (var entityType in entityTypes)
        {
            var columns = BuildColumnList(entityType, maxColumnsPerEntity, out var omitted);

            sb.AppendLine($"### {entityType.Name}");
            sb.AppendLine(string.Join(", ", columns));
            if (omitted > 0)
                sb.AppendLine($"(+{omitted} more columns - call prs_schema describe {entityType.Name} for the full list)");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    private static List<string> BuildColumnList(Type entityType, int maxColumns, out int omitted)
    {
        var properties = DatabaseSchema.Properties(entityType).ToList();

        var kept = new List<IProperty>();
        foreach (var property in properties)
        {
            if (!EntitySchemaTool.IsDirectProperty(property))
                continue;
            if (property.IsObsolete)
                continue;
            kept.Add(property);
        }
        // Sorting before the cap makes the kept columns the alphabetically first ones, the same on
        // every call.
        kept.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));

        omitted = 0;
        // E.g. 180 direct columns with a cap of 150 keeps 150 and reports 30 omitted.
        if (kept.Count > maxColumns)
        {
            omitted = kept.Count - maxColumns;
            kept = kept.Take(maxColumns).ToList();
        }

        var lines = new List<string>();
        foreach (var property in kept)
        {
            var typeName = property.PropertyType?.Name ?? "object";
            lines.Add(property.Name + ":" + typeName);
        }

        return lines;
    }
}
