/*
 * Unwraps an Avalonia property change into plain values, using the type's default where one side
 * has no value.
 */
using Avalonia;

namespace Weave.Helpers;

public class PropertyChangedArgs<T>(AvaloniaPropertyChangedEventArgs<T> args)
{
    public T OldValue { get; } = args.OldValue.GetValueOrDefault()!;
    public T NewValue { get; } = args.NewValue.GetValueOrDefault()!;
}
