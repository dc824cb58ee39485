/*
 * Holds a shared static regex built by BlockRegex for "note" blocks.
 */
using System.Text.RegularExpressions;

namespace Weave.Markdown.Avalonia;

public class NoteBlock
{
	public static Regex Regex = Weave.RegexDefinitions.BlockRegex("note");
}
