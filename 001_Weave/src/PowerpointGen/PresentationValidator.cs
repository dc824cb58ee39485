using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;

namespace PowerpointGen;

/// <summary>
/// Represents a single problem found while validating a PPTX package.
/// </summary>
/// <param name="PartUri">Internal URI of the offending part (e.g. /ppt/slides/slide3.xml).</param>
/// <param name="Message">Human-readable description of the problem.</param>
/// <param name="XPath">Optional XPath within the part (SDK validator only).</param>
/// <param name="LineNumber">Optional line number (XSD validator only).</param>
/// <param name="LinePosition">Optional column number (XSD validator only).</param>
/// <param name="Source">Which validator produced this issue.</param>
/// <param name="Severity">Error categorization.</param>
public sealed record PresentationValidationIssue(
    string PartUri,
    string Message,
    string? XPath,
    int? LineNumber,
    int? LinePosition,
    ValidationSource Source,
    ValidationSeverity Severity);

/// <summary>
/// Validates generated PPTX packages against the Office Open XML schema using the
/// Open XML SDK built-in validator and the official ECMA-376 XSDs.
/// </summary>
public static class PresentationValidator
{
    /// <summary>
    /// Comparer that treats two URIs as equal if their string representation is
    /// equal, ignoring case. This prevents walking the same package part more
    /// than once.
    /// </summary>
    public class CaseInsensitiveUriEqualityComparer : IEqualityComparer<Uri>
    {
        /// <summary>
        /// Identical references, including two nulls, are equal; a single null is never equal to a
        /// URI. Otherwise the URIs are compared by their string form, ignoring case.
        /// </summary>
        public bool Equals(Uri? x, Uri? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;
            return StringComparer.OrdinalIgnoreCase.Equals(x.ToString(), y.ToString());
        }

