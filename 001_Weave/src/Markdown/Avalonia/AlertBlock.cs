/*
 * Holds a shared static regex built by BlockRegex for "alert" blocks.
 */
using System.Text.RegularExpressions;

namespace Weave.Markdown.Avalonia;

public class AlertBlock
{
	public static Regex Regex = Weave.RegexDefinitions.BlockRegex("alert");
}
