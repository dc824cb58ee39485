using Avalonia;
using Avalonia.Controls;
using Weave.Controls;
using Weave.Services;

namespace Weave.Views;

public partial class PresentationEditorView : UserControl {
    public PresentationEditorView() {
        // Builds the child controls declared in the paired AXAML markup for this view.
        InitializeComponent();
    }
}
