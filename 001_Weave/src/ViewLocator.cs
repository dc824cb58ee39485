/*
 * Finds the view for a view model by replacing "ViewModel" with "View" in its full type name, so
 * Weave.ViewModels.MainViewModel becomes Weave.Views.MainView; when no such type exists, it shows
 * a "Not Found" text block instead.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Weave.ViewModels;

namespace Weave;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }

        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
