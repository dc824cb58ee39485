/*
 * Once the view is loaded, it asks its view model to check formulae.
 */
using Weave.Services;
using Weave.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace Weave.Views;

public partial class FormulaSelectionView : UserControl
{
    public FormulaSelectionView()
    {
        InitializeComponent();
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // The type test skips the check when DataContext is null or not a ViewModelBase.
        if (DataContext is ViewModelBase vm)
        {
            vm.CheckFormulae();
        }
    }
}
