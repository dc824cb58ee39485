/*
 * Limits another text source to the range ending at _start + _length. Indices at or past that
 * point yield an end-of-paragraph run, and a character run that crosses it is cut. For example,
 * with start 10 and length 5, a 6-character run at 12 keeps 3 characters.
 */
using Avalonia.Media.TextFormatting;

public class ClippedTextSource : ITextSource
{
    private readonly ITextSource _inner;
    private readonly int _start;
    private readonly int _length;

    public ClippedTextSource(ITextSource inner, int start, int length)
    {
        _inner = inner;
        _start = start;
        _length = length;
    }

    public TextRun GetTextRun(int textSourceIndex)
    {
        if (textSourceIndex >= _start + _length)
            return new TextEndOfParagraph(); // hard stop
        var run = _inner.GetTextRun(textSourceIndex);
        if (run is TextCharacters && textSourceIndex + run.Length > _start + _length)
            return new TextCharacters(run.Text.Slice(0, _start + _length - textSourceIndex), run.Properties);
        return run;
    }
}
