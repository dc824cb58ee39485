/*
 * Avalonia user control whose constructor only loads the layout declared in its paired XAML.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Weave.Services;
using Weave.ViewModels;

namespace Weave.Views;

public partial class FileLinkEditorView : UserControl
{
    public FileLinkEditorView()
    {
        // Named controls from the XAML are unset until this call returns.
        InitializeComponent();
    }
}
