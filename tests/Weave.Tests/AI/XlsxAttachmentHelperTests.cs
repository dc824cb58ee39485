/*
 * Builds a small workbook with the Open XML SDK and checks that XlsxAttachmentHelper reads it as
 * text tables, previews cell edits and writes them back without losing styles or formulas. The
 * same file passes through read, preview, apply and read again, so each step sees the result of
 * the one before.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Weave.ViewModels;

namespace Weave.Tests.AI;

public class XlsxAttachmentHelperTests
{
    private static void CreateWorkbook(string path)
    {
        using var document = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var workbook = document.AddWorkbookPart();
        workbook.Workbook = new Workbook(new Sheets());
        var strings = workbook.AddNewPart<SharedStringTablePart>();
        // Index 0 is "Fruit" and index 1 is "Apples", which A1 and A2 refer to.
        strings.SharedStringTable = new SharedStringTable(new SharedStringItem(new Text("Fruit")), new SharedStringItem(new Text("Apples")));
        var sheet = workbook.AddNewPart<WorksheetPart>();
        // Row 3 is left out and B4 holds a formula with a cached value of 6, so reading has to
        // fill gaps and show cached results.
        sheet.Worksheet = new Worksheet(new SheetData(
            new Row(new Cell { CellReference = "A1", DataType = CellValues.SharedString, CellValue = new CellValue("0") }) { RowIndex = 1 },
            new Row(
                new Cell { CellReference = "A2", DataType = CellValues.SharedString, CellValue = new CellValue("1") },
                new Cell { CellReference = "B2", StyleIndex = 1, CellValue = new CellValue("3") }) { RowIndex = 2 },
            new Row(new Cell { CellReference = "B4", CellFormula = new CellFormula("B2*2"), CellValue = new CellValue("6") }) { RowIndex = 4 }));
        workbook.Workbook.Sheets!.Append(new Sheet { Name = "Data", SheetId = 1, Id = workbook.GetIdOfPart(sheet) });
    }

    [Fact]
    public void ReadsASheet_PreviewsAndWritesEditsInPlace_ThatReadBack()
    {
        using var temp = new TempFolder();
        var path = temp.File("fruit.xlsx");
        CreateWorkbook(path);

        Assert.True(XlsxAttachmentHelper.IsXlsx(path));
        var read = XlsxAttachmentHelper.ExtractText(path, null, null, maxRows: 500, maxCols: 50);
        Assert.Equal(["Data"], read.Sheets);
        Assert.False(read.Truncated);
        Assert.Contains("| 2 | Apples | 3 |", read.Text);
        // Row 4 shows an empty A cell and the formula's cached 6.
        Assert.Contains("| 4 |  | 6 |", read.Text);
        // The sheet name matches regardless of case, and with range B2 the fourth text line holds
        // only the row number and B2's value.
        Assert.Equal("| 2 | 3 |", XlsxAttachmentHelper.ExtractText(path, "data", "B2", 500, 50).Text.Split('\n')[3].TrimEnd());
        // Three populated rows exceed maxRows of 2, so the result is marked truncated.
        Assert.True(XlsxAttachmentHelper.ExtractText(path, "Data", null, maxRows: 2, maxCols: 50).Truncated);

        List<XlsxAttachmentHelper.CellEdit> edits = [new("Data", "B2", "5"), new("Data", "C3", "ripe")];
        var preview = XlsxAttachmentHelper.Preview(path, edits);
        // C3 does not exist yet, so its old value is empty.
        Assert.Equal(["3", ""], preview.Select(p => p.OldValue));

        XlsxAttachmentHelper.ApplyEdits(path, edits);

        var text = XlsxAttachmentHelper.ExtractText(path, "Data", null, 500, 50).Text;
        Assert.Contains("| 2 | Apples | 5 |  |", text);
        Assert.Contains("| 3 |  |  | ripe |", text);
        using var document = SpreadsheetDocument.Open(path, false);
        var cells = document.WorkbookPart!.WorksheetParts.Single().Worksheet.Descendants<Cell>().ToDictionary(c => c.CellReference!.Value!);
        // B2 keeps style 1 and stays numeric, and B4 keeps its formula after the edits.
        Assert.Equal(1u, cells["B2"].StyleIndex!.Value);
        Assert.Null(cells["B2"].DataType);
        Assert.Equal("B2*2", cells["B4"].CellFormula!.Text);
    }
}
