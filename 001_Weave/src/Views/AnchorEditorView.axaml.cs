/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
namespace Weave.Views {
    using Avalonia.Controls;
    
    
    /// <summary>
    /// AnchorEditorView
    /// </summary>
    public partial class AnchorEditorView : UserControl {
        
        public AnchorEditorView() {
            // Builds the child controls from the paired markup; without it the view renders empty.
            InitializeComponent();
        }
    }
}
