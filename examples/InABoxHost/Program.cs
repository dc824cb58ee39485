// Example host for Weave.AI's ToolCatalog: a program built on InABox (here the InABox.Core stand-in) does its
// part - entity classes, records in the data store, a search over its saved scripts - builds the catalog and
// runs each tool once through an engine against the stand-in server, printing what comes back.
//   dotnet run --project examples/InABoxHost [-- http://127.0.0.1:PORT]   (no URL: the server starts in-process)
using System.Text.Json;
using InABox.Core;
using Weave.AI;
using Weave.AI.Tools;

var baseUrl = args.Length > 0 ? args[0] : await Weave.StandIn.StandInServer.StartAsync();

var acme = new Customer { Code = "ACME", Name = "Acme Pty Ltd" };
var bolt = new Customer { Code = "BOLT", Name = "Bolt Engineering" };
// Each job copies its customer's ID and Name into its Customer link; the IDs already exist from
// the property initializer before Save.
Client.Save(acme, bolt);
Client.Save(
    new Job { JobNumber = "J1001", Description = "Warehouse fit-out", Customer = { ID = acme.ID, Name = acme.Name } },
    new Job { JobNumber = "J1002", Description = "Roof repairs", Customer = { ID = bolt.ID, Name = bolt.Name } });

// Three saved scripts, all in the Interface section: two for Job and one for Customer.
ScriptExample[] saved =
[
    new() { Name = "Export jobs to CSV", Section = "Interface", DataModel = "Job", Script = "// writes Job rows to a .csv file" },
    new() { Name = "Email open jobs", Section = "Interface", DataModel = "Job", Script = "// emails a list of open jobs" },
    new() { Name = "Export customers to CSV", Section = "Interface", DataModel = "Customer", Script = "// writes Customer rows" },
];
// Requires an exact section and data model, then every space-separated word of Search in the name,
// ignoring case, and keeps at most Limit results. 'export csv' for Job matches only 'Export jobs
// to CSV'.
IReadOnlyList<ScriptExample> Search(ScriptExampleQuery query) => saved
    .Where(e => e.Section == query.Section && e.DataModel == query.DataModel)
    .Where(e => query.Search!.Split(' ').All(w => e.Name.Contains(w, StringComparison.OrdinalIgnoreCase)))
    .Take(query.Limit)
    .ToList();

var tools = ToolCatalog.All(Search, "Interface", "Job");
// The fourth prompt compiles this module again with 'Count;' replaced by 'Length;'.
const string module = "using InABox.Core;\npublic class Module\n{\n    public int Count() => Client.Query(typeof(Job)).Count;\n}\n";
string[] prompts =
[
    """/tool prs_schema {"mode":"describe","entity":"Job"}""",
    """/tool prs_api {"mode":"search","search":"Schema"}""",
    "/tool prs_compile " + JsonSerializer.Serialize(new { source = module }),
    "/tool prs_compile " + JsonSerializer.Serialize(new { source = module.Replace("Count;", "Length;") }),
    """/tool prs_examples {"search":"export csv"}""",
    """/tool prs_query {"entity":"Job","columns":["JobNumber","Customer.Name"]}""",
];

// Each prompt goes out alone as a one-message conversation with all tools; only text deltas are
// printed, and other stream events are dropped.
using var engine = new OllamaEngine(model: "qwen3-vl:30b", baseUrl: baseUrl);
foreach (var prompt in prompts)
{
    Console.WriteLine("> " + prompt);
    await foreach (var e in engine.StreamCompletionAsync([new ChatMessage(ChatRole.User, prompt)], tools, CancellationToken.None))
        if (e is ChatTextDelta delta)
            Console.Write(delta.Text);
    Console.WriteLine();
    Console.WriteLine();
}

public class Customer : Entity, IRemotable
{
    /// <summary>
    /// A new Guid at construction, so it can be linked before saving.
    /// </summary>
    public Guid ID { get; set; } = Guid.NewGuid();
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
}

/// <summary>
/// What a Job keeps of its customer: the ID and a copy of the Name.
/// </summary>
public class CustomerLink : IEntityLink<Customer>
{
    public Guid ID { get; set; }
    public string Name { get; set; } = "";
}

public class Job : Entity, IRemotable
{
    public Guid ID { get; set; } = Guid.NewGuid();
    public string JobNumber { get; set; } = "";
    public string Description { get; set; } = "";
    public CustomerLink Customer { get; set; } = new();
}
