/*
 * Value type carrying a BindableProperties instance that is fixed at construction and read-only
 * afterward.
 */
namespace Weave.Controls;

public struct EditorRequest
{
    public EditorRequest(BindableProperties properties)
    {
        Properties = properties;
    }

    public BindableProperties Properties { get; }
}
