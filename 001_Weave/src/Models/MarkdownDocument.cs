/*
 * Holds a markdown document's text, turns it into compiled markdown for preview or export, and
 * provides the editor's formatting commands. Every edit goes through the Document text object, and
 * its Text change notifications set IsChanged and raise Changed. Compile runs a fixed chain of
 * rewrites over a copy of the text, driven by switches in ViewModel.Session. Across calls it keeps
 * rendered slide images in _slidecache, keyed by the raw slide block. The formatting commands
 * rewrite either the selection or the whole selected lines through Document.Set, and variable
 * lookups re-scan the current text on each call.
 */
using Weave.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Weave.Controls;
using Weave.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Avalonia.Platform.Storage;
using Weave.Markdown.Avalonia;

namespace Weave.Models
{
    public partial class MarkdownDocument : BaseDocument
    {
        /// <summary>
        /// Owns the text, selection and caret; each edit in this class is made through its Set
        /// method.
        /// </summary>
        public BindableText Document { get; } = new();
        [ObservableProperty] private bool _isSelected;
        [ObservableProperty] private string? _scrollAnchorId;

        /// <summary>
        /// Maps the full source text of a slide block to its rendered markdown. It is concurrent
        /// because Compile reads and writes it from Task.Run workers. After each slide-rendering
        /// compile, entries whose block no longer appears are evicted.
        /// </summary>
        private ConcurrentDictionary<string, string> _slidecache = new();

        public MarkdownDocument()
        {
            // Only Text changes count as edits, so selection or caret changes leave IsChanged
            // alone.
            Document.PropertyChanged += (sender, args) =>
            {
                switch (args.PropertyName)
                {
                    case nameof(BindableText.Text):
                        IsChanged = true;
                        Changed?.Invoke(this, EventArgs.Empty);
                        break;
                }
            };
        }

        protected override async Task DoLoadAsync(StreamReader reader)
        {
            await Document.LoadAsync(reader);
            ScrollAnchorId = null; // new content, clear
            // Cleared after loading, so a Text change raised while loading does not leave a
            // freshly opened file marked as modified.
            IsChanged = false;
        }

        protected override async Task DoSaveAsync(StreamWriter writer)
        {
            await Document.SaveAsync(writer);
            IsChanged = false;
        }

        public string GetMarkdown() => Document.Text;

        /// <summary>
        /// Replaces the whole text by selecting from 0 to the current length and setting the new
        /// text over it.
        /// </summary>
        public void SetMarkdown(string markdown) => Document.Set(selection: new(0, Document.Text.Length), text: markdown);

        // Variables code

        public object? GetVariable(Type t, string name)
        {
            // Finds the generic overload by reflection and closes it over t, so callers holding
            // only a runtime Type get the same conversion as GetVariable<T>. If no generic
            // overload is found, this returns null.
            var mi = GetType().GetMethods().FirstOrDefault(x => Equals(x.Name, "GetVariable") && x.IsGenericMethod)?.MakeGenericMethod(t);
            return mi?.Invoke(this, [name]);
        }

        public T? GetVariable<T>(string name)
        {
            // Only the first VariableLink whose name group equals name is used, so later
            // definitions of the same name are ignored.
            var match = VariableLink.Regex.Matches(Document.Text).FirstOrDefault(x => x.Groups["name"].Value == name);
            var value = match == null ? "" : new VariableLink().Init(match).Value;
            // A missing variable and an empty value both yield default(T).
            if (string.IsNullOrEmpty(value))
                return default;
            // Nullable targets convert to their underlying type, and invariant culture fixes the
            // number format. For example, "3.5" with T = double? gives 3.5 under any user locale.
            // A value that cannot be converted throws.
            return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }

        public string[] GetVariables()
        {
            // Names are returned in text order, with duplicates kept.
            return VariableLink.Regex.Matches(Document.Text).Select(x => x.Groups["name"].Value).ToArray();
        }

