/*
 * Builds an LLM tool that reports the public types in loaded assemblies whose names start with a
 * whitelisted prefix. Create copies the whitelist into the schema text and the handler closure.
 * Each handler call runs on the thread pool and rescans the AppDomain. It then dispatches on mode:
 * search matches a substring against friendly type names, and describe resolves one type and lists
 * its methods and properties, filtered by declaring type. GetFriendlyTypeName is shared by
 * searching, resolving and formatting, so the names the model is shown are names ResolveType
 * accepts back. Failures come back as a sanitised result object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using InABox.Core;

namespace Weave.AI.Tools;

/// <summary>
/// Reflection-backed lookup of the PRS helper classes scripts are allowed to use.
///
/// Search is deliberately restricted to loaded assemblies whose names match the whitelist,
/// and only reports public types and members. That keeps the model from being shown
/// internals it cannot call.
/// </summary>
public static class ApiReferenceTool
{
    /// <summary>
    /// Entries are prefixes, compared case-insensitively by IsWhitelisted. "InABox.Core" therefore
    /// also admits any loaded assembly whose name merely begins with it.
    /// </summary>
    public static readonly string[] DefaultAssemblies =
    [
        "InABox.Core",
        "InABox.Clients",
        "InABox.DynamicGrid",
        "InABox.Wpf",
        "Comal.Classes",
        "PRSDesktop",
    ];

    /// <summary>
    /// Applied after sorting, so a broad search returns the 40 alphabetically first matches plus a
    /// truncated flag.
    /// </summary>
    private const int TypeSearchLimit = 40;
    /// <summary>
    /// Caps the method list only. Properties are always returned in full.
    /// </summary>
    private const int MemberLimit = 60;

    /// <summary>Factory using <see cref="DefaultAssemblies"/>.</summary>
    public static LlmTool Create() => Create(DefaultAssemblies);

    public static LlmTool Create(IReadOnlyList<string> assemblyWhitelist)
    {
        // ToArray copies the list, so changes the caller later makes to it do not reach the tool.
        var whitelist = assemblyWhitelist.ToArray();

        return new LlmTool
        {
            Name = "prs_api",
            Description =
                "Search the helper classes and methods available to a PRS script. Use this " +
                "before writing utility code by hand - there is usually an existing helper " +
                "(e.g. Progress, Client<T>, MessageBox wrappers). mode=search finds public " +
                "types whose name matches a term. mode=describe lists the public methods and " +
                "properties of one type. Only types in referenced assemblies are returned, so " +
                "anything found here is safe to call.",
            JsonSchema = BuildSchema(whitelist),
            Handler = args => HandleAsync(args, whitelist),
            Display = FormatDisplay,
        };
    }

    /// <summary>
    /// Only mode is marked required. The per-mode requirements for search and type are enforced in
    /// SearchTypes and DescribeType, which reject the call with a ToolValidationException.
    /// </summary>
    private static object BuildSchema(string[] whitelist) => new Dictionary<string, object?>
    {
        ["type"] = "object",
        ["properties"] = new Dictionary<string, object?>
        {
            ["mode"] = new Dictionary<string, object?>
            {
                ["type"] = "string",
                ["enum"] = new[] { "search", "describe" },
                ["description"] = "search = find types by name; describe = list the members of one type.",
            },
            ["search"] = new Dictionary<string, object?>
            {
                ["type"] = "string",
                ["description"] = "Substring to match against type names, e.g. \"Progress\", \"Client\". Required for mode=search.",
            },
            ["type"] = new Dictionary<string, object?>
            {
                ["type"] = "string",
                ["description"] = "Type name to describe, e.g. \"Progress\". Generic types are named plainly - use \"DynamicGrid\", not \"DynamicGrid<T>\" or \"DynamicGrid`1\". Required for mode=describe.",
            },
            ["includeInherited"] = new Dictionary<string, object?>
            {
                ["type"] = "boolean",
                ["description"] =
                    "mode=describe only. Members inherited from other PRS types are always " +
                    "listed. Set this to also list members inherited from .NET and WPF base " +
                    "classes, which is hundreds of entries and rarely what you want. Default false.",
            },
        },
        ["required"] = new[] { "mode" },
        ["description"] = "Searches these assemblies only: " + string.Join(", ", whitelist),
    };

    /// <summary>
    /// Any mode other than describe, including a missing one, is shown as a search label. If
    /// reading the arguments throws, the plain tool name is shown instead.
    /// </summary>
    private static string FormatDisplay(JsonElement args)
    {
        try
        {
            var mode = ToolArgs.GetString(args, "mode") ?? "?";
            if (string.Equals(mode, "describe", StringComparison.OrdinalIgnoreCase))
            {
                return "api describe " + ToolArgs.GetString(args, "type");
            }

            return "api search \"" + ToolArgs.GetString(args, "search") + "\"";
        }
        catch
        {
            return "prs_api";
        }
    }

    /// <summary>
    /// Reflection over every whitelisted assembly can be slow, so it runs via Task.Run. Exceptions
    /// from Execute, including validation messages, are returned through ToolArgs.SanitiseError
    /// rather than propagated.
    /// </summary>
    private static Task<object?> HandleAsync(JsonElement args, string[] whitelist)
    {
        return Task.Run<object?>(() =>
        {
            try
            {
                return Execute(args, whitelist);
            }
            catch (Exception ex)
            {
                return ToolArgs.SanitiseError("prs_api", ex);
            }
        });
    }

    private static object? Execute(JsonElement args, string[] whitelist)
    {
        // Mode is compared case-insensitively below, so "Search" and "DESCRIBE" are both accepted.
        var mode = ToolArgs.GetString(args, "mode");
        if (string.IsNullOrWhiteSpace(mode))
        {
            throw new ToolValidationException(
                "Missing 'mode'. Use \"search\" or \"describe\".");
        }

        // Collected on every call rather than cached, so assemblies loaded after Create are still
        // found.
        var types = GetWhitelistedTypes(whitelist);

        if (string.Equals(mode, "search", StringComparison.OrdinalIgnoreCase))
        {
            return SearchTypes(types, args);
        }

        if (string.Equals(mode, "describe", StringComparison.OrdinalIgnoreCase))
        {
            return DescribeType(types, args);
        }

        throw new ToolValidationException(
            "Unsupported mode '" + mode + "'. Use \"search\" or \"describe\".");
    }

    /// <summary>
    /// Searches whole friendly names, so a term may include generic syntax. "Client&lt;" matches
    /// "Client&lt;T&gt;", and "client" matches it too because the comparison ignores case.
    /// </summary>
    private static object? SearchTypes(List<Type> types, JsonElement args)
    {
        var term = ToolArgs.GetString(args, "search");
        if (string.IsNullOrWhiteSpace(term))
        {
            throw new ToolValidationException(
                "Missing 'search' for mode=\"search\". Provide a substring of the type name, e.g. \"Progress\".");
        }

        // Trimming means " Progress " finds the same types as "Progress".
        var needle = term.Trim();

        var matches = new List<Type>();
        foreach (var type in types)
        {
            if (GetFriendlyTypeName(type).IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                matches.Add(type);
            }
        }

        // Sorts by the raw Name, including any `1 suffix, while the list shows friendly names.
        // Same-named types from different namespaces both stay and are told apart by the namespace
        // in each line.
        matches.Sort((left, right) => string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase));

        var truncated = false;
        if (matches.Count > TypeSearchLimit)
        {
            matches = matches.Take(TypeSearchLimit).ToList();
            truncated = true;
        }

        var results = new List<string>();
        foreach (var type in matches)
        {
            var friendly = GetFriendlyTypeName(type);
            // Each line reads like "Progress (static class, InABox.Wpf)", matching the format
            // stated in the note.
            results.Add($"{friendly} ({DescribeKind(type)}, {type.Namespace})");
        }

        var response = new Dictionary<string, object?>
        {
            ["count"] = results.Count,
            ["types"] = string.Join("\n", results),
            ["note"] = "Format is Type (kind, namespace). Call mode=\"describe\" with one of these type names to see its members.",
        };
        if (truncated)
        {
            response["truncated"] = true;
        }

        return response;
    }

    /// <summary>
    /// Lists the members of one resolved type. Without includeInherited, members are limited to
    /// those declared on the type itself or on another whitelisted type.
    /// </summary>
    private static object? DescribeType(List<Type> types, JsonElement args)
    {
        var name = ToolArgs.GetString(args, "type");
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ToolValidationException(
                "Missing 'type' for mode=\"describe\". Use mode=\"search\" first to find a type name.");
        }

        var type = ResolveType(types, name);
        if (type == null)
        {
            throw new ToolValidationException(
                "Unknown type '" + name + "' in the referenced assemblies. Call prs_api with mode=\"search\" to find the correct name.");
        }

        // GetBool yields a nullable value, and comparing it with true treats a missing or null
        // argument as false.
        var includeInherited = ToolArgs.GetBool(args, "includeInherited") == true;
        // Only public members are included, both instance and static, including those inherited
        // from base types.
        var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static;

        // A null set switches scope filtering off in IsInScope. Otherwise the set holds every
        // collected type.
        var inScope = includeInherited ? null : new HashSet<Type>(types);

        var methods = BuildMethodSignatures(type, flags, inScope);
        var properties = BuildPropertySignatures(type, flags, inScope);

        var truncated = false;
        // Both lists are already sorted, so truncation keeps the first 60 method signatures in
        // string order.
        if (methods.Count > MemberLimit)
        {
            methods = methods.Take(MemberLimit).ToList();
            truncated = true;
        }

        var response = new Dictionary<string, object?>
        {
            ["type"] = GetFriendlyTypeName(type),
            ["namespace"] = type.Namespace,
            ["kind"] = DescribeKind(type),
        };

        // Empty lists are left out of the response instead of being sent as empty arrays.
        if (properties.Count > 0)
        {
            response["properties"] = properties;
        }

        if (methods.Count > 0)
        {
            response["methods"] = methods;
        }

        if (truncated)
        {
            response["truncated"] = true;
            response["note"] =
                $"Only the first {MemberLimit} methods are listed. If the one you need is not here, " +
                "search for a more specific type rather than re-calling this.";
        }

        return response;
    }

    /// <summary>
    /// Builds one comparable line per method, skipping special-name, obsolete and
    /// <see cref="object"/> members as well as members outside the scope.
    /// </summary>
    private static List<string> BuildMethodSignatures(Type type, BindingFlags flags, HashSet<Type>? inScope)
    {
        // Overloads each yield their own line. Interfaces report only their own declared methods
        // here, because GetMethods does not walk base interfaces.
        var methods = type.GetMethods(flags);
        var results = new List<string>();

        foreach (var method in methods)
        {
            // Skips compiler-generated accessors such as get_X, set_X and event add_/remove_
            // methods, plus operator methods. Properties are listed separately.
            if (method.IsSpecialName)
            {
                continue;
            }

            if (method.GetCustomAttribute<ObsoleteAttribute>() != null)
            {
                continue;
            }

            // Removes ToString, Equals, GetHashCode and GetType even when includeInherited is
            // true.
            if (method.DeclaringType == typeof(object))
            {
                continue;
            }

            if (!IsInScope(method.DeclaringType, type, inScope))
            {
                continue;
            }

            results.Add(FormatMethod(method));
        }

        // Sorts the whole signature string, which begins with "static " or the return type.
        // "static Int32 Count()" therefore sorts among entries starting with s, not by method
        // name.
        results.Sort(StringComparer.OrdinalIgnoreCase);

        return results;
    }

    /// <summary>
    /// Like <see cref="BuildMethodSignatures"/>, one line per non-obsolete property in scope.
    /// </summary>
    private static List<string> BuildPropertySignatures(Type type, BindingFlags flags, HashSet<Type>? inScope)
    {
        // Indexers appear here too, under the property name Item.
        var properties = type.GetProperties(flags);
        var results = new List<string>();

        foreach (var property in properties)
        {
            if (property.GetCustomAttribute<ObsoleteAttribute>() != null)
            {
                continue;
            }

            if (!IsInScope(property.DeclaringType, type, inScope))
            {
                continue;
            }

            // The text depends only on CanWrite, with no check on the setter's accessibility.
            var accessors = property.CanWrite ? "{ get; set; }" : "{ get; }";
            results.Add($"{GetFriendlyTypeName(property.PropertyType)} {property.Name} {accessors}");
        }

        results.Sort(StringComparer.OrdinalIgnoreCase);

        return results;
    }

    /// <summary>
    /// Whether a member should be reported. When <paramref name="inScope"/> is null every
    /// member is reported; otherwise only members declared on <paramref name="describedType"/>
    /// or on a whitelisted type are kept, so framework inheritance cannot flood the listing.
    /// </summary>
    private static bool IsInScope(Type? declaringType, Type describedType, HashSet<Type>? inScope)
    {
        // Null means includeInherited was requested, so nothing is filtered.
        if (inScope == null)
        {
            return true;
        }

        if (declaringType == null)
        {
            return true;
        }

        // Members declared on the described type itself are always kept, even if that type came
        // from outside the collected set.
        if (declaringType == describedType)
        {
            return true;
        }

        // A constructed generic type matches through its generic definition.
        if (declaringType.IsGenericType)
        {
            // The collected set holds open definitions such as DynamicGrid<T>. A base written as
            // DynamicGrid<Job> would otherwise fail the lookup, and its members would be dropped.
            var definition = declaringType.GetGenericTypeDefinition();
            if (inScope.Contains(definition))
            {
                return true;
            }
        }

        // For example, describing a class derived from a WPF control keeps members of whitelisted
        // bases but drops those declared on the framework control classes.
        return inScope.Contains(declaringType);
    }

    /// <summary>
    /// Formats one method as a signature string, e.g.
    /// <c>DynamicGrid&lt;T&gt; CreateControl(String tag = ...)</c>.
    /// </summary>
    private static string FormatMethod(MethodInfo method)
    {
        // Shown names come from Type.Name, so framework types appear as String and Int32 rather
        // than C# keywords. Default values are shown only as "= ...".
        var builder = new StringBuilder();

        if (method.IsStatic)
        {
            builder.Append("static ");
        }

        builder.Append(GetFriendlyTypeName(method.ReturnType));
        builder.Append(' ');
        builder.Append(method.Name);

        if (method.IsGenericMethodDefinition)
        {
            // The generic parameters of a generic method definition appear by their declared
            // names, giving e.g. "T Get<T>(Int32 id)".
            var parameters = method.GetGenericArguments().Select(arg => arg.Name);
            builder.Append('<');
            builder.Append(string.Join(", ", parameters));
            builder.Append('>');
        }

        var parameterInfos = method.GetParameters();
        var parameterSignatures = new List<string>();
        foreach (var parameter in parameterInfos)
        {
            var signature = GetFriendlyTypeName(parameter.ParameterType) + " " + parameter.Name;
            if (parameter.IsOptional)
            {
                signature += " = ...";
            }

            parameterSignatures.Add(signature);
        }

        builder.Append('(');
        builder.Append(string.Join(", ", parameterSignatures));
        builder.Append(')');

        return builder.ToString();
    }

    private static Type? ResolveType(List<Type> types, string name)
    {
        // Trims the requested name so " Progress" resolves the same as "Progress".
        var wanted = name.Trim();

        // Friendly name first ("DynamicGrid<T>"), then the full name, then the name
        // without the generic arity suffix ("DynamicGrid"). All case-insensitive.
        foreach (var type in types)
        {
            // Each pass scans the entire list before the next begins. A non-generic Foo thus beats
            // Foo`1 for the input "Foo", because the first pass finds it. Within a pass, the first
            // type in assembly order wins.
            if (string.Equals(GetFriendlyTypeName(type), wanted, StringComparison.OrdinalIgnoreCase))
            {
                return type;
            }
        }

        foreach (var type in types)
        {
            // FullName includes the namespace and raw arity, e.g. "InABox.Core.Progress", which
            // disambiguates same-named types.
            if (string.Equals(type.FullName, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return type;
            }
        }

        foreach (var type in types)
        {
            // Lets a plain "DynamicGrid" match DynamicGrid`1, whose friendly name "DynamicGrid<T>"
            // failed the first pass.
            var stripped = GetNameWithoutArity(type);
            if (string.Equals(stripped, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return type;
            }
        }

        return null;
    }

    /// <summary>
    /// Truncates <c>Grid`1</c> to <c>Grid</c>.
    /// </summary>
    private static string GetNameWithoutArity(Type type)
    {
        // Types without a backtick, i.e. non-generic types, are returned unchanged.
        var name = type.Name;
        var index = name.IndexOf('`');
        return index < 0 ? name : name.Substring(0, index);
    }

    private static List<Type> GetWhitelistedTypes(string[] whitelist)
    {
        // Only assemblies already loaded into the current AppDomain are searched, and nothing is
        // loaded here.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        var results = new List<Type>();

        foreach (var assembly in assemblies)
        {
            var name = assembly.GetName().Name;
            if (!IsWhitelisted(name, whitelist))
            {
                continue;
            }

            Type?[] assemblyTypes;
            try
            {
                // A ReflectionTypeLoadException still carries the loadable types, with null in the
                // slots of those that failed. That is why the nulls are filtered out below.
                assemblyTypes = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException typeLoadException)
            {
                // Some types in a partially-loaded assembly cannot be materialised.
                assemblyTypes = typeLoadException.Types.Where(t => t != null).ToArray();
            }
            catch (Exception ex)
            {
                // Any other failure drops just this assembly and logs a warning, so one unreadable
                // assembly does not fail the whole call.
                Logger.Send(LogType.Warning, "", "prs_api: could not read types from " + name + ": " + ex.Message);
                continue;
            }

            foreach (var type in assemblyTypes)
            {
                if (type == null)
                {
                    continue;
                }

                // IsPublic is true only for top-level public types, so public nested types are not
                // collected either.
                if (!type.IsPublic || type.IsSpecialName)
                {
                    continue;
                }

                if (type.GetCustomAttribute<ObsoleteAttribute>() != null)
                {
                    continue;
                }

                results.Add(type);
            }
        }

        return results;
    }

    private static bool IsWhitelisted(string? assemblyName, string[] whitelist)
    {
        if (string.IsNullOrEmpty(assemblyName))
        {
            return false;
        }

        foreach (var prefix in whitelist)
        {
            // Case-insensitive prefix test. For example, "InABox.Wpf.Reports" passes on the entry
            // "InABox.Wpf".
            if (assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Check order matters. Enums are value types, so they must precede struct. Interfaces are
    /// abstract, so they must precede abstract class. Static classes are abstract and sealed at the
    /// IL level, so they are checked before plain abstract. Delegates fall through to "class".
    /// </summary>
    private static string DescribeKind(Type type)
    {
        if (type.IsEnum)
        {
            return "enum";
        }

        if (type.IsInterface)
        {
            return "interface";
        }

        if (type.IsValueType)
        {
            return "struct";
        }

        if (type.IsAbstract && type.IsSealed)
        {
            return "static class";
        }

        if (type.IsAbstract)
        {
            return "abstract class";
        }

        return "class";
    }

    /// <summary>
    /// Recurses through type arguments. Dictionary`2 of String and List`1 of Int32 becomes
    /// "Dictionary&lt;String, List&lt;Int32&gt;&gt;", and an open definition yields its parameter
    /// names, e.g. "DynamicGrid&lt;T&gt;".
    /// </summary>
    private static string GetFriendlyTypeName(Type type)
    {
        if (type == typeof(void))
        {
            return "void";
        }

        if (!type.IsGenericType)
        {
            return type.Name;
        }

        var tickIndex = type.Name.IndexOf('`');
        // A generic type whose Name has no backtick, such as one nested inside a generic class,
        // keeps its whole Name as the base.
        var baseName = tickIndex > 0 ? type.Name.Substring(0, tickIndex) : type.Name;

        var args = new List<string>();
        foreach (var arg in type.GetGenericArguments())
        {
            args.Add(GetFriendlyTypeName(arg));
        }

        return baseName + "<" + string.Join(", ", args) + ">";
    }
}
