/*
 * One node of a document outline tree, holding a heading with its own counts, totals and child
 * nodes.
 */
using System.Collections.ObjectModel;

namespace Weave.Models;

public class DocumentNode
{
    public string Name { get; set; } = "";
    public int Level { get; set; }
    public int LineNumber { get; set; }
    public int WordCount { get; set; }
    public int Target { get; set; }
    public int TotalWordCount { get; set; }
    public int TotalTarget { get; set; }
    /// <summary>
    /// The percentage uses integer division and rounds down, so 450 of 1000 gives 45. A target of
    /// zero gives 0 instead of a division error, and the value can go above 100.
    /// </summary>
    public int Percentage => TotalTarget > 0 ? TotalWordCount * 100 / TotalTarget : 0;
    public ObservableCollection<DocumentNode> Children { get; } = [];
}
