/*
 * Builds an LLM tool that returns saved Custom Module scripts through a search delegate supplied
 * by the caller. Create fixes the section and data-model filters, so the model chooses only the
 * words and a limit. Each call runs Execute on the thread pool. Execute clamps the limit, passes a
 * ScriptExampleQuery to the delegate once, and turns each returned ScriptExample into a dictionary
 * with its script cut to a fixed length.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Weave.AI.Tools;

/// <summary>One saved Custom Module script returned by an example search.</summary>
public sealed class ScriptExample
{
    public required string Name { get; init; }
    public required string Script { get; init; }
    /// <summary>
    /// Optional fields. Execute leaves them out of an entry when they are null or empty.
    /// </summary>
    public string? Section { get; init; }
    public string? DataModel { get; init; }
}

/// <summary>The filters a search is asked for.</summary>
public sealed class ScriptExampleQuery
{
    public string? Search { get; init; }
    public string? Section { get; init; }
    public string? DataModel { get; init; }
    /// <summary>
    /// Execute always passes a value from 1 to 5. It does not itself trim the returned list to this
    /// count.
    /// </summary>
    public int Limit { get; init; }
}

/// <summary>
/// Finds existing Custom Module scripts in this database that resemble what the user is
/// asking for. These are real working scripts from the same customer, so they show which
/// helpers this environment actually uses - which a generic docs page cannot.
/// </summary>
public static class CustomModuleExamplesTool
{
    private const int DefaultLimit = 3;
    private const int MaxLimit = 5;

    // A tool result is echoed back to the model on every later request of the turn, so a
    // few whole scripts the user never asked about must not balloon the context.
    private const int MaxScriptLength = 6000;

    /// <param name="search">Runs a search for the given query.</param>
    /// <param name="section">Restrict to one section, e.g. <c>Interface</c>.</param>
    /// <param name="dataModel">Restrict to consoles built on one data model, e.g. <c>Job</c>.</param>
    public static LlmTool Create(
        Func<ScriptExampleQuery, IReadOnlyList<ScriptExample>> search,
        string? section = null,
        string? dataModel = null)
    {
        // Checking here makes a missing delegate fail when the tool is built rather than on its
        // first use.
        if (search == null)
        {
            throw new ArgumentNullException(nameof(search));
        }

        return new LlmTool
        {
            Name = "prs_examples",
            Description =
                "Search existing Custom Module scripts that are already saved in this database. " +
                "These are real working scripts from this customer, so they are the most reliable " +
                "guide to house style and to which helpers are actually used here. Use it for a " +
                "NEW module in a recognisable category (export to a file, bulk update records, " +
                "generate a document, send an email), and call it before looking up schema or API - " +
                "a matching script often answers those too. Do NOT use it to fix a bug or make a " +
                "local change in a script that is already open: an unrelated script teaches nothing " +
                "there, and this tool returns whole scripts, which are re-sent on every later " +
                "request of the turn.",
            JsonSchema = BuildSchema(),
            Handler = args => HandleAsync(args, search, section, dataModel),
            Display = FormatDisplay,
        };
    }

    /// <summary>
    /// Section and dataModel are not exposed to the model. They come only from the Create
    /// arguments.
    /// </summary>
    private static object BuildSchema() => new Dictionary<string, object?>
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object?>
        {
            ["search"] = new Dictionary<string, object?>
            {
                ["type"] = "string",
                ["description"] = "Words to look for in the module name or script body, e.g. \"export csv\", \"email\", \"purchase order\".",
            },
            ["limit"] = new Dictionary<string, object?>
            {
                ["type"] = "integer",
                ["description"] = $"Max examples to return (default {DefaultLimit}, capped at {MaxLimit}). " +
                                  "Scripts are long - ask for more only if the first results miss the point.",
            },
        },
        ["required"] = new[] { "search" },
    };

    private static string FormatDisplay(JsonElement args)
    {
        try
        {
            // If reading the arguments throws, the plain tool name is shown instead.
            return "examples \"" + ToolArgs.GetString(args, "search") + "\"";
        }
        catch
        {
            return "prs_examples";
        }
    }

    private static Task<object?> HandleAsync(
        JsonElement args,
        Func<ScriptExampleQuery, IReadOnlyList<ScriptExample>> search,
        string? section,
        string? dataModel)
    {
        // The search delegate is synchronous, so it runs via Task.Run. Its exceptions, and
        // validation errors, are returned through ToolArgs.SanitiseError.
        return Task.Run<object?>(() =>
        {
            try
            {
                return Execute(args, search, section, dataModel);
            }
            catch (Exception ex)
            {
                return ToolArgs.SanitiseError("prs_examples", ex);
            }
        });
    }

    private static object? Execute(
        JsonElement args,
        Func<ScriptExampleQuery, IReadOnlyList<ScriptExample>> search,
        string? section,
        string? dataModel)
    {
        var term = ToolArgs.GetString(args, "search");
        if (string.IsNullOrWhiteSpace(term))
        {
            throw new ToolValidationException("Missing 'search'. Provide the words to look for, e.g. \"export csv\".");
        }

        // Examples of the clamping: a missing limit gives 3, 0 or -2 gives 3, 9 gives 5, and 4
        // stays 4.
        var limit = ToolArgs.GetInt(args, "limit") ?? DefaultLimit;
        if (limit <= 0)
        {
            limit = DefaultLimit;
        }

        if (limit > MaxLimit)
        {
            limit = MaxLimit;
        }

        // The search words are trimmed, while the section and data-model filters pass through as
        // given, null included.
        var examples = search(new ScriptExampleQuery
        {
            Search = term.Trim(),
            Section = section,
            DataModel = dataModel,
            Limit = limit,
        });

        var entries = new List<Dictionary<string, object?>>();
        foreach (var example in examples)
        {
            // A null Script is treated as empty text, not a failure.
            var body = example.Script ?? string.Empty;
            var wasTruncated = false;
            // The cut is by character count. A 7500-character script is sent as its first 6000
            // characters, with truncated set so the model knows the script is incomplete.
            if (body.Length > MaxScriptLength)
            {
                body = body.Substring(0, MaxScriptLength);
                wasTruncated = true;
            }

            var entry = new Dictionary<string, object?>
            {
                ["name"] = example.Name,
            };
            if (!string.IsNullOrEmpty(example.Section))
            {
                entry["section"] = example.Section;
            }

            if (!string.IsNullOrEmpty(example.DataModel))
            {
                entry["dataModel"] = example.DataModel;
            }

            entry["script"] = body;
            if (wasTruncated)
            {
                entry["truncated"] = true;
            }

            entries.Add(entry);
        }

        var response = new Dictionary<string, object?>
        {
            ["count"] = entries.Count,
            ["examples"] = entries,
        };
        // Zero results get a note pointing the model back to its instructions instead of a bare
        // empty list.
        if (entries.Count == 0)
        {
            response["note"] = "No existing scripts matched. Write the script from the contract and golden examples in your instructions.";
        }

        return response;
    }
}
