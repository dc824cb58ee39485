/*
 * Reports whether the clipboard of the top-level window containing a visual offers any of the
 * given data formats. It returns false when no top level or clipboard exists.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace Weave.Services;

public static class ClipboardHelper
{
    //--------------------------------------------------------------------------------------------------

    public static async Task<bool> ClipboardHasTextAsync(Avalonia.Visual visual, params DataFormat[] allowableFormats)
    {
        var tl = TopLevel.GetTopLevel(visual);

        if (tl?.Clipboard == null)
        {
            return false;
        }

        var formats = await tl.Clipboard.GetDataFormatsAsync();
        var matching = formats.Intersect(allowableFormats);

        return matching.Any();
    }

    //--------------------------------------------------------------------------------------------------
}
