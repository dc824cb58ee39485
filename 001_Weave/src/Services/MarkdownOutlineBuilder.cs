using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.DependencyInjection;
using Markdig;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System;
using System.Collections.ObjectModel;
using Weave.Controls;
using Weave.Models;
using Weave.Services;
using Weave.Utils;
using Weave.ViewModels;

namespace Weave.Services;

public static class MarkdownOutlineBuilder
{
    private static MarkdownPipeline _pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()                          // many extras
        .UsePipeTables()      // Markdig.Extensions.Tables
        .ConvertAnchorsToLinks(null)
        .Build();

    /// <summary>
    /// Walks the Markdown AST and figures out which nodes mean anything to the whole document, extracting their titles and word counts, and generates a structure with nodes containing their children and the count rolled up.
    /// </summary>
    /// <param name="markdown"></param>
    /// <param name="level"></param>
    /// <returns></returns>
    public static ObservableCollection<DocumentNode> BuildOutline(string markdown, int level)
    {
        var doc = Markdig.Markdown.Parse(markdown, _pipeline);
        var roots = new ObservableCollection<DocumentNode>();
        var stack = new Stack<DocumentNode>();
        // Stays null until the first heading within level, so blocks before it are counted under
        // no node.
        DocumentNode? currentParent = null;     

        // Only top-level blocks are walked; headings nested inside quotes or lists never become
        // outline nodes.
        foreach (var block in doc)
        {
            // Deeper headings fall through to the word-count branch, where ExtractBlockText yields
            // "" for them, so they add nothing.
            if (block is HeadingBlock heading && heading.Level <= level)
            {
                // heading.Line is 0-based; the +1 makes LineNumber 1-based, which RemapLineNumbers
                // relies on.
                var node = new DocumentNode
                {
                    Name = ExtractText(heading, markdown),
                    Target = ExtractTarget(heading, markdown),
                    Level = heading.Level,
                    LineNumber = heading.Line + 1
                };

                // Pops siblings and deeper nodes so the top is the nearest shallower heading. E.g.
                // stack H1,H2 and a new H2 pops to H1; an H1 then H3 jump nests H3 directly under
                // H1.
                while (stack.Count > 0 && stack.Peek().Level >= heading.Level)
                    stack.Pop();

                if (stack.Count == 0)
                    roots.Add(node);
                else
                    stack.Peek().Children.Add(node);

                stack.Push(node);
                currentParent = node;
            }
            else if (currentParent != null)
            {
                // Count words only under headings within level
                currentParent.WordCount += CountWords(block);
            }
        }

        // The return value is discarded; each node stores its own totals.
        foreach (var root in roots)
            ComputeRolledUpCount(root, (0, 0));

        return roots;
    }

    public static int CountTotalWords(string markdown, int level)
    {
        var nodes = BuildOutline(markdown, level);
        // Root totals already include all descendants, so summing roots counts each word once.
        return nodes.Sum(node => node.TotalWordCount);

    }

    public static async Task<ObservableCollection<DocumentNode>> BuildOutlineAsync(ViewModelBase viewModel, string source, string? basePath, int level, int maxDepth = 32)
    {
        // Holds only the current include chain (entries leave in finally), so a file may be
        // included many times but never inside itself.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // files already being expanded, to avoid loop explosions
        // forcedOrigin 0 means top-level lines keep their own 1-based line numbers.
        var expanded = await ExpandLinkedFiles(viewModel, source ?? "", basePath, visited, 0, maxDepth, 0);
        var result = BuildOutline(expanded.Text, level);
        // So click-to-scroll and LineNumber refer to the ORIGINAL source file, not
        // the expanded (included-files) composite. Anything whose origin was
        // determined by an include gets rewired to its parent line in the outer file.
        RemapLineNumbers(result, expanded.Origins);
        return result;
    }

