/*
 * Converts a workbook's sheets to pipe tables and writes literal values into single cells, using
 * the Open XML SDK. ExtractText and Preview open the file read-only and resolve text through the
 * shared-string table. ApplyEdits opens the file for writing, finds or creates each target cell
 * through FindCell, and then marks the workbook for a full recalculation. ParseRef turns A1
 * references into 1-based (row, column) pairs and ColumnName turns a column number back into
 * letters. FindSheet matches sheet names case-insensitively and throws for an unknown name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Weave.ViewModels;

/// <summary>
/// Reads an attached .xlsx workbook as Markdown-style tables (one per sheet) and writes cell edits back in place,
/// keeping every other cell, formula and the edited cells' formatting.
/// </summary>
public static class XlsxAttachmentHelper
{
    /// <summary>
    /// Value is plain text; ApplyEdits decides from its content whether to store it as a number or
    /// a string.
    /// </summary>
    public sealed record CellEdit(string Sheet, string CellRef, string Value);

    /// <summary>
    /// Sheets lists every sheet in the workbook even when only one was requested, and Truncated is
    /// set if any printed sheet was clipped.
    /// </summary>
    public sealed record ExtractResult(IReadOnlyList<string> Sheets, bool Truncated, string Text);

    /// <summary>
    /// Accepts optional $ anchors and one to three letters, e.g. "$B$12"; ParseRef trims and
    /// uppercases the input before matching.
    /// </summary>
    private static readonly Regex CellRefRegex = new(@"^\$?([A-Z]{1,3})\$?([0-9]+)$");

    public static bool IsXlsx(string path) =>
        string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase);

    public static ExtractResult ExtractText(string path, string? sheet, string? range, int maxRows, int maxCols)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        var workbook = document.WorkbookPart!;
        var sheets = workbook.Workbook.Descendants<Sheet>().Select(s => s.Name!.Value!).ToList();
        var strings = SharedStrings(workbook);
        var text = new StringBuilder();
        bool truncated = false;

        // With no sheet named, every sheet is printed in workbook order; otherwise only the match
        // is printed, under the spelling stored in the workbook.
        foreach (var name in string.IsNullOrWhiteSpace(sheet) ? sheets : [FindSheet(workbook, sheet).Name!.Value!])
        {
            // Cells with no reference or with empty text are dropped, so the default table ends at
            // the last non-empty row and column.
            var values = Worksheet(workbook, name).Descendants<Cell>()
                .Where(c => c.CellReference?.Value != null)
                .Select(c => (Ref: ParseRef(c.CellReference!.Value!), Text: CellText(c, strings)))
                .Where(c => c.Text.Length > 0)
                .ToDictionary(c => c.Ref, c => c.Text);

            text.AppendLine($"## {name}");
            // With an explicit range, an empty sheet still prints a blank grid; this check also
            // keeps Max from running on an empty key set.
            if (values.Count == 0 && string.IsNullOrWhiteSpace(range))
            {
                text.AppendLine("(empty)").AppendLine();
                continue;
            }

            // The default extent always starts at A1, even when the data starts further down or to
            // the right.
            var (top, left, bottom, right) = string.IsNullOrWhiteSpace(range)
                ? (1, 1, values.Keys.Max(k => k.Row), values.Keys.Max(k => k.Col))
                : ParseRange(range);
            // Clipping keeps the top-left corner: with top 1, maxRows 50 and bottom 120, rows 1 to
            // 50 are printed and Truncated is set.
            if (bottom - top + 1 > maxRows) { bottom = top + maxRows - 1; truncated = true; }
            if (right - left + 1 > maxCols) { right = left + maxCols - 1; truncated = true; }

            var columns = Enumerable.Range(left, right - left + 1).ToList();
            text.AppendLine("| | " + string.Join(" | ", columns.Select(ColumnName)) + " |");
            text.AppendLine("|---|" + string.Concat(columns.Select(_ => "---|")));
            for (int row = top; row <= bottom; row++)
            {
                // Pipes are escaped and line breaks flattened so each value stays inside its own
                // table cell and each row stays on one line.
                var cells = columns.Select(col => values.TryGetValue((row, col), out var v)
                    ? v.Replace("|", "\\|").Replace("\r", "").Replace("\n", " ")
                    : "");
                text.AppendLine($"| {row} | " + string.Join(" | ", cells) + " |");
            }
            text.AppendLine();
        }

        return new ExtractResult(sheets, truncated, text.ToString());
    }

    /// <summary>
    /// FindCell runs with create false, so a missing row or cell reports "" as its old value and
    /// nothing is added.
    /// </summary>
    public static IReadOnlyList<(CellEdit Edit, string OldValue)> Preview(string path, List<CellEdit> edits)
    {
        using var document = SpreadsheetDocument.Open(path, false);
        var workbook = document.WorkbookPart!;
        var strings = SharedStrings(workbook);
        return edits.Select(e =>
        {
            var cell = FindCell(workbook, e, create: false);
            return (e, cell == null ? "" : CellText(cell, strings));
        }).ToList();
    }

    public static void ApplyEdits(string path, List<CellEdit> edits)
    {
        using var document = SpreadsheetDocument.Open(path, true);
        var workbook = document.WorkbookPart!;
        foreach (var edit in edits)
        {
            var cell = FindCell(workbook, edit, create: true)!;
            // All three value forms are cleared first so no stale formula or value survives;
            // StyleIndex is left alone, which keeps the cell's formatting.
            cell.CellFormula = null;
            cell.CellValue = null;
            cell.InlineString = null;
            // "1e3" is stored as the number 1000, while "NaN", "1,5" and "abc" become inline
            // strings; the invariant culture keeps the result the same on every machine.
            if (double.TryParse(edit.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
            {
                cell.DataType = null;
                cell.CellValue = new CellValue(number);
            }
            else
            {
                cell.DataType = CellValues.InlineString;
                // Preserve keeps leading and trailing spaces in the stored text.
                cell.InlineString = new InlineString(new Text(edit.Value) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
            }
        }

        // The calculation chain lists formula cells, and an edit may have removed one. Dropping
        // the chain and setting FullCalculationOnLoad makes the spreadsheet application rebuild it
        // and recompute when it next opens the file. The changes are saved when the document is
        // disposed.
        if (workbook.CalculationChainPart is { } chain)
            workbook.DeletePart(chain);
        workbook.Workbook.CalculationProperties ??= new CalculationProperties();
        workbook.Workbook.CalculationProperties.FullCalculationOnLoad = true;
    }

    private static Cell? FindCell(WorkbookPart workbook, CellEdit edit, bool create)
    {
        var sheetData = Worksheet(workbook, edit.Sheet).GetFirstChild<SheetData>()!;
        var (rowIndex, col) = ParseRef(edit.CellRef);

        // Rows are expected in ascending RowIndex, so the first row at or past the target is
        // either the target or the point to insert before. With rows 2 and 5 and a target of 4,
        // the new row goes before row 5.
        var row = sheetData.Elements<Row>().FirstOrDefault(r => r.RowIndex!.Value >= rowIndex);
        if (row?.RowIndex!.Value != rowIndex)
        {
            if (!create) return null;
            var added = new Row { RowIndex = (uint)rowIndex };
            if (row == null) sheetData.Append(added); else sheetData.InsertBefore(added, row);
            row = added;
        }

        // Cells are ordered by column in the same way, so a new cell is inserted before the first
        // cell to its right, or appended.
        var cell = row.Elements<Cell>().FirstOrDefault(c => ParseRef(c.CellReference!.Value!).Col >= col);
        if (cell == null || ParseRef(cell.CellReference!.Value!).Col != col)
        {
            if (!create) return null;
            var added = new Cell { CellReference = ColumnName(col) + rowIndex };
            if (cell == null) row.Append(added); else row.InsertBefore(added, cell);
            cell = added;
        }
        return cell;
    }

    private static string CellText(Cell cell, List<string> strings)
    {
        var value = cell.CellValue?.Text ?? cell.InlineString?.InnerText ?? "";
        // A shared-string cell holds an index into the table; an unparsable or out-of-range index
        // falls through and the raw text is returned.
        if (cell.DataType?.Value == CellValues.SharedString && int.TryParse(value, out var index) && index < strings.Count)
            return strings[index];
        if (cell.DataType?.Value == CellValues.Boolean)
            return value == "1" ? "TRUE" : "FALSE";
        return value;
    }

    private static List<string> SharedStrings(WorkbookPart workbook) =>
        workbook.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(s => s.InnerText).ToList() ?? [];

    private static Sheet FindSheet(WorkbookPart workbook, string name) =>
        workbook.Workbook.Descendants<Sheet>().FirstOrDefault(s => string.Equals(s.Name?.Value, name, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"No sheet named '{name}'.");

    private static Worksheet Worksheet(WorkbookPart workbook, string name) =>
        ((WorksheetPart)workbook.GetPartById(FindSheet(workbook, name).Id!.Value!)).Worksheet;

    private static (int Row, int Col) ParseRef(string cellRef)
    {
        var match = CellRefRegex.Match(cellRef.Trim().ToUpperInvariant());
        if (!match.Success)
            throw new ArgumentException($"'{cellRef}' is not an A1 cell reference.");
        // Letters count in base 26 with no zero digit: "AB" gives 1 × 26 + 2 = 28.
        int col = match.Groups[1].Value.Aggregate(0, (n, c) => n * 26 + c - 'A' + 1);
        return (int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture), col);
    }

    private static (int Top, int Left, int Bottom, int Right) ParseRange(string range)
    {
        // "C5:A1" normalizes to top 1, left 1, bottom 5, right 3; a single reference gives a
        // one-cell range.
        var parts = range.Split(':');
        var first = ParseRef(parts[0]);
        var last = parts.Length > 1 ? ParseRef(parts[1]) : first;
        return (Math.Min(first.Row, last.Row), Math.Min(first.Col, last.Col), Math.Max(first.Row, last.Row), Math.Max(first.Col, last.Col));
    }

    private static string ColumnName(int col)
    {
        var name = "";
        // Inverse of ParseRef: 28 gives 'B', then (28 − 1) / 26 = 1 gives 'A', so the result is
        // "AB"; zero or less returns "".
        for (; col > 0; col = (col - 1) / 26)
            name = (char)('A' + (col - 1) % 26) + name;
        return name;
    }
}
