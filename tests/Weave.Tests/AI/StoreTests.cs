/*
 * Checks the JSON-file stores for chat history, rule sets, chat attachments and OAuth tokens
 * against temporary folders. Each test writes through one store instance and reads through new
 * ones, so only what reached disk counts. Each test also plants a damaged file to show it is
 * skipped or read as empty.
 */
using Weave.AI;
using Weave.AI.OAuth;
using Weave.AI.Storage;

namespace Weave.Tests.AI;

public class StoreTests
{
    [Fact]
    public async Task ChatHistoryStore_KeepsChatsAcrossInstances_NewestFirst_SkippingCorruptFiles()
    {
        using var temp = new TempFolder();
        var older = ChatHistoryStore.FromTurns([new ChatMessage(ChatRole.User, "hi"), new ChatMessage(ChatRole.Assistant, "hello")], "Ollama (local)", "qwen", "First");
        await new ChatHistoryStore(temp.Path).SaveAsync(older);
        // The pause gives the second entry a later timestamp, so newest-first ordering puts
        // "Second" ahead.
        await Task.Delay(20);
        await new ChatHistoryStore(temp.Path).SaveAsync(new ChatHistoryEntry { Title = "Second" });
        // The damaged file uses the store's own extension, so ListAsync has to meet it and skip
        // it.
        File.WriteAllText(temp.File("broken" + ChatHistoryStore.FileExtension), "{ not json");

        var store = new ChatHistoryStore(temp.Path);
        var list = await store.ListAsync();

        Assert.Equal(["Second", "First"], list.Select(e => e.Title));
        // list[1] is the older "First" entry, and its second turn comes back as the assistant's
        // reply.
        var turns = ChatHistoryStore.ToTurns(list[1]);
        Assert.Equal(ChatRole.Assistant, turns[1].Role);
        Assert.Equal("hello", turns[1].Content);

        await store.DeleteAsync(older.Id);
        Assert.Single(await new ChatHistoryStore(temp.Path).ListAsync());
    }

    [Fact]
    public async Task RuleSetStore_KeepsRuleSetsByName_SkippingCorruptFiles()
    {
        using var temp = new TempFolder();
        await new RuleSetStore(temp.Path).SaveAsync(new RuleSet { Name = "zeta", Content = "Be brief.", IsActive = true });
        await new RuleSetStore(temp.Path).SaveAsync(new RuleSet { Name = "Alpha", Content = "Use British spelling." });
        File.WriteAllText(Path.Combine(temp.Path, "x" + RuleSetStore.FileExtension), "garbage");

        var list = await new RuleSetStore(temp.Path).ListAsync();

        Assert.Equal(["Alpha", "zeta"], list.Select(r => r.Name));
        Assert.Equal("Be brief.", list[1].Content);
        // IsActive was saved as true on "zeta" but reads back false, so the store does not keep
        // that flag.
        Assert.False(list[1].IsActive);
    }

    [Fact]
    public async Task ChatAttachmentStore_KeepsTheList_AndReadsACorruptFileAsEmpty()
    {
        using var temp = new TempFolder();
        await new ChatAttachmentStore(temp.Path).SaveAsync([new ChatAttachment { Path = "/tmp/a.md", DisplayName = "a.md" }]);

        var loaded = await new ChatAttachmentStore(temp.Path).LoadAsync();
        Assert.Equal("/tmp/a.md", Assert.Single(loaded).Path);

        // A truncated JSON array makes LoadAsync return an empty list rather than throw.
        File.WriteAllText(temp.File(ChatAttachmentStore.FileName), "[{");
        Assert.Empty(await new ChatAttachmentStore(temp.Path).LoadAsync());
    }

    [Fact]
    public async Task JsonTokenStore_KeepsTokensWithExpiry_DeletesThem_AndReadsACorruptFileAsSignedOut()
    {
        using var temp = new TempFolder();
        var file = temp.File("tokens.json");
        var expired = new OAuthTokens { AccessToken = "a", RefreshToken = "r", IdToken = "i", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-5) };
        var fresh = new OAuthTokens { AccessToken = "b", ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) };
        // Two instances save under different keys to one file, and both keys must survive, so each
        // save keeps the other entries.
        await new JsonTokenStore(file).SaveAsync("one", expired);
        await new JsonTokenStore(file).SaveAsync("two", fresh);

        var store = new JsonTokenStore(file);
        var one = await store.LoadAsync("one");
        // The loaded tokens equal the saved ones with the expiry included, so IsExpired sees the
        // same past time.
        Assert.Equal(expired, one);
        Assert.True(one!.IsExpired());
        Assert.False((await store.LoadAsync("two"))!.IsExpired());

        await store.DeleteAsync("one");
        Assert.Null(await new JsonTokenStore(file).LoadAsync("one"));

        File.WriteAllText(file, "{ broken");
        // With the file unreadable, every key loads as null, the same as signed out.
        Assert.Null(await new JsonTokenStore(file).LoadAsync("two"));
    }
}
