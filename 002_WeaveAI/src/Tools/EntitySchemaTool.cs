/*
 * Exposes a read-only schema lookup tool to the assistant and answers its calls by reflecting over
 * PRS entity types. Create wires the JSON schema, Handle and FormatDisplay into an LlmTool. Each
 * call goes from Handle to Execute, which validates the arguments, resolves and screens the
 * entity, then dispatches to one of three describers. DescribeEntity sorts the DatabaseSchema
 * properties into direct columns, deprecated columns and capped nested paths.
 * DescribeIncomingLinks reads a process-wide index that is built lazily on first use and shared by
 * all later calls, and the blocked-name set applies to every mode.
 */
using System.Text;
using System.Text.Json;
using InABox.Core;

namespace Weave.AI.Tools;

/// <summary>
/// Lets the assistant look up PRS entity columns on demand instead of
/// carrying every entity's schema in the prompt. It returns one entity's
/// columns at a time, on request.
///
/// <para>PRS links are one-directional. An entity carries a property for
/// each link it points at, but nothing on the target says which entities
/// point at it. Mode "referencing" inverts the links by scanning every
/// entity's EntityLinks.</para>
///
/// <para><b>Column format is Name:Type.</b> Columns that PRS has marked
/// obsolete are listed separately under "deprecated" rather than mixed
/// in.</para>
///
/// <para>One call returns one entity. The nested pass is opt-in
/// (includeNested) and two hops deep, the top-level listing has a hard
/// cap, and anything beyond either is omitted with an explicit note
/// telling the assistant to describe the linked entity by name
/// instead.</para>
///
/// <para>Entity names are resolved through EntityNameCatalog.</para>
///
/// <para>DescribeOutgoingLinks reads one type's own EntityLinks.
/// DescribeIncomingLinks reads the same reflection for every entity,
/// because the referencing entity is the one that holds the link.
/// Nothing is written to or read from entity data.</para>
/// </summary>
public static class EntitySchemaTool
{
    /// <summary>
    /// Used both in the schema text shown to the assistant and in ResolveColumnLimit, so the
    /// advertised default and the applied default stay the same number.
    /// </summary>
    public const int DefaultColumnLimit = 150;
    /// <summary>
    /// Upper clamp on a requested limit; a larger request is reduced to this value rather than
    /// rejected.
    /// </summary>
    private const int MaxColumnLimit = 1000;
    /// <summary>
    /// Compared against LinkDepth, which does not count enclosed-entity hops, so a path with more
    /// dots than this can still qualify.
    /// </summary>
    private const int NestedDepth = 2;
    /// <summary>
    /// Bound on nested paths kept after sorting shallowest first; the rest are only counted in
    /// nestedOmitted.
    /// </summary>
    private const int MaxNestedPaths = 250;

    /// <summary>
    /// Creates a fresh descriptor on each call, rebuilding the schema dictionary every time;
    /// Handler and Display are bound as method groups.
    /// </summary>
    public static LlmTool Create() => new()
    {
        Name = "prs_schema",
        Description =
            "Look up entity metadata in the PRS data model. Use this before writing any code that " +
            "references entity columns - do not guess column names. mode=describe returns the columns of one entity. " +
            "mode=links returns the EntityLinks that point OUT of an entity (e.g. Job.Customer). mode=referencing " +
            "returns the entities that point IN to it (e.g. Invoice.Job -> Job); use this when you need to find " +
            "records related to an entity but describe/links showed no such property, because PRS links are " +
            "one-directional. Returns metadata only, never data rows.",
        JsonSchema = BuildSchema(),
        Handler = Handle,
        Display = FormatDisplay
    };

