/*
 * Code-behind for an Avalonia user control whose constructor only loads the layout declared in
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit.Search;
using Weave.Controls;
using Weave.Services;

namespace Weave.Views
{
    public partial class ScriptEditorView : UserControl
    {
        public ScriptEditorView()
        {
            // Named child controls from the markup can't be used until this call has run.
            InitializeComponent();
        }
    }
}
