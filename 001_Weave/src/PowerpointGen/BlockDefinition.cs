/*
 * Places one block in a slide's row and column grid, with spans defaulting to one cell, and holds
 * its text alignment and font overrides.
 */
namespace PowerpointGen
{
    public sealed class BlockDefinition
    {
        public string BlockId { set; get; } = "";
        public int Row { set; get; } = 0;
        public int Col { set; get; } = 0;
        public int RowSpan { set; get; } = 1;
        public int ColSpan { set; get; } = 1;
        public TextAlign Alignment { set; get; } = TextAlign.MiddleCenter;
        public FontSpec Font { set; get; } = FontSpec.Inherit();
    }

}
