/*
 * Code-behind for a profile editor control that, once loaded, runs its view model's translation
 * and presentation checks concurrently.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Weave.ViewModels;

namespace Weave.Views;

public partial class ProfileEditorView : UserControl
{
    public ProfileEditorView()
    {
        InitializeComponent();
    }
    
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Nothing runs unless the bound data context is this view model; both checks start before
        // either is awaited.
        if (DataContext is ProfileEditorViewModel vm)
        {
            await Task.WhenAll(
            [
                vm.CheckTranslations(),
                vm.CheckPresentations()
            ]);
        }
    }
}
