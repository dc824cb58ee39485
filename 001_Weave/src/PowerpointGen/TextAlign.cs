/*
 * Block text positions: a vertical part Top, Middle or Bottom, then a horizontal one.
 */
namespace PowerpointGen
{
    public enum TextAlign
    {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight,
    }
}
