/*
 * Runs the outline folding strategy and then the triple-colon tagger on one document, and checks
 * the text and tag of each fold. A heading's fold runs from the end of its heading line up to the
 * next heading of the same or higher level.
 */
using Avalonia.Headless.XUnit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using Weave.Controls;

namespace Weave.Tests.Editor;

public class FoldingTests
{
    [AvaloniaFact]
    public void Headings_fold_their_sections_and_triple_colon_blocks_fold_and_are_tagged()
    {
        var document = new TextDocument("# One\ntext\n## Two\nmore\n::: note\nbody\n:::\n# Three\nend");
        var manager = new FoldingManager(document);

        new OutlineWithTripleColonFoldingStrategy().UpdateFoldings(manager, document);
        // Tagging runs after the folds exist, and only the note block's fold gets the string tag.
        BindableTextEditor.TagTripleColonFolds(manager, document);

        var folds = manager.AllFoldings.Select(f => (document.GetText(f.StartOffset, f.Length), f.Tag as string)).ToList();
        Assert.Equal([
            ("\ntext\n## Two\nmore\n::: note\nbody\n:::", null),
            ("\nmore\n::: note\nbody\n:::", null),
            ("\nbody\n:::", "triple"),
            ("\nend", null)], folds);
    }
}
