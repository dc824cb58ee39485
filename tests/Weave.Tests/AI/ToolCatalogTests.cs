/*
 * Exercises the LLM tools from ToolCatalog by name: schema and API lookup, compiling snippets,
 * example search and record queries. The nested entity classes form a small model for the schema
 * and query tools to inspect. It has an Order with a link to Supplier and an enclosed Address, a
 * Supplier with an obsolete column, and a Note linking to a User. RunAsync invokes a tool's
 * handler with JSON arguments and turns its result into a JsonElement, so tests can read named
 * properties.
 */
using System.Text.Json;
using InABox.Core;
using Weave.AI.Tools;

namespace Weave.Tests.AI;

public class ToolCatalogTests
{
    public class Supplier : Entity, IRemotable
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Marked obsolete so the schema tool lists it as deprecated, pointing to Name.
        /// </summary>
        [Obsolete] public string Phone { get; set; }
    }

    public class SupplierLink : IEntityLink<Supplier>
    {
        public Guid ID { get; set; }
        public string Name { get; set; }
    }

    public class User : Entity, IRemotable
    {
        public Guid ID { get; set; }
        public string Password { get; set; }
    }

    public class UserLink : IEntityLink<User>
    {
        public Guid ID { get; set; }
        public string Password { get; set; }
    }

    public class Note : Entity, IRemotable
    {
        /// <summary>
        /// Note's only link is to User, whose link columns are ID and Password, and describing Note
        /// with includeNested yields no nested section.
        /// </summary>
        public UserLink Author { get; set; } = new();
    }

    public class Address : IEnclosedEntity
    {
        public string Street { get; set; }
    }

    public class Order : Entity, IRemotable
    {
        public string Number { get; set; }
        public SupplierLink Supplier { get; set; } = new();
        public Address Delivery { get; set; } = new();
    }

    private static async Task<JsonElement> RunAsync(string tool, string args, IReadOnlyList<LlmTool> tools = null)
    {
        // Single throws unless exactly one tool has this name. Tests pass their own list when the
        // tool needs host callbacks.
        var handler = (tools ?? ToolCatalog.All()).Single(t => t.Name == tool).Handler;
        return JsonSerializer.SerializeToElement(await handler(JsonDocument.Parse(args).RootElement));
    }

    private static string Get(JsonElement result, string name) => result.GetProperty(name).ToString();

    [Fact]
    public async Task Schema_DescribesColumnsDeprecatedColumnsAndLinksBothWays()
    {
        var order = await RunAsync("prs_schema", """{"mode": "describe", "entity": "order"}""");
        // Entity names match regardless of case. The link contributes only its ID, and the
        // enclosed Address is expanded to Street.
        Assert.Equal("Delivery.Street:String, Delivery:Address, Number:String, Supplier.ID:Guid, Supplier:SupplierLink", Get(order, "columns"));
        var supplier = await RunAsync("prs_schema", """{"mode": "describe", "entity": "Supplier"}""");
        Assert.Equal("Phone -> use Name", Get(supplier, "deprecated"));

        Assert.Equal("Supplier:SupplierLink -> Supplier", Get(await RunAsync("prs_schema", """{"mode": "links", "entity": "Order"}"""), "links"));
        // The reverse lookup finds Order.Supplier as the only column in this model that links to
        // Supplier.
        Assert.Equal("Order.Supplier:SupplierLink", Get(await RunAsync("prs_schema", """{"mode": "referencing", "entity": "Supplier"}"""), "referencedBy"));
        // The nested view of Supplier lists Name but not ID.
        Assert.Equal("Name:String", (await RunAsync("prs_schema", """{"mode": "describe", "entity": "Order", "includeNested": true}""")).GetProperty("nested").GetProperty("Supplier").GetString());
        Assert.False((await RunAsync("prs_schema", """{"mode": "describe", "entity": "Note", "includeNested": true}""")).TryGetProperty("nested", out _));
        // The plural "Orders" is not matched to Order.
        Assert.StartsWith("Unknown entity 'Orders'", Get(await RunAsync("prs_schema", """{"mode": "describe", "entity": "Orders"}"""), "error"));
    }

    [Fact]
    public async Task Api_ListsThePublicMembersOfAWhitelistedAssembly()
    {
        var found = await RunAsync("prs_api", """{"mode": "search", "search": "schema"}""");
        // Searching for "schema" finds only DatabaseSchema, reported with its kind and assembly.
        Assert.Equal("DatabaseSchema (static class, InABox.Core)", Get(found, "types"));

        var described = await RunAsync("prs_api", """{"mode": "describe", "type": "DatabaseSchema"}""");
        Assert.Equal(["static IEnumerable<IProperty> Properties(Type type)"], described.GetProperty("methods").EnumerateArray().Select(m => m.GetString()));
        // The test assembly's own types are not searchable, so this search finds none.
        Assert.Equal(0, (await RunAsync("prs_api", """{"mode": "search", "search": "ToolCatalogTests"}""")).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Compile_ReportsOkOrTheFirstFourErrors()
    {
        // The snippet refers to this test's Order type, so an OK result means the test assembly is
        // among the compile references.
        const string module = "using InABox.Core; public class Module { public int Count() => Client.Query(typeof(Weave.Tests.AI.ToolCatalogTests.Order)).Count; }";
        Assert.Equal("OK", Get(await RunAsync("prs_compile", JsonSerializer.Serialize(new { source = module })), "result"));

        // Five undefined names give five errors, but only four are listed and a note is added.
        var broken = await RunAsync("prs_compile", """{"source": "class Module { void Run() { a(); b(); c(); d(); e(); } }"}""");
        Assert.Equal("errors", Get(broken, "result"));
        Assert.Equal(5, broken.GetProperty("errorCount").GetInt32());
        var errors = Get(broken, "errors").Split('\n');
        Assert.Equal(4, errors.Length);
        // Column 29 is where 'a' starts, because "class Module { void Run() { " is 28 characters.
        Assert.Equal("(1,29): error CS0103: The name 'a' does not exist in the current context", errors[0]);
        Assert.True(broken.TryGetProperty("note", out _));
    }

    [Fact]
    public async Task Examples_SearchesWithTheHostsSectionAndDataModel_AndCapsTheCount()
    {
        ScriptExample[] saved =
        [
            new() { Name = "Export jobs", Script = "job csv", Section = "Interface", DataModel = "Job" },
            new() { Name = "Export customers", Script = "customer csv", Section = "Interface", DataModel = "Customer" },
            new() { Name = "Email jobs", Script = "job mail", Section = "Interface", DataModel = "Job" },
        ];
        var queries = new List<ScriptExampleQuery>();
        // Acts as the host's example search: it records each query and filters by section, data
        // model and script text, honouring the limit.
        IReadOnlyList<ScriptExample> Search(ScriptExampleQuery q)
        {
            queries.Add(q);
            return saved.Where(e => e.Section == q.Section && e.DataModel == q.DataModel && e.Script.Contains(q.Search)).Take(q.Limit).ToList();
        }
        // The host supplies the search callback plus its section and data model, which then arrive
        // in the queries.
        var tools = ToolCatalog.All(Search, "Interface", "Job");

        // The search " csv " only matches "job csv" once trimmed, and the Job data model excludes
        // the customer example.
        var found = await RunAsync("prs_examples", """{"search": " csv ", "limit": 9}""", tools);
        Assert.Equal("Export jobs", Assert.Single(found.GetProperty("examples").EnumerateArray()).GetProperty("name").GetString());
        // The requested limit of 9 reaches the search as 5, so the tool caps it.
        Assert.Equal(5, queries[0].Limit);
        Assert.Equal(1, (await RunAsync("prs_examples", """{"search": "mail"}""", tools)).GetProperty("count").GetInt32());
        // With no limit given, the tool asks for 3.
        Assert.Equal(3, queries[1].Limit);
        // The catalog built without a search callback finds nothing.
        Assert.Equal(0, (await RunAsync("prs_examples", """{"search": "csv"}""")).GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Query_ReturnsTheStoredRecords_WithTheColumnsAskedFor()
    {
        var supplier = Guid.NewGuid();
        Client.Save(
            new Order { Number = "PO-1", Supplier = { ID = supplier, Name = "Acme" }, Delivery = { Street = "1 High St" } },
            new Order { Number = "PO-2", Supplier = { Name = "Bolt" } });

        // Column names match without regard to case, so "number" comes back as Number. The limit
        // of 1 out of 2 stored orders shows up in the note.
        var first = await RunAsync("prs_query", """{"entity": "Order", "columns": ["number", "Supplier.Name", "Delivery.Street"], "limit": 1}""");
        var row = Assert.Single(first.GetProperty("rows").EnumerateArray());
        Assert.Equal("""{"Number":"PO-1","Supplier.Name":"Acme","Delivery.Street":"1 High St"}""", row.GetRawText());
        Assert.Equal("1 of 2 records shown.", Get(first, "note"));

        var all = await RunAsync("prs_query", """{"entity": "Order"}""");
        // With no columns asked for, the row holds Number, the link's ID and the enclosed street,
        // but not the link or the address themselves.
        Assert.Equal(["Number", "Supplier.ID", "Delivery.Street"], all.GetProperty("rows")[0].EnumerateObject().Select(p => p.Name));
        Assert.Equal(supplier, all.GetProperty("rows")[0].GetProperty("Supplier.ID").GetGuid());
        Assert.Equal("PO-2", all.GetProperty("rows")[1].GetProperty("Number").GetString());
        Assert.StartsWith("Unknown column 'Total'", Get(await RunAsync("prs_query", """{"entity": "Order", "columns": ["Total"]}"""), "error"));
    }
}