        /// <summary>
        /// This must use the same case-insensitive comparison as Equals, so URIs that differ only
        /// in case land in the same hash bucket; null hashes to 0.
        /// </summary>
        public int GetHashCode(Uri? obj)
        {
            if (obj is null) return 0;
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.ToString());
        }
    }

    /// <summary>
    /// Walks the full part graph of a PPTX package, including parts that are
    /// only reachable through relationships (images, charts, embedded media, etc.).
    /// </summary>
    private static IEnumerable<OpenXmlPart> EnumerateAllParts(OpenXmlPackage package)
    {
        // One visited set is shared across all root parts, so a part reachable from several roots
        // or relationships is yielded only once.
        var visited = new HashSet<Uri>(new CaseInsensitiveUriEqualityComparer());
        foreach (var root in package.Parts.Select(p => p.OpenXmlPart))
        {
            foreach (var part in Walk(root, visited))
                yield return part;
        }
    }

    /// <summary>
    /// Depth-first, pre-order walk. A part is yielded before its children, and a failed Add stops
    /// the walk, so relationship cycles end instead of recursing forever.
    /// </summary>
    internal static IEnumerable<OpenXmlPart> Walk(OpenXmlPart part, HashSet<Uri> seen)
    {
        if (!seen.Add(part.Uri))
            yield break;
        yield return part;
        foreach (var child in part.Parts.Select(p => p.OpenXmlPart))
        {
            foreach (var descendant in Walk(child, seen))
                yield return descendant;
        }
    }

    /// <summary>
    /// Runs the Open XML SDK structural validator against every part of the
    /// package and returns any violations as <see cref="PresentationValidationIssue"/>.
    /// </summary>
    /// <param name="pptxPath">Path to the .pptx file to validate.</param>
    /// <param name="version">SDK file-format version to validate against.</param>
    private static IEnumerable<PresentationValidationIssue> ValidateWithOpenXmlSdk(
        string pptxPath,
        string repairedPath,
        FileFormatVersions version)
    {
        // Opened read-only. Because this is an iterator, the document stays open until the caller
        // finishes or abandons the enumeration.
        using var doc = PresentationDocument.Open(pptxPath, isEditable: false);
        var validator = new OpenXmlValidator(version);

        foreach (var part in EnumerateAllParts(doc))
        {
            var errors = new List<ValidationErrorInfo>();
            PresentationValidationIssue? validationProblem = null;
            // C# forbids yield return inside a try that has a catch, so a validator exception is
            // captured here and yielded after the block.
            try
            {
                errors = validator.Validate(part).ToList();
            }
            catch (Exception ex)
            {
                validationProblem = new PresentationValidationIssue(
                    PartUri: part.Uri.ToString(),
                    Message: $"SDK validator threw: {ex.Message}",
                    XPath: null,
                    LineNumber: null,
                    LinePosition: null,
                    Source: ValidationSource.OpenXmlSdk,
                    Severity: ValidationSeverity.Error);
            }

            // An exception and ordinary errors are both possible for one part: the exception issue
            // comes first, then any collected errors.
            if (validationProblem is not null)
                yield return validationProblem;

            foreach (var e in errors)
            {
                yield return new PresentationValidationIssue(
                    PartUri: part.Uri.ToString(),
                    Message: e.Description,
                    XPath: e.Path?.XPath,
                    LineNumber: null,
                    LinePosition: null,
                    Source: ValidationSource.OpenXmlSdk,
                    Severity: e.ErrorType == ValidationErrorType.Schema
                        ? ValidationSeverity.Error
                        : ValidationSeverity.Warning);
            }
        }
    }

    /// <summary>
    /// Validates each XML part inside the PPTX package against its associated
    /// ECMA-376 XSD using strict schema validation.
    /// </summary>
    /// <param name="pptxPath">Path to the .pptx file to validate.</param>
    /// <param name="xsdFolder">Folder containing the ECMA-376 XSD files (typically copied next to the executable).</param>
    private static IEnumerable<PresentationValidationIssue> ValidateWithEcmaXsd(
        string pptxPath,
        string xsdFolder)
    {
        var schemaSet = new XmlSchemaSet();
        // With a handler attached, schema problems during Add and Compile go to it instead of
        // being thrown, so they are dropped here.
        schemaSet.ValidationEventHandler += (_, _) => { };

        foreach (var xsdFile in Directory.EnumerateFiles(xsdFolder, "*.xsd", SearchOption.TopDirectoryOnly))
        {
            using var fs = File.OpenRead(xsdFile);
            try
            {
                // Read errors go to the empty handler; exceptions that still escape Read or Add
                // are swallowed below and that XSD is skipped.
                var schema = XmlSchema.Read(fs, (s, e) => { });
                if (schema is not null)
                    schemaSet.Add(schema);
            }
            catch (Exception)
            {
                // Schemas that can't be read or added are skipped.
            }
        }

        // Compiled once, then shared by every part's reader settings.
        schemaSet.Compile();

        using var package = Package.Open(pptxPath, FileMode.Open, FileAccess.Read);
        foreach (var part in package.GetParts())
        {
            // A null content type counts as empty. Lowercasing makes the suffix test
            // case-insensitive, e.g. "application/vnd.…slide+xml" and "application/xml" pass,
            // "image/png" is skipped.
            var contentType = (part.ContentType ?? string.Empty).ToLowerInvariant();
            if (!contentType.EndsWith("+xml") && !contentType.EndsWith("/xml"))
                continue;

            using var stream = part.GetStream(FileMode.Open, FileAccess.Read);
            using var reader = new StreamReader(stream);
            var xml = reader.ReadToEnd();
            // Empty or whitespace-only parts are skipped, so they are not reported as missing a
            // root element.
            if (string.IsNullOrWhiteSpace(xml))
                continue;

            // Settings are built per part because the handler below closes over this part's own
            // collected list.
            var settings = new XmlReaderSettings
            {
                ValidationType = ValidationType.Schema,
                Schemas = schemaSet,
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreComments = true,
                IgnoreWhitespace = false,
                CloseInput = true,
            };

            var collected = new List<(ValidationSeverity Sev, string Msg, int? Line, int? Pos)>();
            settings.ValidationEventHandler += (sender, args) =>
            {
                int? line = null, pos = null;
                // Line info from the reader is preferred; the exception's values are the fallback.
                // A value of 0 means unknown and becomes null.
                if (sender is IXmlLineInfo info && info.HasLineInfo())
                {
                    line = info.LineNumber;
                    pos = info.LinePosition;
                }
                else if (args.Exception is { } ex)
                {
                    line = ex.LineNumber > 0 ? ex.LineNumber : null;
                    pos = ex.LinePosition > 0 ? ex.LinePosition : null;
                }
                collected.Add((
                    args.Severity == XmlSeverityType.Error ? ValidationSeverity.Error : ValidationSeverity.Warning,
                    args.Message,
                    line,
                    pos));
            };

            using var textReader = new StringReader(xml);
            using var xmlReader = XmlReader.Create(textReader, settings);

            PresentationValidationIssue? wellFormednessProblem = null;
            try
            {
                // Reading to the end is what drives schema validation. An XmlException stops the
                // read, so nothing after that point in the part is checked.
                while (xmlReader.Read()) { } // streams through the document
            }
            catch (XmlException xex)
            {
                wellFormednessProblem = new PresentationValidationIssue(
                    PartUri: part.Uri.ToString(),
                    Message: $"XML not well-formed: {xex.Message}",
                    XPath: null,
                    Source: ValidationSource.Ecma376Xsd,
                    Severity: ValidationSeverity.Error,
                    LineNumber: xex.LineNumber,
                    LinePosition: xex.LinePosition);
            }

            // The well-formedness issue is yielded before the schema events that were collected up
            // to the failure point.
            if (wellFormednessProblem is not null)
                yield return wellFormednessProblem;

            foreach (var (sev, msg, line, pos) in collected)
            {
                yield return new PresentationValidationIssue(
                    PartUri: part.Uri.ToString(),
                    Message: msg,
                    XPath: null,
                    LineNumber: line,
                    LinePosition: pos,
                    Source: ValidationSource.Ecma376Xsd,
                    Severity: sev);
            }
        }
    }

    /// <summary>
    /// Convenience entry point: runs both the SDK OpenXmlValidator and the
    /// ECMA-376 XSD check and returns a consolidated, sorted list.
    /// </summary>
    public static IReadOnlyList<PresentationValidationIssue> ValidatePptx(
        string pptxPath,
        string repairedPath,
        string ecmaSchemasFolder,
        FileFormatVersions sdkVersion = FileFormatVersions.Office2019)
    {
        var all = new List<PresentationValidationIssue>();

        // AddRange fully enumerates each iterator, which closes its package before the next
        // validator opens the file.
        all.AddRange(ValidateWithOpenXmlSdk(pptxPath, repairedPath, sdkVersion));
        all.AddRange(ValidateWithEcmaXsd(pptxPath, ecmaSchemasFolder));

        // Issues without a line or column sort last within their part and source, via the
        // int.MaxValue fallback. OrderBy is stable, so issues with equal keys keep their original
        // order.
        return all.OrderBy(i => i.PartUri)
                  .ThenBy(i => i.Source)
                  .ThenBy(i => i.LineNumber ?? int.MaxValue)
                  .ThenBy(i => i.LinePosition ?? int.MaxValue)
                  .ToList();
    }
}
