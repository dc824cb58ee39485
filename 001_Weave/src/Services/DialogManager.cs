/*
 * Maps a context object, usually a view model, to the control that shows it, so dialogs can find
 * their owning top-level window. A view registers itself through the attached Register property,
 * or code calls RegisterMapping. A lookup for a context with no registered view falls back to the
 * desktop main window.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace Weave.Services;

public class DialogManager
{
    /// <summary>
    /// The context is held only as a weak key, so its entry goes away once the context is collected
    /// and the table does not keep view models alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Control> Views = new();

    public static readonly AttachedProperty<object?> RegisterProperty =
        AvaloniaProperty.RegisterAttached<DialogManager, Control, object?>("Register");

    static DialogManager()
    {
        // The old mapping is removed only if it still points at this view, so a context that
        // another view has since claimed keeps that view.
        RegisterProperty.Changed.AddClassHandler<Control>((view, args) =>
        {
            if (args.OldValue != null && Views.TryGetValue(args.OldValue, out var old) && old == view)
                Views.Remove(args.OldValue);
            if (args.NewValue != null)
                RegisterMapping(args.NewValue, view);
        });
    }

    public static object? GetRegister(Control view) => view.GetValue(RegisterProperty);

    public static void SetRegister(Control view, object? context) => view.SetValue(RegisterProperty, context);

    public static void RegisterMapping(object context, Control view) => Views.AddOrUpdate(context, view);

    /// <summary>
    /// A null or unregistered context gives the desktop lifetime's main window, and null under any
    /// other lifetime.
    /// </summary>
    public static TopLevel? GetTopLevelForContext(object? context) =>
        context != null && Views.TryGetValue(context, out var view) ? TopLevel.GetTopLevel(view)
            : (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
