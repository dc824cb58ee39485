/*
 * Immutable character range between two offsets, with helpers to order the ends, clamp them to a
 * text length, or build a range from a start and length.
 */
namespace Weave.Controls;

public readonly record struct BindableSelection(int Start, int End)
{
    public int Length => End - Start;
    public bool IsEmpty => Length <= 0;

    public BindableSelection Normalized() =>
        Start <= End ? this : new BindableSelection(End, Start);

    public BindableSelection Clamp(int textLength)
    {
        var start = Math.Clamp(Start, 0, textLength);
        var end = Math.Clamp(End, 0, textLength);
        return new BindableSelection(start, end).Normalized();
    }

    /// <summary>
    /// A negative length becomes zero, so (5, -2) yields the empty range (5, 5).
    /// </summary>
    public static BindableSelection FromStartLength(int start, int length)
        => new(start, start + Math.Max(0, length));
}
