/*
 * Flags choosing which editor properties take part in binding, combinable with bitwise OR.
 */
namespace Weave.Controls;

[Flags]
public enum BindableProperties
{
    None = 0,
    Text = 1,
    Selection = 2,
    Caret = 4,
    SelectedText = 8,
    /// <summary>
    /// All is 15, that is 1 + 2 + 4 + 8, so it sets every flag above.
    /// </summary>
    All = 15,
}
