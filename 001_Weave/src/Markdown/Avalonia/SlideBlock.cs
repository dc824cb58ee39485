/*
 * Holds a shared static regex built by BlockRegex for "slide" blocks.
 */
using System.Text.RegularExpressions;

namespace Weave.Markdown.Avalonia;

public class SlideBlock
{
	public static Regex Regex = Weave.RegexDefinitions.BlockRegex("slide");
		
}
