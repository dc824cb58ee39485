/*
 * Code-behind that only loads the view's XAML-defined content.
 */
using Avalonia.Controls;

namespace Weave.Views;

public partial class PandocProfileView : UserControl
{
    public PandocProfileView()
    {
        InitializeComponent();
    }
}
