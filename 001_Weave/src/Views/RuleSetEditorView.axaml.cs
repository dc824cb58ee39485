/*
 * Avalonia user control whose visual content comes from its paired markup.
 */
using Avalonia.Controls;
using System.Runtime.Versioning;
using Weave.ViewModels;
namespace Weave.Views;
public partial class RuleSetEditorView : UserControl
{
    public RuleSetEditorView()
    {
        // Builds the controls declared in markup; must run before they're accessed.
        InitializeComponent();
    }
}
