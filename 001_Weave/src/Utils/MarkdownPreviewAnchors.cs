/*
 * Marks block-starting Markdown source lines and turns those marks into HTML anchors, so a
 * rendered preview can scroll to match the editor. AddSourceLineMarkers puts an HTML comment above
 * each chosen line before rendering, and ReplaceMarkersWithAnchors then swaps each surviving
 * comment for an empty span with a stable id. GetAnchorLines picks the lines, skipping fenced code
 * and slide containers. The two lookup methods rerun that selection on the same normalized text,
 * so their line numbers agree with the inserted markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Weave.Utils;

/// <summary>
/// Adds stable, HTML-only source line markers for split preview scroll sync.
/// Kept separate from MarkdownUtils to avoid crowding that file.
/// </summary>
public static class MarkdownPreviewAnchors {
    private const string IdPrefix = "weave-source-line-";

    /// <summary>
    /// Matches the comment written by AddSourceLineMarkers, allowing any whitespace after the
    /// opening and before the closing of the comment.
    /// </summary>
    private static readonly Regex MarkerRegex = new(
        "<!--\\s*weave-source-line:(?<line>\\d+)\\s*-->",
        RegexOptions.Compiled);

    public static string GetAnchorId(int lineNumber) {
        return $"{IdPrefix}{Math.Max(1, lineNumber)}";
    }
    
    public static string? GetAnchorIdForLine(string markdown, int lineNumber) {
        if (string.IsNullOrEmpty(markdown))
            return null;
        
        var anchorLine = GetAnchorLineForLine(markdown, lineNumber);
        // A result of 0 means the text had no anchor lines at all.
        if (anchorLine <= 0)
            return null;
        
        return GetAnchorId(anchorLine);
    }
    
    public static string? GetAnchorIdAtOrAfterLine(string markdown, int lineNumber) {
        if (string.IsNullOrEmpty(markdown))
            return null;
        
        var anchorLine = GetAnchorLineAtOrAfterLine(markdown, lineNumber);
        if (anchorLine <= 0)
            return null;
        
        return GetAnchorId(anchorLine);
    }

    public static string AddSourceLineMarkers(string markdown) {
        if (string.IsNullOrEmpty(markdown))
            return markdown ?? string.Empty;

        // CRLF and lone CR become LF so that line numbers match those computed by the lookup
        // methods, which normalize the same way.
        var normalized = markdown.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var anchorLines = GetAnchorLines(lines);
        var result = new System.Text.StringBuilder(markdown.Length + anchorLines.Count * 32);

        for (var i = 0; i < lines.Length; i++) {
            var lineNumber = i + 1;
            // The marker sits on its own line above the anchored line, and AppendLine uses
            // Environment.NewLine, so the output can mix that newline with the LF separators
            // between source lines.
            if (anchorLines.Contains(lineNumber))
                result.Append("<!-- weave-source-line:").Append(lineNumber).AppendLine(" -->");

            result.Append(lines[i]);
            if (i < lines.Length - 1)
                result.Append('\n');
        }

        return result.ToString();
    }

    public static string ReplaceMarkersWithAnchors(string html) {
        if (string.IsNullOrEmpty(html))
            return html;

        return MarkerRegex.Replace(html, match => {
            var lineNumber = int.Parse(match.Groups["line"].Value);
            // The span has zero height and hides overflow, so it can be a scroll target without
            // changing the layout.
            return "<span id=\"" + GetAnchorId(lineNumber) + "\" style=\"display:block;height:0;overflow:hidden\"></span>";
        });
    }
    
    private static int GetAnchorLineForLine(string markdown, int lineNumber) {
        var normalized = markdown.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var anchorLines = GetAnchorLines(lines);
        if (anchorLines.Count == 0)
            return 0;
        
        lineNumber = Math.Clamp(lineNumber, 1, lines.Length);
        return anchorLines.LastOrDefault(line => line <= lineNumber, anchorLines[0]);
    }
    
    private static int GetAnchorLineAtOrAfterLine(string markdown, int lineNumber) {
        var normalized = markdown.Replace("\r\n", "\n").Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var anchorLines = GetAnchorLines(lines);
        if (anchorLines.Count == 0)
            return 0;
        
        lineNumber = Math.Clamp(lineNumber, 1, lines.Length);
        return anchorLines.FirstOrDefault(line => line >= lineNumber, anchorLines[^1]);
    }

    private static List<int> GetAnchorLines(string[] lines) {
        var result = new List<int>();
        var insideFence = false;
        var fenceMarker = string.Empty;
        var insideSlides = false;

        for (var i = 0; i < lines.Length; i++) {
            var lineNumber = i + 1;
            var trimmed = lines[i].TrimStart();
            var isFence = TryGetFenceMarker(trimmed, out var marker);
            var isSlideContainerStart = IsSlideContainerStart(trimmed);
            var isContainerEnd = IsContainerEnd(trimmed);

            // The candidate check runs before the fence and slide state is updated, so an opening
            // fence or slide start line gets an anchor itself, while the lines inside it do not.
            if (!insideFence && !insideSlides && IsAnchorCandidate(lines, i, trimmed, isFence))
                result.Add(lineNumber);

            if (!insideFence && isSlideContainerStart) {
                insideSlides = true;
                continue;
            }

            if (isFence) {
                if (!insideFence) {
                    insideFence = true;
                    fenceMarker = marker;
                }
                else if (marker[0] == fenceMarker[0] && marker.Length >= fenceMarker.Length && trimmed.TrimEnd() == marker) {
                    insideFence = false;
                    fenceMarker = string.Empty;
                }
            }

            // The first bare ":::" outside a fence ends the slide region, whatever nesting came
            // before it.
            if (!insideFence && insideSlides && isContainerEnd)
                insideSlides = false;
        }

        return result;
    }

    private static bool IsAnchorCandidate(string[] lines, int index, string trimmed, bool isFence) {
        if (string.IsNullOrWhiteSpace(trimmed))
            return false;
        
        // Keep tables stable: only the first table line gets the anchor.
        if (index > 0 && IsTableLine(trimmed) && IsTableLine(lines[index - 1].TrimStart()))
            return false;

        // A line is anchored if it is the first line, follows a blank line, or opens a fence,
        // heading, quote, table, container, or list item such as "- a" or "12) b".
        return index == 0 ||
               string.IsNullOrWhiteSpace(lines[index - 1]) ||
               isFence ||
               trimmed.StartsWith('#') ||
               trimmed.StartsWith('>') ||
               trimmed.StartsWith('|') ||
               trimmed.StartsWith(":::") ||
               Regex.IsMatch(trimmed, @"^([-+*]|\d+[.)])\s+");
    }

    private static bool IsTableLine(string trimmed) {
        if (trimmed.Length == 0)
            return false;

        if (trimmed[0] == '|')
            return true;

        // Lines starting with "+-", "+=" or "+:" count as table rows, so grid-table borders do not
        // add extra anchors.
        return trimmed.Length > 1 && trimmed[0] == '+' && (trimmed[1] == '-' || trimmed[1] == '=' || trimmed[1] == ':');
    }
    
    private static bool IsSlideContainerStart(string trimmed) {
        return Regex.IsMatch(trimmed, @"^:::\s*slide(?:\s|$)", RegexOptions.IgnoreCase);
    }

    private static bool IsContainerEnd(string trimmed) {
        return Regex.IsMatch(trimmed, @"^:::\s*$");
    }

    private static bool TryGetFenceMarker(string trimmed, out string marker) {
        marker = string.Empty;
        if (trimmed.Length < 3)
            return false;

        var first = trimmed[0];
        if (first is not ('`' or '~'))
            return false;

        var count = 0;
        // Only the leading run counts, so "````js" gives the marker "````", while "``x" fails the
        // count check.
        foreach (var ch in trimmed) {
            if (ch != first)
                break;
            count++;
        }

        if (count < 3)
            return false;

        marker = new string(first, count);
        return true;
    }
}