    /// <summary>
    /// The mode enum here must match the strings Execute compares against, though Execute compares
    /// them case-insensitively; only mode and entity are required, so includeNested and limit fall
    /// back to their defaults when absent.
    /// </summary>
    private static object BuildSchema() => new Dictionary<string, object>
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["mode"] = new Dictionary<string, object>
            {
                ["type"] = "string",
                ["enum"] = new[] { "describe", "links", "referencing" },
                ["description"] =
                    "describe = columns of one entity; links = outgoing EntityLinks; referencing = incoming EntityLinks."
            },
            ["entity"] = new Dictionary<string, object>
            {
                ["type"] = "string",
                ["description"] =
                    "Short type name, singular, e.g. \"Job\", \"Invoice\", \"Customer\". Take it from the " +
                    "\"Entity names\" list in your instructions."
            },
            ["includeNested"] = new Dictionary<string, object>
            {
                ["type"] = "boolean",
                ["description"] =
                    "mode=describe only. False (default) returns the entity's own columns plus the ID of each " +
                    "link (e.g. \"Customer.ID\"). True adds a \"nested\" section with the columns reachable " +
                    "through those links (up to two hops), grouped by link name. Set it only when you need to " +
                    "read a value off a linked record; to work with the linked entity itself, describe it by " +
                    "name instead."
            },
            ["limit"] = new Dictionary<string, object>
            {
                ["type"] = "integer",
                ["description"] =
                    $"mode=describe only. Max columns to return (default {DefaultColumnLimit}, " +
                    $"capped at {MaxColumnLimit})."
            }
        },
        ["required"] = new[] { "mode", "entity" }
    };

    /// <summary>
    /// Produces a short label such as "describe Job", or just the mode when no entity is given; any
    /// failure reading the arguments falls back to the tool name.
    /// </summary>
    private static string FormatDisplay(JsonElement args)
    {
        try
        {
            var mode = ToolArgs.GetString(args, "mode") ?? "?";
            var entity = ToolArgs.GetString(args, "entity");
            return string.IsNullOrEmpty(entity) ? mode : $"{mode} {entity}";
        }
        catch { return "prs_schema"; }
    }

    /// <summary>
    /// Runs the reflection work on the thread pool and converts any exception into the sanitised
    /// error object, so the returned task completes with a result instead of faulting.
    /// </summary>
    private static Task<object> Handle(JsonElement args)
    {
        return Task.Run<object>(() =>
        {
            try
            {
                return Execute(args);
            }
            catch (Exception exception)
            {
                return ToolArgs.SanitiseError("prs_schema", exception);
            }
        });
    }

    /// <summary>
    /// Checks run in order: mode present, entity present, entity resolves, entity not blocked, then
    /// mode dispatch. As a result, an unknown mode paired with an unknown entity reports the entity
    /// error, not the mode error.
    /// </summary>
    private static object Execute(JsonElement args)
    {
        var mode = ToolArgs.GetString(args, "mode");
        if (string.IsNullOrWhiteSpace(mode))
        {
            throw new ToolValidationException("Missing 'mode'. Use one of: describe, links, referencing.");
        }

        var entity = ToolArgs.GetString(args, "entity");
        if (string.IsNullOrWhiteSpace(entity))
        {
            throw new ToolValidationException(
                $"Missing 'entity' for mode '{mode}'. Use a name from the \"Entity names\" list in your instructions.");
        }

        var type = EntityNameCatalog.Resolve(entity!);
        if (type == null)
        {
            throw new ToolValidationException(
                $"Unknown entity '{entity}'. Entity names are singular (e.g. \"Invoice\", not \"Invoices\") and the " +
                "\"Entity names\" list in your instructions is complete - use a name from it rather than trying " +
                "another spelling of this one.");
        }

        // Screening happens before dispatch, so a blocked entity is refused in describe, links and
        // referencing alike.
        if (IsBlockedEntity(type))
        {
            throw new ToolValidationException(
                $"Entity '{type.Name}' is not available to this assistant, in any mode. It is deliberately outside " +
                "what scripts are written against here. Do not try to reach it through another entity's links " +
                "either - use the tables listed for this screen.");
        }

        // Case-insensitive, so "Describe" or "LINKS" dispatch the same as the lowercase enum
        // values.
        if (string.Equals(mode, "describe", StringComparison.OrdinalIgnoreCase))
        {
            return DescribeEntity(type, args);
        }
        if (string.Equals(mode, "links", StringComparison.OrdinalIgnoreCase))
        {
            return DescribeOutgoingLinks(type);
        }
        if (string.Equals(mode, "referencing", StringComparison.OrdinalIgnoreCase))
        {
            return DescribeIncomingLinks(type);
        }

        throw new ToolValidationException("Unsupported mode '" + mode + "'. Use one of: describe, links, referencing.");
    }

    /// <summary>
    /// Each property is classed by IsDirectProperty. For example, on an entity with a Customer
    /// link, Customer.ID is one link deep and a foreign key, so it is listed as a column.
    /// Customer.Name is also one link deep but not a key, so it becomes a nested candidate only
    /// when includeNested is true.
    /// </summary>
    private static object DescribeEntity(Type entityType, JsonElement args)
    {
        var includeNested = ToolArgs.GetBool(args, "includeNested") ?? false;
        var limit = ResolveColumnLimit(args);
        var properties = DatabaseSchema.Properties(entityType).ToList();

        var columns = new List<string>();
        var deprecated = new List<string>();
        var nestedCandidates = new List<IProperty>();
        // Paths deeper than NestedDepth are only counted; the number goes in the result.
        var tooDeepPaths = 0;

        // When includeNested is false, non-direct properties are dropped without being counted, so
        // nestedOmitted only ever appears for opted-in calls.
        foreach (var property in properties)
        {
            if (!IsDirectProperty(property))
            {
                // Obsolete nested paths, and paths whose chain crosses a blocked entity, are
                // excluded outright and are not counted as omitted either.
                if (includeNested && !property.IsObsolete && !LinksThroughBlockedEntity(property))
                {
                    if (LinkDepth(property) > NestedDepth)
                    {
                        tooDeepPaths++;
                    }
                    else
                    {
                        nestedCandidates.Add(property);
                    }
                }

                continue;
            }

            // Obsolete properties reaching this point are direct, so they go to the deprecated
            // list and never count against the column limit.
            if (property.IsObsolete)
            {
                // Obsolete columns are listed apart, with a suggested replacement
                // when a current top-level column of the same type exists.
                var replacement = FindReplacementFor(property, properties);
                var entry = replacement == null
                    ? property.Name
                    : $"{property.Name} -> use {replacement}";
                deprecated.Add(entry);
                continue;
            }

            // A property with no PropertyType is shown as "object".
            columns.Add($"{property.Name}:{property.PropertyType?.Name ?? "object"}");
        }

        // Sorting before truncation means a limit of N keeps the alphabetically first N columns,
        // not the first N in reflection order.
        columns.Sort(StringComparer.OrdinalIgnoreCase);

        // columnCount is taken after truncation, so it reports the number returned rather than the
        // number available.
        var truncated = false;
        if (columns.Count > limit)
        {
            columns = columns.Take(limit).ToList();
            truncated = true;
        }

        var result = new Dictionary<string, object>
        {
            ["entity"] = entityType.Name,
            ["columnCount"] = columns.Count,
            ["columnFormat"] = "Name:Type. EntityLinks also appear as Property.ID (the foreign key).",
            ["columns"] = string.Join(", ", columns)
        };

        if (deprecated.Count > 0)
        {
            deprecated.Sort(StringComparer.OrdinalIgnoreCase);
            result["deprecated"] = string.Join(", ", deprecated);
        }

        // Called even when includeNested is false; the candidate list is then empty, so no nested
        // keys are added to the result.
        var nestedGroups = BuildNestedGroups(nestedCandidates, out var nestedOmitted);
        if (nestedGroups.Count > 0)
        {
            result["nested"] = BuildNestedSection(nestedGroups);
            result["nestedFormat"] = "\"Link\": \"Leaf:Type, ...\" - the full path is Link.Leaf.";
        }

        // Paths dropped for depth and paths dropped by the MaxNestedPaths cap are reported as a
        // single total.
        var nestedPathsOmitted = tooDeepPaths + nestedOmitted;
        if (nestedPathsOmitted > 0)
        {
            result["nestedOmitted"] = nestedPathsOmitted;
            result["nestedNote"] =
                $"{nestedPathsOmitted} nested paths omitted. Describe the linked entity by name " +
                "instead - that is cheaper and complete. There is no way to ask for more depth here.";
        }

        if (truncated)
        {
            result["truncated"] = true;
            result["note"] = "Column list was truncated. Re-call with a higher 'limit' if you need more.";
        }

        return result;
    }

    /// <summary>
    /// Groups nested property paths (e.g. Project.Customer.Name) by their whole link
    /// portion (Project.Customer), so every leaf column is kept under its own link.
    /// Candidates are sorted shallowest first and at most MaxNestedPaths are kept; the
    /// number dropped is returned through <paramref name="omitted"/>.
    /// </summary>
    private static Dictionary<string, List<string>> BuildNestedGroups(
        List<IProperty> nestedCandidates, out int omitted)
    {
        // Shallowest paths first, so the bound drops the deepest paths.
        nestedCandidates.Sort(CompareByDepthThenName);

        // Sorting happens in place above, so the caller's list is reordered. Example: with 300
        // candidates, omitted becomes 50 and the 250 shallowest are kept.
        omitted = 0;
        var kept = nestedCandidates;
        if (kept.Count > MaxNestedPaths)
        {
            omitted = kept.Count - MaxNestedPaths;
            kept = kept.Take(MaxNestedPaths).ToList();
        }

        var groups = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (var property in kept)
        {
            AddNestedPath(groups, property);
        }

        return groups;
    }

    /// <summary>
    /// Depth here is the raw dot count of the name, unlike LinkDepth, so enclosed-entity segments
    /// make a path sort deeper; equal depths are ordered by case-insensitive name.
    /// </summary>
    private static int CompareByDepthThenName(IProperty left, IProperty right)
    {
        var depth = CountDepth(left.Name).CompareTo(CountDepth(right.Name));
        return depth != 0 ? depth : string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Link keys are sorted, and each leaf list is sorted in place before being joined into a
    /// single comma-separated string per link.
    /// </summary>
    private static Dictionary<string, object> BuildNestedSection(
        Dictionary<string, List<string>> nestedGroups)
    {
        var links = new List<string>(nestedGroups.Keys);
        links.Sort(StringComparer.OrdinalIgnoreCase);

        var section = new Dictionary<string, object>();
        foreach (var link in links)
        {
            var columns = nestedGroups[link];
            columns.Sort(StringComparer.OrdinalIgnoreCase);
            section[link] = string.Join(", ", columns);
        }

        return section;
    }

    /// <summary>
    /// Splits at the last dot, so "Project.Customer.Name" files "Name:Type" under
    /// "Project.Customer". A name with no dot would be filed under the empty-string key.
    /// </summary>
    private static void AddNestedPath(Dictionary<string, List<string>> nestedGroups, IProperty property)
    {
        var name = property.Name;
        var lastDot = name.LastIndexOf('.');
        var linkName = lastDot < 0 ? string.Empty : name.Substring(0, lastDot);
        var leafName = lastDot < 0 ? name : name.Substring(lastDot + 1);

        if (!nestedGroups.TryGetValue(linkName, out var columns))
        {
            columns = new List<string>();
            nestedGroups.Add(linkName, columns);
        }

        var typeName = property.PropertyType?.Name ?? "object";
        columns.Add($"{leafName}:{typeName}");
    }

    /// <summary>
    /// Counts dots only; for example, "Project.Customer.Name" gives 2 and "Name" gives 0.
    /// </summary>
    private static int CountDepth(string name)
    {
        var depth = 0;
        foreach (var character in name)
        {
            if (character == '.')
            {
                depth++;
            }
        }

        return depth;
    }

    /// <summary>
    /// A missing, zero or negative limit becomes 150, and anything above 1000 becomes 1000; for
    /// example, 5000 gives 1000 and 0 gives 150.
    /// </summary>
    private static int ResolveColumnLimit(JsonElement args)
    {
        var requested = ToolArgs.GetInt(args, "limit") ?? DefaultColumnLimit;
        if (requested <= 0)
        {
            requested = DefaultColumnLimit;
        }

        if (requested > MaxColumnLimit)
        {
            requested = MaxColumnLimit;
        }

        return requested;
    }

    /// <summary>
    /// Public because other code can apply the same column rule. Because LinkDepth skips
    /// enclosed-entity ancestors, columns inside an enclosed entity have depth 0 and count as the
    /// entity's own.
    /// </summary>
    public static bool IsDirectProperty(IProperty property)
    {
        if (property.Parent == null)
        {
            return true;
        }

        var depth = LinkDepth(property);
        if (depth == 0)
        {
            return true;
        }

        // One link deep, only the link's foreign key counts as a direct column.
        if (property.IsForeignKey() && depth == 1)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Walks the full parent chain and counts each ancestor that is not an enclosed entity, so the
    /// result is the number of link hops.
    /// </summary>
    private static int LinkDepth(IProperty property)
    {
        var depth = 0;
        var ancestor = property.Parent;
        while (ancestor != null)
        {
            if (!IsEnclosedProperty(ancestor))
            {
                depth++;
            }

            ancestor = ancestor.Parent;
        }

        return depth;
    }

    /// <summary>
    /// A null PropertyType returns false here, so such an ancestor is counted as a link hop by
    /// LinkDepth.
    /// </summary>
    private static bool IsEnclosedProperty(IProperty property)
    {
        var propertyType = property.PropertyType;
        if (propertyType == null)
        {
            return false;
        }

        return typeof(IEnclosedEntity).IsAssignableFrom(propertyType);
    }

    /// <summary>
    /// Matches on the short type name only, case-insensitively, so any type whose Name equals a
    /// listed name is treated as blocked regardless of namespace.
    /// </summary>
    public static bool IsBlockedEntity(Type entityType)
    {
        return BlockedEntityNames.Contains(entityType.Name);
    }

    /// <summary>
    /// Checks every ancestor in the chain, not just the nearest one; ancestors whose type is not an
    /// IEntityLink resolve to null and are skipped.
    /// </summary>
    private static bool LinksThroughBlockedEntity(IProperty property)
    {
        for (var ancestor = property.Parent; ancestor != null; ancestor = ancestor.Parent)
        {
            var targetType = ResolveLinkTarget(ancestor.PropertyType);
            if (targetType != null && IsBlockedEntity(targetType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first current, top-level property, in the list's order, whose PropertyType
    /// equals the obsolete one's and whose name differs. The match is by type alone, so the
    /// suggestion is the earliest same-typed column, or null if none exists.
    /// </summary>
    private static string? FindReplacementFor(IProperty obsolete, List<IProperty> allProperties)
    {
        foreach (var candidate in allProperties)
        {
            if (candidate.IsObsolete || candidate.Parent != null)
            {
                continue;
            }

            if (string.Equals(candidate.Name, obsolete.Name, StringComparison.Ordinal))
            {
                continue;
            }

            if (candidate.PropertyType != obsolete.PropertyType)
            {
                continue;
            }

            return candidate.Name;
        }

        return null;
    }

    /// <summary>
    /// Uses the same filter as the incoming index (top-level, entity link, not obsolete), so the
    /// two modes describe the same edges from opposite ends. A link whose target cannot be resolved
    /// is shown with "?"; an entity with no links returns an empty links string.
    /// </summary>
    private static object DescribeOutgoingLinks(Type entityType)
    {
        var properties = DatabaseSchema.Properties(entityType).ToList();
        var links = new List<string>();

        foreach (var property in properties)
        {
            if (property.Parent != null || !property.IsEntityLink || property.IsObsolete)
            {
                continue;
            }

            var targetType = ResolveLinkTarget(property.PropertyType);
            var linkTypeName = property.PropertyType?.Name ?? "object";
            links.Add($"{property.Name}:{linkTypeName} -> {targetType?.Name ?? "?"}");
        }

        links.Sort(StringComparer.OrdinalIgnoreCase);

        return new Dictionary<string, object>
        {
            ["entity"] = entityType.Name,
            ["links"] = string.Join(", ", links),
            ["linkFormat"] =
                "Property:LinkType -> TargetEntity. Filter and assign through Property.ID.",
            ["note"] =
                "These point OUT of the entity. Use mode=\"referencing\" to find entities pointing IN to it."
        };
    }

    private static object DescribeIncomingLinks(Type entityType)
    {
        // The first referencing call anywhere in the process builds the index over every
        // catalogued entity; later calls only do this lookup.
        if (!_incomingLinks.Value.TryGetValue(entityType, out var referencedBy))
        {
            // No entity links to this type.
            referencedBy = new List<IncomingLink>();
        }

        var entries = new List<string>();
        foreach (var link in referencedBy)
        {
            // Rendered as Entity.Property:LinkType, matching the format stated in the note below.
            entries.Add($"{link.Entity}.{link.Via}:{link.LinkType}");
        }

        entries.Sort(StringComparer.OrdinalIgnoreCase);

        // The empty case returns its own note instead of the filter example, since there is
        // nothing to filter on.
        if (entries.Count == 0)
        {
            return new Dictionary<string, object>
            {
                ["entity"] = entityType.Name,
                ["referencedBy"] = string.Empty,
                ["note"] = "No entity links to " + entityType.Name + "."
            };
        }

        return new Dictionary<string, object>
        {
            ["entity"] = entityType.Name,
            ["referencedBy"] = string.Join(", ", entries),
            ["note"] =
                "Format is Entity.Property:LinkType. To load these, query the referencing entity and filter " +
                "on that property's ID, e.g. Filter<Invoice>.Where(x => x.Job.ID).InList(ids)."
        };
    }

    /// <summary>
    /// Index of incoming links by target entity type, built once from PRS reflection
    /// on first use.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<Type, List<IncomingLink>>> _incomingLinks =
        new(BuildIncomingLinkIndex, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Uses the same property filter as DescribeOutgoingLinks and keys each entry by the resolved
    /// target Type, skipping links whose target cannot be resolved. Because the Lazy keeps its
    /// first result, an entity skipped after a reflection failure stays missing from the index for
    /// the rest of the process.
    /// </summary>
    private static IReadOnlyDictionary<Type, List<IncomingLink>> BuildIncomingLinkIndex()
    {
        var index = new Dictionary<Type, List<IncomingLink>>();

        foreach (var pair in EntityNameCatalog.Entities)
        {
            var entityType = pair.Value;
            List<IProperty> properties;
            try
            {
                properties = DatabaseSchema.Properties(entityType).ToList();
            }
            catch (Exception ex)
            {
                // One entity that fails reflection must not take the whole index down.
                Logger.Send(LogType.Error, "",
                    "prs_schema: could not read properties of " + entityType.Name + ": " + ex.Message);
                continue;
            }

            foreach (var property in properties)
            {
                if (property.Parent != null || !property.IsEntityLink || property.IsObsolete)
                {
                    continue;
                }

                var targetType = ResolveLinkTarget(property.PropertyType);
                if (targetType == null)
                {
                    continue;
                }

                if (!index.TryGetValue(targetType, out var list))
                {
                    list = new List<IncomingLink>();
                    index.Add(targetType, list);
                }

                list.Add(new IncomingLink
                {
                    Entity = entityType.Name,
                    Via = property.Name,
                    LinkType = property.PropertyType?.Name ?? "object"
                });
            }
        }

        return index;
    }

    /// <summary>
    /// Reads the target entity type from the IEntityLink&lt;T&gt; interface that the
    /// link type implements.
    /// </summary>
    private static Type? ResolveLinkTarget(Type? linkType)
    {
        if (linkType == null)
        {
            return null;
        }

        // The first implemented IEntityLink<> interface supplies the target type; a type
        // implementing none resolves to null, and callers either skip it or show "?" for it.
        foreach (var interfaceType in linkType.GetInterfaces())
        {
            if (!interfaceType.IsGenericType || interfaceType.GetGenericTypeDefinition() != typeof(IEntityLink<>))
            {
                continue;
            }

            return interfaceType.GetGenericArguments()[0];
        }

        return null;
    }

    /// <summary>
    /// One edge in the incoming index: the referencing entity's name, the link property on it, and
    /// the link's type name, stored as strings ready for output.
    /// </summary>
    private sealed class IncomingLink
    {
        public required string Entity { get; init; }

        public required string Via { get; init; }

        public required string LinkType { get; init; }
    }

    /// <summary>
    /// Names are compared case-insensitively against Type.Name in IsBlockedEntity and, through it,
    /// in LinksThroughBlockedEntity and the Execute check.
    /// </summary>
    private static readonly HashSet<string> BlockedEntityNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "User",
        // PRS internals and branding.
        "AuditTrail",
        "CompanyInformation",
        "CompanyLogo",
        "Setting",
        "UserSetting"
    };
}
