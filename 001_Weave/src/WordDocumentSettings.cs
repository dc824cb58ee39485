/// <summary>
/// Lists page orientations and page sizes for a Word document.
/// </summary>
public enum WordDocumentOrientation
{
    Portrait = 0,
    Landscape = 1,
}

public enum WordDocumentPageSize
{
    Letter = 0,
    A3 = 1,
    A4 = 2,
    A5 = 3,
}
