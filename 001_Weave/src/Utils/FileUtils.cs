/*
 * Defines file-picker filters for Avalonia storage dialogs, plus string checks that sort names or
 * data URIs by prefix or extension. TryGetFileType maps a file name back to one of the filters in
 * All by comparing its extension with their glob patterns. The Looks* extension methods look only
 * at the string itself and never touch the file system.
 */
using Avalonia.Input;
using System;
using System.Linq;
using System.Reflection.Emit;
using Avalonia.Interactivity;
using MsBox.Avalonia;
using Avalonia.Platform.Storage;

namespace Weave.Utils
{
    public static class FileUtils
    {
        /// <summary>
        /// Each filter carries glob patterns and MIME types, and every filter except this one also
        /// has Apple uniform type identifiers. TryGetFileType reads only Patterns.
        /// </summary>
        public static FilePickerFileType PdfFiles = new FilePickerFileType("Pdf Files")
        {
            Patterns = new[] { "*.pdf" },
            MimeTypes = new[] { "application/pdf" }
        };

        public static FilePickerFileType MarkdownFiles = new("Markdown Files")
        {
            Patterns = new[] { "*.md" },
            AppleUniformTypeIdentifiers = new[] { "net.daringfireball.markdown" },
            MimeTypes = new[] { "text/markdown" }
        };

        public static FilePickerFileType Scripts = new("Script Modules")
        {
            Patterns = new[] { "*.cs" },
            AppleUniformTypeIdentifiers = new[] { "public.plain-text" },
            MimeTypes = new[] { "text/plain" }
        };

        public static FilePickerFileType JsonFiles = new FilePickerFileType("JSON Files")
        {
            Patterns = new[] { "*.json" },
            AppleUniformTypeIdentifiers = new[] { "public.json" },
            MimeTypes = new[] { "application/json", "text/json" }
        };
        /// <summary>
        /// Reuses the JSON identifier and MIME type but matches its own extension, and it is not
        /// listed in All.
        /// </summary>
        public static FilePickerFileType ChatTemplateFiles = new FilePickerFileType("Chat Templates")
        {
            Patterns = new[] { "*.chattemplate" },
            AppleUniformTypeIdentifiers = new[] { "public.json" },
            MimeTypes = new[] { "application/json" }
        };
        /// <summary>
        /// Has two patterns, so both page.html and page.HTM resolve to this filter in
        /// TryGetFileType.
        /// </summary>
        public static FilePickerFileType HtmlFiles = new FilePickerFileType("HTML Files")
        {
            Patterns = new[] { "*.html", "*.htm" },
            AppleUniformTypeIdentifiers = new[] { "public.html" },
            MimeTypes = new[] { "application/html", "text/html" }
        };
        public static FilePickerFileType EpubFiles = new FilePickerFileType("ePub Files")
        {
            Patterns = new[] { "*.epub" },
            AppleUniformTypeIdentifiers = new[] { "org.idpf.epub-container" },
            MimeTypes = new[] { "application/epub+zip" }
        };
        public static FilePickerFileType CssFiles = new FilePickerFileType("Css Files")
        {
            Patterns = new[] { "*.css" },
            AppleUniformTypeIdentifiers = new[] { "public.css" },
            MimeTypes = new[] { "text/css" }
        };

