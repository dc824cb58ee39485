using CommunityToolkit.Mvvm.ComponentModel;
using Weave.AI;

namespace Weave.ViewModels;

/// <summary>One turn in the slide-out chat panel's conversation history.</summary>
public partial class ChatTurn : ObservableObject
{
    /// <summary>The role this turn plays in the conversation.</summary>
    [ObservableProperty]
    private ChatRole _role;

    /// <summary>The turn's content.  For user turns this is the prompt the user sent;
    /// for assistant turns it is the response from the AI.</summary>
    [ObservableProperty]
    private string _content = string.Empty;

    public bool IsUser => Role == ChatRole.User;
    public bool IsAssistant => Role == ChatRole.Assistant;

    /// <summary>
    /// IsUser and IsAssistant are computed from Role and raise no notifications of their own, so
    /// bindings only refresh when Role changes here.
    /// </summary>
    partial void OnRoleChanged(ChatRole value)
    {
        OnPropertyChanged(nameof(IsUser));
        OnPropertyChanged(nameof(IsAssistant));
    }
}