    private static async Task<(string Text, int[] Origins)> ExpandLinkedFiles(
        ViewModelBase viewModel, string source, string? basePath,
        HashSet<string> visited, int depth, int maxDepth, int forcedOrigin)
    {
        // Normalise CRLF so every entry is one line; origins must stay index-aligned with the
        // lines written to sb.
        var lines = source.Replace("\r\n", "\n").Split('\n');
        var sb = new System.Text.StringBuilder(source.Length);
        var origins = new List<int>(lines.Length);

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            int origin = forcedOrigin > 0 ? forcedOrigin : i + 1;

            var trimmed = line.Trim();
            bool includedNested = false;

            if (depth < maxDepth && trimmed.Length > 0)
            {
                var m = Weave.Controls.FileLink.Regex.Match(trimmed);
                // A nest must be alone on its line, must NOT be a transclusion/inline bang,
                // and must resolve to a real text file.
                if (m.Success && m.Index == 0 && m.Length == trimmed.Length && m.Groups["bang"].Value.Length == 0)
                {
                    var inner = m.Groups["inner"].Value.Trim();
                    if (!inner.StartsWith('{') && !string.IsNullOrEmpty(basePath))
                        inner = System.IO.Path.Combine(basePath, inner);
                    var file = await SafeGetFile(viewModel, inner);
                    if (file is not null && Weave.Utils.FileUtils.LooksLikeTextFile(file.Name))
                    {
                        // Keyed by absolute URI when the storage file has a path, else by the
                        // combined string, compared case-insensitively.
                        var canonical = file.Path?.AbsoluteUri ?? inner;
                        if (visited.Add(canonical))
                        {
                            // Read or nested-expansion failures propagate out of the whole build;
                            // finally only restores visited.
                            try
                            {
                                await using var s = await file.OpenReadAsync();
                                using var r = new StreamReader(s);
                                var content = await r.ReadToEndAsync();
                                // Nested file's own internal links resolve relative to ITS directory.
                                var subBase = System.IO.Path.GetDirectoryName(inner) ?? basePath ?? string.Empty;
                                // Everything in the nested subtree maps to THIS original line.
                                var sub = await ExpandLinkedFiles(viewModel, content, subBase, visited, depth + 1, maxDepth, forcedOrigin: origin);
                                // sub.Text always ends in '\n', so the split yields a trailing
                                // empty entry and each include adds one blank line, also mapped to
                                // origin.
                                foreach (var l in sub.Text.Split('\n'))
                                {
                                    sb.Append(l).Append('\n');
                                    origins.Add(origin);          // same origin for all lines of the transcluded file
                                }
                                includedNested = true;
                            }
                            finally { visited.Remove(canonical); }   // allow re-including the same file at a different point
                        }
                    }
                }
            }

            // Any link that was not expanded (depth limit, unresolved, non-text or already in the
            // chain) stays as literal text.
            if (!includedNested) {
                sb.Append(line).Append('\n');
                origins.Add(origin);
            }
        }
        return (sb.ToString(), origins.ToArray());
    }

    private static async Task<IStorageFile?> SafeGetFile(ViewModelBase viewModel, string inner)
    {
        // Any lookup failure becomes null, leaving the link line unexpanded.
        try { return await DialogHelper.GetRelativeFileAsync(viewModel, inner); }
        catch { return null; }
    }

    private static void RemapLineNumbers(IEnumerable<DocumentNode> nodes, int[] origins)
    {
        foreach (var n in nodes)
        {
            var idx = n.LineNumber - 1;       // LineNumber is 1-based
            // Out-of-range lines keep their LineNumber unchanged.
            if (idx >= 0 && idx < origins.Length)
                n.LineNumber = origins[idx];
            RemapLineNumbers(n.Children, origins);
        }
    }


    /// <summary>
    /// Recursively rolls up the word counts and targets of each node and its children.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="current"></param>
    private static (int, int) ComputeRolledUpCount(DocumentNode node, (int, int) current)
    {
        // Start with the total from this node
        var totals = (node.WordCount, node.Target);

        // Add each child's total
        foreach (var child in node.Children)
            totals = ComputeRolledUpCount(child, totals);

        // totals is this node plus every descendant. E.g. own (100, 500), children (50, 0) and
        // (30, 200) give (180, 700).
        node.TotalWordCount = totals.Item1; // Store the rolled-up total in the node itself for potential UI display
        node.TotalTarget = totals.Item2;
        // Threads the caller's accumulator through, so siblings add up across successive calls.
        return (current.Item1 + totals.Item1, current.Item2 + totals.Item2); // Add this node's total to the current total and return
    }

    private static string ExtractText(HeadingBlock heading, string source)
    {
        // Clamp keeps Substring in range if the span start exceeds the text.
        var start = Math.Clamp(heading.Span.Start, 0, source.Length);
        int end = source.IndexOf('\n', start);
        if (end < 0) end = source.Length;
        // Drop a trailing '\r' so CRLF input passed straight to BuildOutline leaves no stray
        // character in the title.
        if (end > start && source[end - 1] == '\r') end--;

        var headingLine = source.Substring(start, end - start);

        // Strip the ATX marker and any closing hashes.
        var text = System.Text.RegularExpressions.Regex.Replace(headingLine, @"^\s*#{1,6}\s*", "");
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\s*#+\s*$", "");

        // Strip any [42] word-count markers — regardless of whether they'd be valid wikilinks.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"\x5B(\d+)\x5D", "");
        // Applied after bare digit markers are gone, so both marker forms are stripped from the
        // title.
        text = WordCountLink.Regex.Replace(text, "");

        // Replace any variable links with their current values
        text = VariableLink.Regex.Replace(text, m => new VariableLink().Init(m).Display());

        return text.Trim();
    }

    private static int ExtractTarget(HeadingBlock heading, string source)
    {
        var start = Math.Clamp(heading.Span.Start, 0, source.Length);
        int end = source.IndexOf('\n', start);
        if (end < 0) end = source.Length;
        if (end > start && source[end - 1] == '\r') end--;

        var headingLine = source.Substring(start, end - start);

        // [edited words/target] — any valid numbers accepted here, unlike bare brackets.
        var match = WordCountLink.Regex.Match(headingLine);
        // A WordCountLink takes precedence over a bare [digits]; only the first match counts.
        if (match.Success)
            return new WordCountLink().Init(match).Value;

        // Bare [target] — just digits.
        var legacyMatch = System.Text.RegularExpressions.Regex.Match(headingLine, @"\[(\d+)\]");
        // TryParse fails on digits too large for int, so such a target falls through to 0.
        if (legacyMatch.Success && int.TryParse(legacyMatch.Groups[1].Value, out int target))
            return target;

        return 0;
    }
    private static int CountWords(Block block)
    {
        return MarkdownUtils.CountWords(ExtractBlockText(block));
    }

    private static string ExtractBlockText(Block block)
    {
        if (block is ParagraphBlock para)
            return string.Concat(para.Inline!.Descendants<LeafInline>().Select(i => i is LineBreakInline ? " " : i.ToString()));
        if (block is QuoteBlock quote)
            return string.Join(" ", quote.Select(ExtractBlockText));
        if (block is ListBlock list)
            return string.Join(" ", list.Select(ExtractBlockText));
        if (block is ListItemBlock item)
            return string.Join(" ", item.Select(ExtractBlockText));
        if (block is ContainerBlock container)
            return string.Join(" ", container.Select(ExtractBlockText));

        // Leaf blocks other than paragraphs, such as headings and code blocks, count zero words.
        return "";
    }
}
public static class PathUtils
{
    public enum PathType
    {
        Absolute,    // e.g. C:\Foo\bar.txt or /usr/bar.txt
        Relative,    // e.g. ../bar.txt or ./subdir/bar.txt
        FileOnly     // e.g. bar.txt  (relative to working directory)
    }

