/*
 * Lists where text may be truncated: at its prefix, middle or suffix.
 */
namespace Weave.Converters;

public enum TruncateMode
{
    Prefix = 0,
    Middle = 1,
    Suffix = 2,
}
