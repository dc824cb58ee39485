/*
 * Observable pairing of a display string with a Roslyn method symbol, exposed through the same
 * display interface as completions.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.CodeAnalysis;

namespace Weave.Controls;

public partial class SignatureDisplay(string display, IMethodSymbol item) :  ObservableObject, ICompletionDisplay
{
    [ObservableProperty] private string _display = display;
    [ObservableProperty] private IMethodSymbol _item = item;
}