    public static string GetRelativePath(string fromPath, string toPath)
    {
        // Empty strings are rejected too, with ArgumentNullException.
        if (string.IsNullOrEmpty(fromPath)) throw new ArgumentNullException(nameof(fromPath));
        if (string.IsNullOrEmpty(toPath)) throw new ArgumentNullException(nameof(toPath));

        // Make sure fromPath ends with a separator so it is treated as a directory:
        if (!fromPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            fromPath = $"{fromPath}{Path.DirectorySeparatorChar}";

        // Both paths must be absolute; a relative string makes the Uri constructor throw
        // UriFormatException.
        var fromUri = new Uri(fromPath);
        var toUri = new Uri(toPath);

        // Different schemes (e.g. C: vs. “file://host”): can’t be relative
        if (fromUri.Scheme != toUri.Scheme)
        {
            // toPath is returned unchanged, still absolute.
            return toPath;
        }

        // MakeRelativeUri returns a Uri that is the relative from fromUri → toUri.
        // Then UnescapeDataString + Replace('/',…) to restore native separators.
        var relativeUri = fromUri.MakeRelativeUri(toUri);
        // MakeRelativeUri escapes its result, hence the unescape. E.g. /a/b/ to /a/c/d.txt gives
        // ../c/d.txt.
        return Uri.UnescapeDataString(relativeUri.ToString())
                              .Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Determine whether <paramref name="path"/> is:
    ///  1) Just a file name (no folder): e.g. "bar.txt"
    ///  2) A relative path (folder or ../ or ./ leading): e.g. "sub/bar.txt" or "../bar.txt"
    ///  3) An absolute path (rooted): e.g. "C:\Windows\foo.txt" or "/usr/foo.txt"
    /// </summary>
    public static PathType GetPathType(string path)
    {
        // Whitespace-only input is rejected as well as null and empty.
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentNullException(nameof(path));

        // Trim any extraneous spaces:
        path = path.Trim();

        // If there are no directory separators AND it doesn’t start with "." → it’s just a filename:
        if (!path.Contains(Path.DirectorySeparatorChar) &&
            !path.Contains(Path.AltDirectorySeparatorChar) &&
            !path.Contains(":") &&
            !path.StartsWith("."))
        {
            // The ':' test keeps drive-style paths like "C:foo" out of FileOnly; a leading dot
            // (".hidden") counts as relative.
            return PathType.FileOnly;
        }

        // If Path.IsPathRooted(fullPath) → it’s absolute (begins with drive letter or "\\" or "/")
        if (Path.IsPathRooted(path))
            return PathType.Absolute;

        // Otherwise (starts with ".", "..", or a subfolder) → relative
        return PathType.Relative;
    }
}
