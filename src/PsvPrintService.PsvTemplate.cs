/*
 * Fills a print template from a document summary and its lines: header placeholders get the
 * summary's values, then, depending on whether an issue date exists, either passed and failed
 * counts or a next-test date, and finally the table is filled from grouped lines.
 */
namespace ZENTATIX;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal sealed partial class PsvPrintService
{
    private static void PopulatePsvTemplate(dynamic document, PsvDocumentSummary summary, IReadOnlyList<PsvDocumentLine> lines)
    {
        // The same issued flag drives both grouping and FillTable.
        var printedGroups = BuildPrintedGroups(lines, summary.IssuedOn.HasValue);

        ReplacePlaceholder(document, "number", NormalizeText(summary.DocumentNumber));
        ReplacePlaceholder(document, "div", NormalizeText(summary.CustomerName));
        ReplacePlaceholder(document, "date", FormatDate(summary.AcceptedOn));
        ReplacePlaceholder(document, "count", lines.Count.ToString(CultureInfo.InvariantCulture));
        ReplacePlaceholder(document, "person", string.Empty);

        if (summary.IssuedOn.HasValue)
        {
            ReplacePlaceholder(document, "today", FormatDate(summary.IssuedOn));
            // Comparing with true and false skips lines whose IsPassed is null, so those count as
            // neither good nor bad.
            ReplacePlaceholder(document, "good", lines.Count(line => line.IsPassed == true).ToString(CultureInfo.InvariantCulture));
            ReplacePlaceholder(document, "bad", lines.Count(line => line.IsPassed == false).ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            // Thirty days after acceptance; a null AcceptedOn stays null.
            DateTime? nextTestDate = summary.AcceptedOn?.AddDays(30);
            ReplacePlaceholder(document, "next", FormatDate(nextTestDate));
        }

        FillTable(document, printedGroups, summary.IssuedOn.HasValue);
    }
}
