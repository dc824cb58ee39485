/*
 * Code-behind for a user control that builds its visual tree from markup when it is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Weave.Views
{
  public partial class UrlEditorView : UserControl
  {

    public UrlEditorView()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Loads the XAML that is compiled for this type into this instance.
    /// </summary>
    private void InitializeComponent()
    {
      AvaloniaXamlLoader.Load(this);
    }
  }
}
