using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Weave.Controls;
using Weave.Services;
using Weave.ViewModels;

namespace Weave.Utils;

public static class MarkdownUtils {
    /// <summary>
    /// Counts the words in <paramref name="text"/>.
    /// </summary>
    /// <param name="text">The text.</param>
    /// <returns>The word count.</returns>
    public static int CountWords(string text) {
        // Null, empty and whitespace-only text all count as 0.
        if (string.IsNullOrWhiteSpace(text)) {
            return 0;
        }

        // A word is any maximal run of non-whitespace, so "a-b, c" counts 2.
        return Regex.Matches(text, @"\S+").Count;
    }

    /// <summary>
    /// Replaces file links in a markdown.
    /// </summary>
    /// <param name="viewModel">The view model used to resolve files and settings.</param>
    /// <param name="input">The raw Markdown.</param>
    /// <param name="basePath">Directory to resolve relative links against (optional).</param>
    /// <param name="retainHeader">Include the file name header or not.</param>
    /// <param name="inlineImages">Allow inlining images or not.</param>
    /// <param name="inlineTextFiles">Allow inlining text files or not.</param>
    /// <param name="maxDepth">Max recursion depth to guard against deep include chains.</param>
    /// <returns>The updated markdown with files inlined.</returns>
    public static async Task<string> ReplaceMarkdownLinksWithFileContents(ViewModelBase viewModel, string input, string basePath, bool retainHeader, bool inlineImages, bool inlineTextFiles = true, int maxDepth = 32) {
        if (string.IsNullOrWhiteSpace(input)) {
            return "";
        }

        var baseDir = ResolveBaseDirectory(basePath);
        // Holds the canonical paths of includes that are still being expanded. It is compared
        // case-insensitively.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // cycle detection

        return await Process(viewModel, input, baseDir, retainHeader, inlineImages, inlineTextFiles, visited, depth: 0, maxDepth);
    }

    private static async Task<string> Process(ViewModelBase viewModel, string text, string baseDir, bool retainHeader, bool inlineImages, bool inlineTextFiles, HashSet<string> visited, int depth, int maxDepth) {
        // Past maxDepth the text is returned with its links left as they are. With the default 32,
        // depths 0 through 32 are expanded.
        if (depth > maxDepth) {
            return text;
        }

        return await RegexUtils.ReplaceAsync(FileLink.Regex, text, async m => {
            var bang = m.Groups["bang"].Value; // "!" if image-style
            var label = m.Groups["label"].Value;
            var innerRaw = m.Groups["inner"].Value.Trim();
            // Links starting with '{' are placeholder paths and are not joined to baseDir.
            // Path.Combine keeps rooted paths unchanged.
            if (!innerRaw.StartsWith('{'))
                innerRaw = Path.Combine(baseDir, innerRaw);

            // Resolve the file link check
            var file = await DialogHelper.GetRelativeFileAsync(viewModel, innerRaw);
            if (file is null) {
                // Not a file link, return the original match from markdown text
                return m.Value;
            }
            
            // === IMAGE FILE ===
            if (FileUtils.LooksLikeImageFile(file.Name) || FileUtils.LooksLikeVideoFile(file.Name)) {
                // If inlining is on, images and videos fall through to the branches below.
                if (!inlineImages) {
                    // The images will later be retrieved as binary files like native images
                    return BuildMediaFileReference(file.Path.AbsoluteUri, file.Name, bang, label);
                }
            }

            // === TEXT FILE === *.md, *.txt
            if (FileUtils.LooksLikeTextFile(file.Name) && inlineTextFiles) {
                // Keyed on the joined link path, not file.Path, so the same file reached by
                // differently spelled links is tracked by each spelling.
                var canon = CanonicalPath(innerRaw);
                if (!visited.Add(canon)) {
                    return $"<!-- Skipped circular include: {innerRaw} -->";
                }

                await using var s = await file.OpenReadAsync();
                using var reader = new StreamReader(s);
                var content = await reader.ReadToEndAsync();

                // Links nested in an included file resolve against that file's directory.
                var subDirectory = Path.GetDirectoryName(innerRaw) is { Length: > 0 } directory ? directory : baseDir;
                var processed = await Process(viewModel, content, subDirectory, retainHeader, inlineImages, inlineTextFiles, visited, depth + 1, maxDepth);

                // The entry is removed after expansion, so only ancestors block an include. The
                // same file may be included twice in sequence.
                visited.Remove(canon);

                return retainHeader && !string.IsNullOrWhiteSpace(label)
                    ? $"{label}\n\n{processed}"
                    : processed;
            }
            
            // === IMAGE === *.jpg, *.png, *.gif, *.svg
            if (FileUtils.LooksLikeImageFile(file.Name) && inlineImages) {
                // Always render the images as base64 so the exported document can also reference them
                await using var s = await file.OpenReadAsync();
                // Every image is re-encoded as JPEG, whatever its source format.
                var base64 = ImageUtils.ImageFileToBase64Jpeg(s);
                return $"![&nbsp;](data:image/jpeg;base64,{base64})";
            }

            // === VIDEO === *.mp4
            if (FileUtils.LooksLikeVideoFile(file.Name) && inlineImages) {
                await using var s = await file.OpenReadAsync();
                using MemoryStream ms = new();
                // The whole video is buffered in memory before encoding.
                await s.CopyToAsync(ms);
                var video = Convert.ToBase64String(ms.ToArray());
                return $"![](data:video;base64,{video})";
            }
            
            // Fallback: normalize path and return rebuilt link
            var normalized = innerRaw
                .Replace("{blocks}", viewModel.Settings.Blocks?.Path)
                .Replace("{profiles}", viewModel.Settings.Profiles?.Path)
                .Replace("{themes}", viewModel.Settings.Themes?.Path)
                .Replace("{documents}", viewModel.Settings.Documents?.Path);

            // Links with a scheme or an absolute URI are kept as written. Others become absolute
            // paths that use '/'.
            if (!LooksLikeScheme(normalized) && !IsAbsoluteUri(normalized)) {
                normalized = MakeAbsolutePath(baseDir, normalized).Replace('\\', '/');
            }

            // Rebuild a clean markdown-style link/image
            var rebuilt = new StringBuilder();
            if (bang.Length > 0) {
                rebuilt.Append('!');
            }
            rebuilt.Append('[').Append(label).Append(']').Append('(').Append(normalized);

            rebuilt.Append(')');
            return rebuilt.ToString();
        });
    }

