/*
 * Avalonia user control whose constructor just loads its XAML-declared content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace Weave.Views;

public partial class WordProfileView : UserControl
{
    public WordProfileView()
    {
        // Must run before any named child controls are accessed.
        InitializeComponent();
    }
}