        public static FilePickerFileType TextFiles = new FilePickerFileType("Text Files")
        {
            Patterns = new[] { "*.txt" },
            AppleUniformTypeIdentifiers = new[] { "public.text" },
            MimeTypes = new[] { "application/text", "text/plain" }
        };
        public static FilePickerFileType XmlFiles = new FilePickerFileType("XML Files")
        {
            Patterns = new[] { "*.xml" },
            AppleUniformTypeIdentifiers = new[] { "public.xml" },
            MimeTypes = new[] { "application/xml", "text/xml" }
        };
        /// <summary>
        /// These two are read-only properties, unlike the public fields around them. They are set
        /// up before All because static initializers run in textual order.
        /// </summary>
        public static FilePickerFileType PresentationFiles { get; } = new("Powerpoint Files")
        {
            Patterns = new[] { "*.pptx" },
            AppleUniformTypeIdentifiers = new[] { "public.presentation" },
            MimeTypes = new[] { "application/vnd.openxmlformats-officedocument.presentationml.presentation" }
        };
        public static FilePickerFileType WordDocumentFiles { get; } = new("Word Documents")
        {
            Patterns = new[] { "*.docx" },
            AppleUniformTypeIdentifiers = new[] { "org.openxmlformats.wordprocessingml.document" },
            MimeTypes = new[] { "application/vnd.openxmlformats-officedocument.wordprocessingml.document" }
        };
        /// <summary>
        /// Static initializers run top to bottom, so All must stay below every member it lists or
        /// it would capture null entries. It holds eleven types; ChatTemplateFiles and
        /// ExecutableFiles are absent, so .chattemplate or .exe names make TryGetFileType return
        /// false.
        /// </summary>
        public static FilePickerFileType[] All = [ PdfFiles, MarkdownFiles, Scripts, JsonFiles, HtmlFiles, EpubFiles, CssFiles, TextFiles, XmlFiles, PresentationFiles, WordDocumentFiles ];
        public static bool TryGetFileType(string filename, out FilePickerFileType filetype)
        {
            // GetExtension keeps the dot and only the last extension. "notes.MD" gives "*.MD",
            // which matches "*.md" ignoring case, and "archive.tar.gz" gives "*.gz". A name
            // without an extension gives "*", which matches no pattern.
            string extension = "*" + System.IO.Path.GetExtension(filename);
            // Try to find a matching file type by extension
            filetype = All.FirstOrDefault(x =>
                x.Patterns?.Any(p => p.Equals(extension, StringComparison.OrdinalIgnoreCase)) == true
            );

            // On no match, FirstOrDefault leaves filetype null and false is returned. The ?. with
            // == true treats a filter without Patterns as a non-match instead of throwing.
            return filetype != null;
        }
        /// <summary>
        /// A prefix test for data URIs such as "data:image/png;base64,..."; BuildEpubFromMarkdown
        /// uses it to decide which link targets to decode.
        /// </summary>
        public static bool LooksLikeEmbeddedImageFile(this string s)
        {
            return s.StartsWith("data:image");
        }
        public static bool LooksLikeImageFile(this string s)
        {
            // True for any image data URI or for a name ending in one of the listed extensions,
            // ignoring case, so "PHOTO.JPG" passes. Names ending in .gif also pass
            // LooksLikeGifFile.
            return s.StartsWith("data:image") || s.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                   s.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   s.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || 
                   s.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) || 
                   s.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) || 
                   s.EndsWith(".webp", StringComparison.OrdinalIgnoreCase) || 
                   s.EndsWith(".tif", StringComparison.OrdinalIgnoreCase) || 
                   s.EndsWith(".tiff", StringComparison.OrdinalIgnoreCase);
        }
        public static bool LooksLikeTextFile(this string s)
        {
            // Counts plain text and both Markdown extensions; only the name is checked.
            return s.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || 
                   s.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ||
                   s.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase);
        }
        public static bool LooksLikeEmbeddedVideoFile(this string s)
        {
            return s.StartsWith("data:video");
        }
        public static bool LooksLikeVideoFile(this string s)
        {
            // Accepts video data URIs plus .mp4 and .mov names; other video extensions return
            // false.
            return s.StartsWith("data:video") || s.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) ||
                   s.EndsWith(".mov", StringComparison.OrdinalIgnoreCase);
        }
        public static bool LooksLikeGifFile(this string s)
        {
            return s.EndsWith(".gif", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Declared after All and not listed in it, so TryGetFileType never returns this filter.
        /// </summary>
        public static FilePickerFileType ExecutableFiles = new("Executable Files")
        {
            Patterns = new[] { "*.exe", "*.bat", "*.cmd", "*.sh", "*.bin", "*.run", "*.app" },
            AppleUniformTypeIdentifiers = new[] { "com.apple.application-bundle", "public.unix-executable" },
            MimeTypes = new[] {
                "application/x-msdownload",
                "application/x-msdos-program",
                "application/x-shellscript",
                "application/x-executable",
                "application/vnd.apple.installer+xml"
            }
        };
    }
}
