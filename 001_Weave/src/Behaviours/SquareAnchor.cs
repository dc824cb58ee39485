/*
 * Lists the two square dimensions, height or width, that can act as the anchor.
 */
namespace Weave.Behaviours;

public enum SquareAnchor
{
    Height = 0,
    Width = 1,
}
