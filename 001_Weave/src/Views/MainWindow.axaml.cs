/*
 * Creates the view model, registers it for dialogs, loads the session once the window opens, saves
 * it synchronously while closing, and disposes it when closed.
 */
using Avalonia.Controls;
using Weave.Services;
using Weave.ViewModels;

namespace Weave.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        var viewModel = new MainViewModel();
        DialogManager.RegisterMapping(viewModel, this);
        Opened += async (_, _) =>
        {
            DataContext = viewModel;
            await viewModel.LoadSession();
        };
        Closing += (_, _) => Task.Run(() => viewModel.UpdateSession(null)).Wait();
        Closed += (_, _) => viewModel.Dispose();
    }
}
