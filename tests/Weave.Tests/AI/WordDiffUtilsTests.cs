/*
 * Checks the word-diff helpers in sequence: finding changed words with offsets into the original,
 * attaching reasons to them, and applying only the replacements the caller accepts.
 */
using Weave.Utils;

namespace Weave.Tests.AI;

public class WordDiffUtilsTests
{
    [Fact]
    public void FindsChanges_AssignsReasons_AndAppliesOnlyTheAccepted()
    {
        const string original = "The quick brwon fox jumps over teh lazy dog.";
        var changes = WordDiffUtils.ComputeChanges(original, "The quick brown fox jumps over the lazy dog.");
        Assert.Equal(["brwon", "teh"], changes.Select(c => c.OriginalText));
        Assert.Equal(["brown", "the"], changes.Select(c => c.SuggestedText));
        Assert.Equal("brwon", original[changes[0].CharStart..changes[0].CharEnd]);

        // Reasons match case-insensitively after trimming, the first match wins, and "teh" gets no
        // reason.
        changes = WordDiffUtils.AssignReasons(changes, [("BRWON ", "fixed typo"), ("brwon", "unused"), ("cat", "no match")]);
        Assert.Equal(["fixed typo", null], changes.Select(c => c.Reason));

        // A non-null entry replaces its change, even with text other than the suggestion, while
        // null keeps the original word.
        Assert.Equal("The quick browne fox jumps over teh lazy dog.", WordDiffUtils.ApplyAccepted(original, changes, ["browne", null]));
        Assert.Equal("The quick brwon fox jumps over teh lazy dog.", WordDiffUtils.ApplyAccepted(original, changes, [null, null]));
    }
}