    private static string BuildMediaFileReference(string uri, string fileName, string bang, string label) {
        // The file name is the alt text when the label is blank.
        var altText = string.IsNullOrWhiteSpace(label) ? fileName : label;

        if (FileUtils.LooksLikeVideoFile(fileName) && bang.Length > 0) {
            // Many renderers (including Avalonia.HtmlRenderer) do not handle markdown video syntax
            // `![text](video.mp4)` as a resource — they only create inline <img> elements for images.
            // Explicit <video> is the robust cross-renderer path.
            return $"<video controls src=\"{uri}\">{altText}</video>";
        }

        var reference = new StringBuilder();
        if (bang.Length > 0) {
            reference.Append('!');
        }

        reference.Append('[').Append(altText).Append(']').Append('(').Append(uri).Append(')');
        return reference.ToString();
    }

    private static string GetMimeTypeFromExtension(string ext) {
        ext = ext?.ToLowerInvariant();
        return ext switch {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".tif" or ".tiff" => "image/tiff",
            _ => "application/octet-stream"
        };
    }

    private static (string url, string title) ExtractUrlAndTitle(string inner) {
        var m = Regex.Match(inner, @"^(?<url>.*?)(?:\s+)(?<title>""[^""]*"")\s*$");
        if (m.Success) {
            var url = m.Groups["url"].Value.TrimEnd();
            var title = m.Groups["title"].Value; // includes the quotes
            return (url, title);
        }

        return (inner, null);
    }

    /// <summary>
    /// Blank input uses the current directory. An existing directory is used as is, and any other
    /// path is treated as a file whose parent is used.
    /// </summary>
    private static string ResolveBaseDirectory(string? basePath) {
        if (string.IsNullOrWhiteSpace(basePath))
            return Directory.GetCurrentDirectory();

        // If a file path was provided, use its folder; if folder provided, use it directly
        var full = Path.GetFullPath(basePath);
        if (Directory.Exists(full)) {
            return full;
        } // folder

        return Path.GetDirectoryName(full) ?? Directory.GetCurrentDirectory();
    }

    private static bool IsAbsoluteUri(string s) {
        return Uri.TryCreate(s, UriKind.Absolute, out var uri) && uri.IsAbsoluteUri;
    }

    private static bool LooksLikeScheme(string s) {
        var i = s.IndexOf(':');
        if (i <= 0) {
            return false;
        }

        if (i == 1 && char.IsLetter(s[0])) {
            return false;
        } // Windows C:\path

        return true;
    }

    private static string MakeAbsolutePath(string baseDir, string maybeRelative) {
        if (Path.IsPathRooted(maybeRelative)) {
            return Path.GetFullPath(maybeRelative);
        }

        return Path.GetFullPath(Path.Combine(baseDir, maybeRelative));
    }

    private static string CanonicalPath(string path) {
        // Normalize the path; also remove trailing separators for consistency
        var full = Path.GetFullPath(path);
        // Trailing separators are trimmed so "docs/" and "docs" give the same key.
        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    private static bool IsQuoted(string s) {
        return s.Length >= 2 && s[0] == '"' && s[^1] == '"';
    }

    private static string Unquote(string s) {
        return s.Substring(1, s.Length - 2);
    }

    private static int IndexOfHashOutsideQuotes(string s) {
        var inQuotes = false;
        for (var i = 0; i < s.Length; i++) {
            var c = s[i];
            if (c == '"') {
                inQuotes = !inQuotes;
            }
            else if (!inQuotes && c == '#') {
                return i;
            }
        }

        return -1;
    }
}
