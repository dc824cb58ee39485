/*
 * Avalonia user control whose constructor builds its layout from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Weave.Views;

public partial class ProfileRunnerView : UserControl
{
    public ProfileRunnerView()
    {
        InitializeComponent();
    }
}
