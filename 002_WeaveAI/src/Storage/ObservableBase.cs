using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Weave.AI.Storage;

/// <summary>
/// Shared <see cref="INotifyPropertyChanged"/> plumbing for bindable models:
/// <see cref="SetField"/> stores a new value and raises
/// <see cref="PropertyChanged"/> only when it differs.
/// <see cref="ChatAttachment"/>, <see cref="ChatHistoryEntry"/> and
/// <see cref="RuleSet"/> inherit this.
/// </summary>
public abstract class ObservableBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The compiler fills propertyName with the calling property's name.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        // Equal values raise nothing and return false. The default comparer is used, so reference
        // types compare through their own Equals.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        return true;
    }
}
