/*
 * Defines the prs_query tool and runs each call on the thread pool. The handler resolves the
 * entity name and rejects blocked types. It checks each requested column against the entity's
 * non-obsolete properties, queries records of the type, and returns the first rows as
 * column-to-value dictionaries. Every exception, validation failures included, is passed to
 * ToolArgs.SanitiseError and returned as the result instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using InABox.Core;

namespace Weave.AI.Tools;

/// <summary>
/// Lets the assistant read records of one PRS entity, the kind prs_schema describes, so it
/// can see real values before it writes code against them. Read only; one entity per call,
/// the columns it names (by default the entity's own columns and link IDs) and a capped
/// number of rows.
/// </summary>
public static class InABoxQueryTool
{
    private const int DefaultLimit = 10;
    private const int MaxLimit = 50;

    public static LlmTool Create() => new()
    {
        Name = "prs_query",
        Description =
            "Read records of one entity in this PRS database, to see real values. Take the entity name from " +
            "the \"Entity names\" list and the column names from prs_schema (dotted paths such as " +
            "\"Customer.Name\" read through links). Read only; returns at most " + MaxLimit + " rows.",
        JsonSchema = BuildSchema(),
        Handler = Handle,
        Display = FormatDisplay,
    };

    /// <summary>
    /// JSON Schema built from nested dictionaries; only "entity" is required, and columns and limit
    /// fall back to defaults.
    /// </summary>
    private static object BuildSchema() => new Dictionary<string, object>
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object>
        {
            ["entity"] = new Dictionary<string, object>
            {
                ["type"] = "string",
                ["description"] = "Short type name, singular, e.g. \"Job\".",
            },
            ["columns"] = new Dictionary<string, object>
            {
                ["type"] = "array",
                ["items"] = new Dictionary<string, object> { ["type"] = "string" },
                ["description"] = "Columns to return, e.g. [\"JobNumber\", \"Customer.Name\"]. Default: the " +
                                  "entity's own columns and the ID of each link.",
            },
            ["limit"] = new Dictionary<string, object>
            {
                ["type"] = "integer",
                ["description"] = $"Max rows (default {DefaultLimit}, capped at {MaxLimit}).",
            },
        },
        ["required"] = new[] { "entity" },
    };

    /// <summary>
    /// Falls back to the bare tool name when the entity argument cannot be read.
    /// </summary>
    private static string FormatDisplay(JsonElement args)
    {
        try
        {
            return "query " + ToolArgs.GetString(args, "entity");
        }
        catch
        {
            return "prs_query";
        }
    }

    /// <summary>
    /// Task.Run moves the query off the caller's thread; the catch turns any failure into a
    /// returned value.
    /// </summary>
    private static Task<object> Handle(JsonElement args)
    {
        return Task.Run<object>(() =>
        {
            try
            {
                return Execute(args);
            }
            catch (Exception ex)
            {
                return ToolArgs.SanitiseError("prs_query", ex);
            }
        });
    }

    private static object Execute(JsonElement args)
    {
        var entity = ToolArgs.GetString(args, "entity");
        var type = EntityNameCatalog.Resolve(entity);
        if (type == null)
        {
            throw new ToolValidationException(
                $"Unknown entity '{entity}'. Use a name from the \"Entity names\" list in your instructions.");
        }

        if (EntitySchemaTool.IsBlockedEntity(type))
        {
            throw new ToolValidationException($"Entity '{type.Name}' is not available to this assistant.");
        }

        var properties = DatabaseSchema.Properties(type).Where(p => !p.IsObsolete).ToList();
        var columns = new List<string>();
        // Columns are used only when they form a JSON array; any other kind falls back to the
        // defaults. Names match case-insensitively, but each key in the result uses the property's
        // own spelling.
        if (args.TryGetProperty("columns", out var requested) && requested.ValueKind == JsonValueKind.Array)
        {
            foreach (var name in requested.EnumerateArray().Select(c => c.ToString()))
            {
                var property = properties.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ToolValidationException(
                        $"Unknown column '{name}' on {type.Name}. Call prs_schema describe {type.Name} for its columns.");
                columns.Add(property.Name);
            }
        }
        else
        {
            // Default columns are direct properties that are neither entity links nor enclosed
            // entities.
            columns.AddRange(properties
                .Where(p => EntitySchemaTool.IsDirectProperty(p) && !p.IsEntityLink
                            && !typeof(IEnclosedEntity).IsAssignableFrom(p.PropertyType))
                .Select(p => p.Name));
        }

        // A missing limit gives 10; 0 becomes 1 and 500 becomes 50.
        var limit = Math.Clamp(ToolArgs.GetInt(args, "limit") ?? DefaultLimit, 1, MaxLimit);
        var records = Client.Query(type);
        var rows = records.Take(limit)
            .Select(record => columns.ToDictionary(column => column, column => ReadValue(record, column)))
            .ToList();

        var response = new Dictionary<string, object>
        {
            ["entity"] = type.Name,
            ["count"] = rows.Count,
            ["rows"] = rows,
        };
        // With 120 records and a limit of 10, the note reads "10 of 120 records shown."
        if (records.Count > rows.Count)
        {
            response["note"] = $"{rows.Count} of {records.Count} records shown.";
        }

        return response;
    }

    /// <summary>
    /// Walks each dotted segment through reflection, e.g. "Customer.Name" reads Customer, then
    /// Name; a null value or an unknown segment yields null.
    /// </summary>
    private static object ReadValue(object record, string path)
    {
        var value = record;
        foreach (var name in path.Split('.'))
        {
            value = value?.GetType().GetProperty(name)?.GetValue(value);
        }

        return value;
    }
}
