/*
 * Avalonia user control whose constructor does nothing but build its content from the accompanying
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Metadata;
using CommunityToolkit.Mvvm.Input;
using Weave.Controls;
using Weave.ViewModels;

namespace Weave.Views;

public partial class VariableEditorView : UserControl
{
    public VariableEditorView()
    {
        // Named elements from the markup stay unassigned until this call returns, so code that
        // uses them must come after it.
        InitializeComponent();
    }
}
