/*
 * Holds page layout settings for a Word document: A4 size, 2.54 margins, 1.27 header and footer,
 * and no page numbers by default.
 */
using System;

public class WordDocumentProperties
{
    public WordDocumentPageSize PageSize { get; set; } = WordDocumentPageSize.A4;
    public WordDocumentOrientation Orientation { get; set; }
    public Decimal TopMargin { get; set; } = 2.54M;
    public Decimal BottomMargin { get; set; } = 2.54M;
    public Decimal LeftMargin { get; set; } = 2.54M;
    public Decimal RightMargin { get; set; } = 2.54M;
    public Decimal Header { get; set; } = 1.27M;
    public Decimal Footer { get; set; } = 1.27M;
    public bool ShowPageNumber { get; set; } = false;
}
