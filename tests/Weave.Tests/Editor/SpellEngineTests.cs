namespace Weave.Tests.Editor;

public class SpellEngineTests
{
    [Fact]
    public void A_misspelt_word_is_flagged_with_suggestions_until_added_to_the_user_dictionary()
    {
        using var folder = new TempFolder();
        File.WriteAllText(folder.File("index.aff"), "SET UTF-8\nTRY esianrtolcdugmphbyfvkwz\n");
        File.WriteAllText(folder.File("index.dic"), "3\nhello\nworld\nweave\n");

        var engine = new SpellEngine(folder.Path);
        Assert.True(engine.IsCorrect("hello"));
        Assert.False(engine.IsCorrect("helo"));
        Assert.Contains("hello", engine.Suggestions("helo"));

        Assert.True(engine.AddUserWord("Weavr"));
        Assert.True(engine.IsCorrect("Weavr"));
        Assert.True(new SpellEngine(folder.Path).IsCorrect("weavr"));
        Assert.Equal(["Weavr"], File.ReadAllLines(folder.File("user.dic")));
    }
}
