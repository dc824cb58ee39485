using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Weave.Utils;

public static class RegexUtils {
    /// <summary>
    /// Replaces matches in a regex with the result of an async function, supporting nested content.
    /// </summary>
    /// <param name="regex">The pre-configured regex.</param>
    /// <param name="input">The input string.</param>
    /// <param name="replacementAsync">
    /// An asynchronous function that receives the match and returns the replacement string.
    /// </param>
    /// <returns>
    /// The input string with all matches replaced using the provided async function.
    /// </returns>
    public static async Task<string> ReplaceAsync(
        this Regex regex,
        string input,
        Func<Match, Task<string>> replacementAsync
    ) {
        var sb = new StringBuilder(input.Length);
        int lastPos = 0;

        // Matches are taken from the original input and replacements are never rescanned. Nested
        // content expands only when the callback recurses. Callbacks are awaited one at a time, in
        // order.
        foreach (Match match in regex.Matches(input)) {
            // Copies the unmatched text between the previous match and this one.
            sb.Append(input, lastPos, match.Index - lastPos);
            sb.Append(await replacementAsync(match));
            lastPos = match.Index + match.Length;
        }

        // Copies the tail after the last match. With no matches this is the whole input.
        if (input.Length > lastPos)
            sb.Append(input, lastPos, input.Length - lastPos);
        
        try {
            return sb.ToString();
        }
        catch(Exception ex) {
            Console.WriteLine(ex);
        }

        return "";
    }


}
