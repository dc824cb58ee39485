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
        return _inner.GetTextRun(textSourceIndex);
    }
}
