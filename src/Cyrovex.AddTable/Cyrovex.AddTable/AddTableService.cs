/*
 * Reads cell text from one worksheet of the first Excel workbook given and adds it as a table to
 * each input PDF, writing each result under the same file name in the output directory. Execute
 * reads the workbook once through ReadXlsx, then builds new TableOptions for each PDF, fills one
 * table with the same rows, and passes the input and output to PdfManager.AddTable. ReadXlsx walks
 * the sheet's rows and cells, using GetColumnIndex to place each cell in its column and
 * GetCellValue to resolve shared-string indexes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using Cyrovex;

namespace Cyrovex.AddTable
{
    /// <summary>
    /// Adds tables from an Excel (.xlsx) worksheet to every PDF in the input set, saving updated
    /// copies to the output directory.
    /// </summary>
    public class AddTableService
    {
        public string[] Execute(string[] pdfFiles, string[] xlsxFiles, string outputDir,
            int? insertPageBefore, string sheetName, bool firstRowIsHeader, int maxRows, int maxColumns)
        {
            // Only the first workbook is read, and only once, so every PDF receives the same rows;
            // any further workbooks are ignored.
            List<List<string>>? rows = xlsxFiles.Length > 0
                ? ReadXlsx(xlsxFiles[0], sheetName, firstRowIsHeader, maxRows, maxColumns)
                : null;

            var outputFiles = new List<string>();

            foreach (var inputPdfFile in pdfFiles)
            {
                // The output keeps the input's file name, so two inputs with the same name in
                // different folders map to one output path.
                var outputFile = Path.Combine(outputDir, Path.GetFileName(inputPdfFile));

                var tableOptions = new TableOptions { CloseInputStreams = true, CloseOutputStreams = true };

                if (insertPageBefore.HasValue)
                {
                    tableOptions.InsertPageBefore(insertPageBefore.Value);
                }

                var table = tableOptions.AddTable();

                if (rows != null)
                {
                    foreach (var rowData in rows)
                    {
                        var row = table.AddRow();
                        foreach (var cellText in rowData)
                        {
                            row.AddCell().AddParagraph(cellText);
                        }
                    }
                }
                else
                {
                    // With no workbook, each table holds a single placeholder cell.
                    table.AddRow().AddCell().AddParagraph("No data");
                }

                tableOptions.AddInput(new FileDataSource(inputPdfFile));
                tableOptions.AddOutput(new FileDataSource(outputFile));

                PdfManager.AddTable(tableOptions);

                outputFiles.Add(outputFile);
            }

            return outputFiles.ToArray();
        }

        private static List<List<string>> ReadXlsx(string xlsxFile, string? sheetName,
            bool firstRowIsHeader, int maxRows, int maxColumns)
        {
            var rows = new List<List<string>>();

            using var doc = SpreadsheetDocument.Open(xlsxFile, false);
            var workbookPart = doc.WorkbookPart!;
            var sheets = workbookPart.Workbook.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>();

            DocumentFormat.OpenXml.Spreadsheet.Sheet sheet;
            if (!string.IsNullOrEmpty(sheetName))
            {
                // Falls back to the first sheet when no sheet carries the requested name.
                sheet = sheets.FirstOrDefault(s => s.Name?.Value == sheetName)
                        ?? sheets.FirstOrDefault()!;
            }
            else
            {
                sheet = sheets.FirstOrDefault()!;
            }

            // A workbook with no sheets, or a sheet without a relationship id, yields an empty
            // list.
            if (sheet == null || sheet.Id?.Value == null)
            {
                return rows;
            }

            var worksheetPart = (WorksheetPart)workbookPart.GetPartById(sheet.Id.Value);
            var sharedStringTable = workbookPart.SharedStringTablePart?.SharedStringTable;
            var sheetData = worksheetPart.Worksheet.GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.SheetData>();

            if (sheetData == null)
            {
                return rows;
            }

            int rowCount = 0;
            foreach (var row in sheetData.Elements<DocumentFormat.OpenXml.Spreadsheet.Row>())
            {
                // The post-increment compares the count before this row, so maxRows 3 keeps three
                // rows and stops on the fourth; maxRows 0 keeps none.
                if (rowCount++ >= maxRows) break;

                var rowCells = new List<string>();
                int colCount = 0;
                foreach (var cell in row.Elements<DocumentFormat.OpenXml.Spreadsheet.Cell>())
                {
                    // A cell with a reference jumps to its own zero-based column; a cell without
                    // one takes the column after the previous cell.
                    if (cell.CellReference?.Value != null) colCount = GetColumnIndex(cell.CellReference.Value);
                    // The check stops at the first cell at or past maxColumns (maxColumns 3 keeps
                    // A to C); the increment then makes colCount one-based for the padding.
                    if (colCount++ >= maxColumns) break;

                    while (rowCells.Count < colCount - 1) rowCells.Add("");
                    // Padding puts each value at its column: for C1, colCount is 3, two empty
                    // strings are added, and the value lands at index 2.
                    rowCells.Add(GetCellValue(cell, sharedStringTable));
                }

                rows.Add(rowCells);
            }

            return rows;
        }

        private static int GetColumnIndex(string cellReference)
        {
            int index = 0;
            foreach (var letter in cellReference.TakeWhile(char.IsLetter))
            {
                // Letters form a base-26 number with A as 1: "AB" gives 1*26+2 = 28, which is
                // returned as 27.
                index = index * 26 + char.ToUpperInvariant(letter) - 'A' + 1;
            }

            return index - 1;
        }

        private static string GetCellValue(DocumentFormat.OpenXml.Spreadsheet.Cell cell,
            DocumentFormat.OpenXml.Spreadsheet.SharedStringTable? sharedStrings)
        {
            var value = cell.CellValue?.Text ?? "";

            if (cell.DataType?.Value == DocumentFormat.OpenXml.Spreadsheet.CellValues.SharedString
                && sharedStrings != null)
            {
                // For shared strings, the stored text is an index into the shared string table;
                // other cell types return their stored text unchanged.
                if (int.TryParse(value, out var idx))
                {
                    value = sharedStrings.ElementAt(idx).InnerText;
                }
            }

            return value;
        }
    }
}
