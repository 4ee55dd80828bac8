/*
 * Appends one row to the first table of a Word document for each print row, numbering them from 1.
 * The table layout is first set for the open or the closing document type, and that choice decides
 * which columns each row fills. The COM row and table objects are released in finally blocks, and
 * EnsureTableSpillsToNextPage is called once all rows are added.
 */
using System.Collections.Generic;
using System.Globalization;

namespace ZENTATIX;

/// <summary>
/// Печатает бланк поверки ПСВ в документ Word.
/// </summary>
internal sealed partial class PsvPrintService
{
    /// <summary>
    /// Заполняет таблицу документа Word данными строк поверки.
    /// </summary>
    /// <param name="document">Активный документ Word.</param>
    /// <param name="rowsToPrint">Строки для печати.</param>
    /// <param name="isClosedDocument">True, когда печатается закрывающий документ.</param>
    private static void FillTable(
        dynamic document,
        IReadOnlyList<PrintedGroupRow> rowsToPrint,
        bool isClosedDocument)
    {
        // Declared outside the try so the finally block can reach it; it stays null if Tables(1)
        // throws.
        dynamic? table = null;

        try
        {
            table = document.Tables(1);
            // The layout is set before any row is added, so every new row gets the chosen column
            // count.
            EnsurePsvTableLayout(table, isClosedDocument ? ClosePsvTableColumnCount : OpenPsvTableColumnCount);

            for (var index = 0; index < rowsToPrint.Count; index++)
            {
                var row = rowsToPrint[index];
                dynamic? addedRow = null;

                try
                {
                    addedRow = table.Rows.Add();
                    // Row numbers are one-based: index 0 prints "1", index 4 prints "5".
                    SetCellText(addedRow, 1, (index + 1).ToString(CultureInfo.InvariantCulture), center: true);
                    SetCellText(addedRow, 2, row.InstrumentName);
                    SetCellText(addedRow, 3, row.InstrumentType);
                    SetCellText(addedRow, 4, row.RangeText);
                    SetCellText(addedRow, 5, row.SerialNumberText);
                    SetCellText(addedRow, 6, row.GroupCount.ToString(CultureInfo.InvariantCulture), center: true);

                    if (isClosedDocument)
                    {
                        // A zero count leaves the cell blank: 0 gives an empty string, 3 gives
                        // "3".
                        SetCellText(
                            addedRow,
                            7,
                            row.PassedCount > 0 ? row.PassedCount.ToString(CultureInfo.InvariantCulture) : string.Empty,
                            center: true);
                        SetCellText(
                            addedRow,
                            8,
                            row.FailedCount > 0 ? row.FailedCount.ToString(CultureInfo.InvariantCulture) : string.Empty,
                            center: true);
                        SetCellText(addedRow, 9, row.VerificationDocumentText);
                        SetCellText(addedRow, 10, row.StickerNumberText);
                        SetCellText(addedRow, 11, row.VerifierNameText);
                        // Notes always go to the last column of the chosen layout.
                        SetCellText(addedRow, ClosePsvTableColumnCount, row.Notes);
                    }
                    else
                    {
                        SetCellText(addedRow, OpenPsvTableColumnCount, row.Notes);
                    }
                }
                finally
                {
                    // Each added row is released even if filling one of its cells throws.
                    ReleaseComObject(addedRow);
                }
            }

            // Runs only after every row has been appended.
            EnsureTableSpillsToNextPage(document, table);
        }
        finally
        {
            ReleaseComObject(table);
        }
    }
}
