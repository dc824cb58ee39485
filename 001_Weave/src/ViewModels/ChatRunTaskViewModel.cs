using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Weave.AI;
using Weave.AI.Tools;

namespace Weave.ViewModels;

/// <summary>A run task view model for the chat panel.  It streams a completion for
/// the given history and reports the accumulated response via the Streamed
/// observable property.</summary>
public partial class ChatRunTaskViewModel : ViewModelBase, ITaskViewModel
{
    private readonly ILlmEngine _engine;
    private readonly IReadOnlyList<ChatMessage> _history;
    private readonly IReadOnlyList<LlmTool> _tools;

    /// <summary>The full response text accumulated while streaming.</summary>
    [ObservableProperty]
    private string _streamed = string.Empty;

    /// <summary>The final response text.</summary>
    public string Result { get; private set; } = string.Empty;

    /// <summary>Set to the exception message when the task fails.</summary>
    public string? Error { get; private set; }

    [ObservableProperty]
    private string _statusMessage = "Running...";

    public ChatRunTaskViewModel(ILlmEngine engine, IReadOnlyList<ChatMessage> history, IReadOnlyList<LlmTool>? tools = null)
    {
        _engine = engine;
        _history = history;
        // A null tool list becomes an empty array, so the engine never receives null.
        _tools = tools ?? Array.Empty<LlmTool>();
    }

    public async Task Run()
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            // No cancellation token is passed, so the run ends only when the stream completes or
            // throws.
            await foreach (var evt in _engine.StreamCompletionAsync(_history, _tools, System.Threading.CancellationToken.None))
            {
                if (evt is ChatTextDelta d)
                {
                    sb.Append(d.Text);
                    // The string is copied before dispatch so the UI update sees the text as of
                    // this delta, while the loop keeps appending to the builder.
                    var snapshot = sb.ToString();
                    await Dispatcher.UIThread.InvokeAsync(() => Streamed = snapshot);
                }
            }

            Result = sb.ToString();
            await Dispatcher.UIThread.InvokeAsync(() => StatusMessage = "Done");
        }
        catch (Exception ex)
        {
            // Whatever streamed before the failure is kept in Result alongside Error.
            Result = sb.ToString();
            Error = ex.Message;
            await Dispatcher.UIThread.InvokeAsync(() => StatusMessage = "Error: " + ex.Message);
        }
    }
}
