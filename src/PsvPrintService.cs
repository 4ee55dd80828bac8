/*
 * Checks print requests for a whole PSV document or for one line's verification document, and
 * picks a .docx template name from the data. It then calls PrintWordTemplate with a callback that
 * fills the template. PrintWordTemplate resolves the template path and makes a working copy named
 * with the print number. It starts Word through late-bound COM, opens the copy, runs the callback
 * and saves. It then shows Word's print dialog, closes the document without saving again and quits
 * Word. In a finally block it releases the COM references in reverse order and passes the working
 * copy to TryDeleteFile, even when an exception occurs.
 */
using System;
using System.Collections.Generic;
using static System.FormattableString;

namespace ZENTATIX
{
    internal sealed partial class PsvPrintService
    {
        private const int OpenPsvTableColumnCount = 7;
        private const int ClosePsvTableColumnCount = 12;
        private const int PrintDialogId = 88;
        private const int WordActiveEndAdjustedPageNumber = 1;
        private const int WordAlertsNone = 0;
        private const int WordParagraphTrue = -1;
        private const int WordCloseDoNotSaveChanges = 0;
        private const int WordStatisticPages = 2;

        public void PrintDocument(PsvDocumentSummary document, IReadOnlyList<PsvDocumentLine> lines)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            if (lines == null)
            {
                throw new ArgumentNullException(nameof(lines));
            }

            if (lines.Count == 0)
            {
                throw new InvalidOperationException("В выбранном ПСВ нет строк для печати.");
            }

            // A document with an IssuedOn value uses the closing template; one without a value
            // uses the opening template.
            var templateFileName = document.IssuedOn.HasValue
                ? "ClosePsv.docx"
                : "OpenPsv.docx";

            PrintWordTemplate(
                templateFileName,
                document.DocumentNumber,
                wordDocument => PopulatePsvTemplate(wordDocument, document, lines));
        }

        public void PrintVerificationDocument(PsvDocumentLine line)
        {
            if (line == null)
            {
                throw new ArgumentNullException(nameof(line));
            }

            if (line.IsPassed == null)
            {
                throw new InvalidOperationException("Для печати документа о поверке не указан результат поверки.");
            }

            if (string.IsNullOrWhiteSpace(line.VerificationDocumentNumber))
            {
                throw new InvalidOperationException("Для печати документа о поверке не указан номер документа.");
            }

            // Either the performed-on date or the document date is enough; the request is refused
            // only when both are null.
            if (line.VerificationPerformedOn == null && line.VerificationDocumentDate == null)
            {
                throw new InvalidOperationException("Для печати документа о поверке не указана дата поверки.");
            }

            // A rejection reason is required only for a failed line; a passed line may have none.
            if (!line.IsPassed.Value && string.IsNullOrWhiteSpace(line.RejectionReason))
            {
                throw new InvalidOperationException("Для печати извещения о непригодности не указана причина непригодности.");
            }

            // The earlier null check guarantees that IsPassed.Value is safe to read: true selects
            // Svid.docx and false selects Izv.docx.
            var templateFileName = line.IsPassed.Value ? "Svid.docx" : "Izv.docx";

            PrintWordTemplate(
                templateFileName,
                line.VerificationDocumentNumber,
                wordDocument => PopulateVerificationTemplate(wordDocument, line));
        }

        private static void PrintWordTemplate(
            string templateFileName,
            string printNumber,
            Action<dynamic> populateDocument)
        {
            if (string.IsNullOrWhiteSpace(templateFileName))
            {
                throw new ArgumentException("Не указано имя шаблона печати.", nameof(templateFileName));
            }

            if (populateDocument == null)
            {
                throw new ArgumentNullException(nameof(populateDocument));
            }

            var templatePath = ResolveTemplatePath(templateFileName);
            // Word opens this copy rather than the template, so the Save call below writes to the
            // copy.
            var workingCopyPath = CreateWorkingCopy(templatePath, printNumber);
            dynamic? wordApplication = null;
            dynamic? wordDocument = null;
            dynamic? dialogs = null;
            dynamic? printDialog = null;

            try
            {
                // This returns null when no Word.Application ProgID is registered, which is
                // reported here as a clear error.
                var wordType = Type.GetTypeFromProgID("Word.Application");

                if (wordType == null)
                {
                    throw new InvalidOperationException("Microsoft Word не найден. Печать ПСВ по шаблону DOCX недоступна.");
                }

                wordApplication = Activator.CreateInstance(wordType);
                wordApplication!.Visible = true;
                // Alerts are switched off so Word prompts do not interrupt the automated open,
                // save and close steps.
                wordApplication.DisplayAlerts = WordAlertsNone;

                wordDocument = wordApplication.Documents.Open(
                    FileName: workingCopyPath,
                    ConfirmConversions: false,
                    ReadOnly: false,
                    AddToRecentFiles: false,
                    Visible: true);

                populateDocument(wordDocument);
                // The document is saved before the dialog, so the populated content stays in the
                // working copy; the close below discards only edits made afterwards.
                wordDocument!.Save();
                wordApplication.Activate();
                wordDocument.Activate();

                dialogs = wordApplication.Dialogs;
                printDialog = dialogs!.Item(PrintDialogId);
                // PrintDialogId selects the dialog from Word's Dialogs collection; Show returns
                // only after the user dismisses it.
                printDialog!.Show();

                wordDocument!.Close(WordCloseDoNotSaveChanges);
                // Nulling these variables after Close and Quit means the finally block receives
                // null for them on success, and the live objects only when an exception stopped
                // the sequence earlier.
                wordDocument = null;

                wordApplication!.Quit();
                wordApplication = null;
            }
            finally
            {
                // References are released in the reverse order they were acquired: the dialog
                // first and the application last.
                ReleaseComObject(printDialog);
                ReleaseComObject(dialogs);
                ReleaseComObject(wordDocument);
                ReleaseComObject(wordApplication);
                // This step runs on every path, so the copy is also passed for deletion when Word
                // is missing or fails.
                TryDeleteFile(workingCopyPath);
            }
        }
    }
}
