/*
 * Observable pairing of a display string with a Roslyn completion item; the generated properties
 * let bindings see either value change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Completion;

namespace Weave.Controls;

public partial class CompletionDisplay(string display, CompletionItem item) : ObservableObject, ICompletionDisplay
{
    [ObservableProperty] private string _display = display;
    [ObservableProperty] private CompletionItem _item = item;
}
