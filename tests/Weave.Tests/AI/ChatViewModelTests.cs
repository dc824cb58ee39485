using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Weave.AI;
using Weave.ViewModels;

namespace Weave.Tests.AI;

public class ChatViewModelTests
{
    [AvaloniaFact]
    public async Task SendsAPromptThroughTheOllamaEngine_AndStreamsTheReplyIntoATurn()
    {
        var url = await StandIn.UrlAsync();
        var chat = new ChatViewModel();
        var ollama = chat.AvailableEngines.Single(e => e.Name == "Ollama (local)");
        chat.SelectedEngineDescriptor = ollama with { Factory = () => new OllamaEngine(baseUrl: url) };

        var changedOffTheUiThread = new List<string?>();
        chat.PropertyChanged += (_, e) => { if (!Dispatcher.UIThread.CheckAccess()) changedOffTheUiThread.Add(e.PropertyName); };
        chat.Input = "Weave  this thread";
        await chat.SendCommand.ExecuteAsync(null);

        Assert.Equal([ChatRole.User, ChatRole.Assistant], chat.Turns.Select(t => t.Role));
        Assert.Equal("You said \"Weave  this thread\" (3 words).", chat.Turns[1].Content);
        Assert.Equal("", chat.Input);
        Assert.False(chat.IsBusy);
        Assert.Empty(changedOffTheUiThread);
    }
}
