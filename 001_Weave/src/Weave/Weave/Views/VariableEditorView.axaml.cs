using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Metadata;
using CommunityToolkit.Mvvm.Input;
using Weave.Controls;
using Weave.ViewModels;
using Weave.Views.AssetSelectors;

namespace Weave.Views;

public partial class VariableEditorView : UserControl
{
    public VariableEditorView()
    {
        InitializeComponent();
    }
}
