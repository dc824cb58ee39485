/// <summary>
/// Names the kinds of asset; Image is the only kind defined.
/// </summary>
public enum AssetKind
{
    Image = 0,
}
