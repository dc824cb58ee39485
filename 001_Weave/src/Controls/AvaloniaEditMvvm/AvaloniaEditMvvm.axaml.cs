/*
 * Declares the code-behind half of a partial Avalonia user control whose constructor does no setup
 * of its own.
 */
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Rendering;

namespace Weave.Controls;

public partial class AvaloniaEditMvvm : UserControl
{
    public AvaloniaEditMvvm()
    {
    }
}