        public event EventHandler? Changed;

        private readonly string HeadingChar = "#";
        private readonly string QuoteChar = ">";
        private readonly string ListStarChar = "*";
        private readonly string ListDashChar = "-";

        /// <summary>
        /// Each step sees the previous step's output and the document text is never modified.
        /// Because linked content is inlined first, formulas and variables inside inlined files are
        /// evaluated too.
        /// </summary>
        public async Task<string> Compile(CompileOptions options = default)
        {
            var s = Document.Text;

            if (options.IncludePreviewAnchors)
            {
                s = MarkdownPreviewAnchors.AddSourceLineMarkers(s);
            }

            if (ViewModel.Session.IncludeLinkedContent || options.InlineImages)
            {
                s = await MarkdownUtils.ReplaceMarkdownLinksWithFileContents(ViewModel, s, Path.GetDirectoryName(FullFileName), retainHeader: false, options.InlineImages, 
                    ViewModel.Session.IncludeLinkedContent);
            }

            if (!ViewModel.Session.IncludeText)
            {
                // When text is excluded, only the matches of BlockRegex("") survive, joined by
                // newlines, and everything between them is dropped.
                var blocks = RegexDefinitions.BlockRegex("").Matches(s);
                s = string.Join("\n", blocks.Cast<Match>().Select(m => m.Value));
            }

            // Each formula link becomes the result of the formula ViewModel holds under that name;
            // an unknown name becomes an empty string.
            s = await RegexUtils.ReplaceAsync(Controls.FormulaLink.Regex, s, 
                async m =>
                {
                    var value = "";
                    var link = new FormulaLink().Init(m);
                    var name = m.Groups["name"].Value;
                    var formula = ViewModel.GetFormula(name);
                    if (formula is not null)
                    {
                        value = await formula.ExecuteAsync(ViewModel, this, formula, link);
                    }
                    return value;
                });

            // Runs after formulas, so variable links are replaced by their display form once
            // formula output is in place.
            s = VariableLink.Regex.Replace(s, m =>
            {
                var link = new VariableLink().Init(m);
                return link.Display();
            });

            s = WordCountLink.Regex.Replace(s, "");

            if (!ViewModel.Session.AlertsVisible)
            {
                s = AlertBlock.Regex.Replace(s, "");
            }

            if (!ViewModel.Session.NotesVisible)
            {
                s = NoteBlock.Regex.Replace(s, "");
            }

            // Slides need both the session switch and a resolved presentations bookmark folder; if
            // either is missing, slide blocks are stripped.
            var presentationsFolder = await DialogHelper.GetBookmarkFolderAsync(ViewModel, ViewModel.Settings.Presentations?.Bookmark);
            if (!ViewModel.Session.SlidesVisible || presentationsFolder == null)
            {
                s = SlideBlock.Regex.Replace(s, "");
            }
            else
            {
                // With RenderSlides off, slide blocks stay as source and the cache is neither read
                // nor pruned.
                if (options.RenderSlides)
                {
                    // remove slides that don't exist any more
                    var slides = new ConcurrentBag<string>();

                    // The template is looked up as "<PresentationTemplate>.txt", ignoring case.
                    var templateItem = await presentationsFolder.GetItemsAsync().FirstOrDefaultAsync(x => x.Name.Equals($"{ViewModel.Session.PresentationTemplate}.txt", StringComparison.OrdinalIgnoreCase));
                    if (templateItem is IStorageFile templateFile)
                    {
                        await using var stream = await templateFile.OpenReadAsync();
                        using var reader = new StreamReader(stream);
                        var content = reader.ReadToEnd();

                        var pageWidth = ViewModel.Session.PreviewWidth.Value - 30; // compensate for padding and vertical scroll bar

                        // An empty template or a width under 1 (PreviewWidth 30 gives pageWidth 0)
                        // skips rendering and leaves the blocks as source. In that case, and when
                        // no template file is found, the slides bag stays empty, so the cleanup
                        // below evicts the whole cache.
                        if (!string.IsNullOrWhiteSpace(content) && pageWidth >= 1)
                        {
                            var renderers = new List<Task<(string, string)>>();

                            var presentation = new PowerpointGen.PresentationTemplate {ViewModel = ViewModel};
                            presentation.Text.Text = content;
                            presentation.Check();

                            var renderer = new SlideRenderer(ViewModel, presentation, pageWidth);

                            // Works in two passes because the Replace evaluator cannot await. The
                            // evaluator puts a fresh GUID placeholder where each block was and
                            // queues a render task. Once all tasks finish, each placeholder is
                            // swapped for its rendered markdown, so slides render in parallel.
                            s = SlideBlock.Regex.Replace(s, m =>
                            {
                                var orig = m.Groups[0].Value;
                                var guid = Guid.NewGuid().ToString();

                                renderers.Add(Task.Run(async () =>
                                {
                                    // On a cache hit, the block reuses the earlier rendering of
                                    // identical text and is recorded as still in use.
                                    if (_slidecache.TryGetValue(orig, out var preview))
                                    {
                                        slides.Add(orig);
                                        return (guid, preview);
                                    }

                                    var previews = await renderer.RenderToDataUri(orig);
                                    // Each rendered page becomes an image link carrying a data
                                    // URI. Pages are separated by "\n  \n" and wrapped in a slide
                                    // container.
                                    var images = string.Join("\n  \n", previews.Select(x => $"![image]({x})"));
                                    (string, string) tuple = (guid, $"::: slide\n{images}\n:::\n  \n");
                                    _slidecache[orig] = tuple.Item2;
                                    slides.Add(orig);
                                    return tuple;
                                }));

                                return guid;
                            });

                            // If any render task throws, WhenAll rethrows and Compile fails before
                            // any placeholder is replaced.
                            await Task.WhenAll(renderers);
                            foreach (var task in renderers)
                            {
                                s = s.Replace(task.Result.Item1, task.Result.Item2);
                            }
                        }
                    }

                    // ToArray snapshots the keys before removal. Any key not used during this
                    // compile is evicted.
                    foreach (var x in _slidecache.Keys.Where(x => x != null && !slides.Contains(x)).ToArray()) // remove slides that don't exist anymore
                    {
                        try
                        {
                            _slidecache.TryRemove(x, out _);
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                }
            }

            // Scripture references are resolved against an XML file built from the translations
            // path plus the session's translation name with an xml extension. For example, path
            // "/t" and translation "abc" give "/t/abc.xml". With no translations path, the bare
            // file name is used.
            s = ScriptureUtils.ReplaceScripture(s, Path.Combine(ViewModel.Settings.Translations?.Path ?? "", Path.ChangeExtension(ViewModel.Session.Translation, "xml")), true);

            if (ViewModel.Session.ImplicitLineBreaks)
            {
                // Turns each newline, after dropping its trailing spaces and tabs, into a markdown
                // hard break; for example "a \nb" becomes "a  \nb".
                s = Regex.Replace(s, @"[ \t]*\n", "  \n");
            }

            return s;
        }

        /// <summary>
        /// Expands the selection, or the caret, to whole lines and applies transform to each line.
        /// It then replaces the span from the first line's start to the last line's end with the
        /// results joined by "\n". With skipBlankLines set, whitespace-only lines pass through
        /// unchanged.
        /// </summary>
        private void TransformLines(Func<string, string> transform, bool skipBlankLines)
        {
            var pos = Document.Caret;
            // Without a selection, start is the caret, so only the caret's line is transformed.
            // Clamping keeps stale offsets inside the text.
            var start = Math.Clamp(Document.Selection.Length > 0 ? Document.Selection.Start : pos, 0, Document.Text.Length);
            var end = Math.Clamp(start + Document.Selection.Length, start, Document.Text.Length);

            var startLine = Document.GetLineFromCaret(Document.Text, start);
            var endLine = Document.GetLineFromCaret(Document.Text, end);

            var startBounds = Document.GetLineBounds(Document.Text, startLine);
            var endBounds = Document.GetLineBounds(Document.Text, endLine);

            // get new lines from transformed lines
            var lines = new List<string>();
            for (int i = startLine; i <= endLine; ++i)
            {
                var bounds = Document.GetLineBounds(Document.Text, i);
                var line = Document.Text.Substring(bounds.start, bounds.end - bounds.start);
                if (skipBlankLines && string.IsNullOrWhiteSpace(line))
                {
                    lines.Add(line);
                    continue;
                }
                lines.Add(transform(line));
            }

            // replace selected region with transformed lines
            var newText = string.Join("\n", lines);
            Document.Set(selection: new(startBounds.start, endBounds.end), text: newText);
        }

        private string PrefixLine(string text, string prefix, int level)
        {
            // remove other prefixes
            text = Regex.Replace(text, @"^[#>*-]*\s+", "").TrimStart();
            // Level 0, used by NoHeading, returns just the stripped text.
            if (level <= 0) return text;
            var s = string.Join("", Enumerable.Repeat(prefix, level));
            s += ' ';
            return s + text;
        }

        [RelayCommand]
        private void Heading1() => TransformLines(x => PrefixLine(x, HeadingChar, 1), true);

        [RelayCommand]
        private void Heading2() => TransformLines(x => PrefixLine(x, HeadingChar, 2), true);

        [RelayCommand]
        private void Heading3() => TransformLines(x => PrefixLine(x, HeadingChar, 3), true);

        [RelayCommand]
        private void Heading4() => TransformLines(x => PrefixLine(x, HeadingChar, 4), true);

        [RelayCommand]
        private void Heading5() => TransformLines(x => PrefixLine(x, HeadingChar, 5), true);

        [RelayCommand]
        private void Heading6() => TransformLines(x => PrefixLine(x, HeadingChar, 6), true);

        [RelayCommand]
        private void NoHeading() => TransformLines(x => PrefixLine(x, HeadingChar, 0), true);

        /// <summary>
        /// Blank lines are prefixed too, so a multi-line quote stays one continuous block.
        /// </summary>
        [RelayCommand]
        private void Quote() => TransformLines(x => PrefixLine(x, QuoteChar, 1), false);

        /// <summary>
        /// Inserts a horizontal rule on its own line in place of the selection.
        /// </summary>
        [RelayCommand]
        private void PageBreak() => Document.Set(text: "\n---\n");

        /// <summary>
        /// Toggles a marker. Repeated copies are stripped from each end independently, and only if
        /// neither end had one is the text wrapped. For example, with "**", "**x**" gives "x", "x"
        /// gives "**x**" and "**x" gives "x".
        /// </summary>
        private string WrapText(string text, string wrap)
        {
            var wrapped = false;

            while (text.StartsWith(wrap))
            {
                text = text.Substring(wrap.Length);
                wrapped = true;
            }

            while (text.EndsWith(wrap))
            {
                text = text.Substring(0, text.Length - wrap.Length);
                wrapped = true;
            }

            if (!wrapped)
            {
                text = $"{wrap}{text}{wrap}";
            }

            return text;
        }

        [RelayCommand]
        private void Bold() => Document.Set(text: WrapText(Document.SelectedText, "**"));

        /// <summary>
        /// A single "*" marker strips every leading and trailing asterisk, so Italic on "**x**"
        /// yields plain "x".
        /// </summary>
        [RelayCommand]
        private void Italic() => Document.Set(text: WrapText(Document.SelectedText, "*"));

        [RelayCommand]
        private void Underline() => Document.Set(text: WrapText(Document.SelectedText, "__"));

        [RelayCommand]
        private void StrikeThrough() => Document.Set(text: WrapText(Document.SelectedText, "~~"));

        /// <summary>
        /// Matches an existing list marker (a bullet, a number, one letter or roman numerals
        /// followed by a period) plus trailing whitespace, so re-listing replaces the marker
        /// instead of stacking.
        /// </summary>
        private static readonly Regex ListPrefix = new(@"^\s*(?:[-*+]|\d+\.|[a-zA-Z]\.|[ivxlcdm]+\.)\s+");

        private Task ListLines(Func<int, string>? prefix)
        {
            var number = 0;
            // number is captured by the lambda, so each non-blank line gets the next index 1, 2, 3
            // in order. Blank lines are skipped and consume no number. With a null prefix, markers
            // are only stripped.
            TransformLines(x => prefix == null ? ListPrefix.Replace(x, "") : $"{prefix(++number)} {ListPrefix.Replace(x, "")}", true);
            return Task.CompletedTask;
        }

        private static string ToRoman(int number)
        {
            var result = "";
            // Greedy subtraction over descending values that include the subtractive pairs; for
            // example, 14 takes "x" and then "iv", giving "xiv". Zero or a negative number gives
            // "".
            foreach (var (value, digits) in new[] { (1000, "m"), (900, "cm"), (500, "d"), (400, "cd"), (100, "c"), (90, "xc"), (50, "l"), (40, "xl"), (10, "x"), (9, "ix"), (5, "v"), (4, "iv"), (1, "i") })
                for (; number >= value; number -= value)
                    result += digits;
            return result;
        }

        [RelayCommand]
        private Task NoList()
        {
            return ListLines(null);
        }

        [RelayCommand]
        private Task UnorderedList()
        {
            return ListLines(_ => ListDashChar);
        }

        [RelayCommand]
        private Task NumericList()
        {
            return ListLines(i => $"{i}.");
        }

        [RelayCommand]
        private Task AlphabeticList()
        {
            // Letters wrap after 26, so item 27 is labelled "a." again.
            return ListLines(i => $"{(char)('a' + (i - 1) % 26)}.");
        }

        [RelayCommand]
        private Task RomanList()
        {
            return ListLines(i => $"{ToRoman(i)}.");
        }

        private string Blockify(string text, string tag)
        {
            // The leading and trailing newlines put the ::: fences on their own lines even when
            // the selection sits mid-line.
            return $"\n::: {tag}\n{text}\n:::\n";
        }

        [RelayCommand]
        private void InsertNote() => Document.Set(text: Blockify(Document.SelectedText, "note"));

        [RelayCommand]
        private void InsertAlert() => Document.Set(text: Blockify(Document.SelectedText, "alert"));

        [RelayCommand]
        private void InsertSlide() => Document.Set(text: Blockify(Document.SelectedText, "slide"));

        [RelayCommand]
        private Task ExpandAll()
        {
            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task CollapseAll()
        {
            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task ExpandBlocks()
        {
            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task CollapseBlocks()
        {
            return Task.CompletedTask;
        }

        [RelayCommand]
        private Task InsertFootnote()
        {
            var text = Document.Text;
            var caret = Math.Clamp(Document.Caret, 0, text.Length);
            // The next number is one more than the highest existing [^n], or 1 when there is none.
            var number = Regex.Matches(text, @"\[\^(\d+)\]").Select(m => int.Parse(m.Groups[1].Value)).DefaultIfEmpty(0).Max() + 1;
            // The definition is appended before the reference is inserted, because text.Length was
            // captured up front. Inserting at the caret first would shift the end, and the
            // definition would land before the last characters. A newline is added first when the
            // text doesn't already end with one, which leaves a blank line before the definition.
            Document.Set(selection: new(text.Length, text.Length), caret: text.Length, text: $"{(text.EndsWith('\n') ? "" : "\n")}\n[^{number}]: ");
            Document.Set(selection: new(caret, caret), caret: caret, text: $"[^{number}]");
            return Task.CompletedTask;
        }
    }
}
