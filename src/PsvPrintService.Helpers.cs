/*
 * Helper routines for the print service. COM late-binding wrappers run a find-and-replace and call
 * members by name on a document object. A grouping pipeline collapses document lines into printed
 * rows keyed by instrument type, range and registry number. Formatters join deduplicated field
 * values and dates, and file helpers locate a template, copy it to a timestamped temp file and
 * delete files quietly. Nearly every value passes through NormalizeText, so null or whitespace
 * becomes an empty string and is dropped before joining.
 */
using System.Globalization;
using System.IO;
using System.Reflection;

namespace ZENTATIX;

internal sealed partial class PsvPrintService
{
	/// <summary>
	/// Runs one case-insensitive, literal find-and-replace over the document's whole Content range;
	/// a null or whitespace replacement normalizes to empty, which erases the placeholder.
	/// </summary>
	private static void ReplacePlaceholder(
		dynamic document,
		string placeholder,
		string? replacement)
	{
		dynamic? range = null;
		dynamic? find = null;
		try
		{
			range = document!.Content;
			find = range.Find;
			// Clearing formatting on both the search and the replacement keeps formatting criteria
			// left on the Find object from narrowing the match.
			find.ClearFormatting();
			find.Replacement.ClearFormatting();
			find.Execute(
				FindText: placeholder,
				MatchCase: false,
				MatchWholeWord: false,
				MatchWildcards: false,
				MatchSoundsLike: false,
				MatchAllWordForms: false,
				Forward: true,
				Wrap: 1,
				Format: false,
				ReplaceWith: NormalizeText(replacement),
				Replace: 2);
		}
		finally
		{
			// Runs in finally, so the references are released even when Execute throws; either may
			// still be null if Content access failed.
			ReleaseComObject(find);
			ReleaseComObject(range);
		}
	}
	/// <summary>
	/// Reads an indexed property by name through reflection, passing the single argument as the
	/// index, and converts the result to int with invariant culture; a result that cannot be
	/// converted throws.
	/// </summary>
	private static int InvokeComIndexedIntProperty(object target, string propertyName, object argument)
	{
		if (target is null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		return Convert.ToInt32(
			target.GetType().InvokeMember(
				propertyName,
				BindingFlags.GetProperty,
				Type.DefaultBinder,
				target,
				new[] { argument }),
			CultureInfo.InvariantCulture);
	}
	/// <summary>
	/// Same late-bound pattern as the indexed property reader, but invokes a one-argument method.
	/// </summary>
	private static int InvokeComIntMethod(object target, string methodName, object argument)
	{
		if (target is null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		return Convert.ToInt32(
			target.GetType().InvokeMember(
				methodName,
				BindingFlags.InvokeMethod,
				Type.DefaultBinder,
				target,
				new[] { argument }),
			CultureInfo.InvariantCulture);
	}
	/// <summary>
	/// Invokes a parameterless method by name; any return value is discarded.
	/// </summary>
	private static void InvokeComMethod(object target, string methodName)
	{
		if (target is null)
		{
			throw new ArgumentNullException(nameof(target));
		}

		target.GetType().InvokeMember(
			methodName,
			BindingFlags.InvokeMethod,
			Type.DefaultBinder,
			target,
			Array.Empty<object>());
	}

	/// <summary>
	/// Keys use normalized text, so keys differing only in padding merge, and grouping relies on
	/// PrintGroupKey equality. Groups sort case-insensitively by type, then registry number, then
	/// range. When includeClosedDetails is false, the document, sticker and verifier columns are
	/// empty. A line counts as passed only when IsPassed == true and as failed only when it is ==
	/// false.
	/// </summary>
	private static IReadOnlyList<PrintedGroupRow> BuildPrintedGroups(IEnumerable<PsvDocumentLine>? lines, bool includeClosedDetails) =>
		(lines ?? Enumerable.Empty<PsvDocumentLine>())
			.GroupBy(line => new PrintGroupKey
			{
				InstrumentType = NormalizeText(line?.InstrumentType),
				RangeText = NormalizeText(line?.RangeText),
				RegistryNumber = NormalizeText(line?.RegistryNumber)
			})
			.OrderBy(group => group.Key.InstrumentType, StringComparer.OrdinalIgnoreCase)
			.ThenBy(group => group.Key.RegistryNumber, StringComparer.OrdinalIgnoreCase)
			.ThenBy(group => group.Key.RangeText, StringComparer.OrdinalIgnoreCase)
			.Select(group =>
			{
				// Null lines fall into the all-empty key group but are removed here, so a group
				// made only of null lines has GroupCount 0.
				var groupLines = group.Where(line => line is not null).ToList();

				return new PrintedGroupRow
				{
					InstrumentName = BuildInstrumentNameText(groupLines),
					InstrumentType = group.Key.InstrumentType,
					RangeText = group.Key.RangeText,
					SerialNumberText = BuildSerialNumberText(groupLines),
					GroupCount = groupLines.Count,
					PassedCount = groupLines.Count(line => line.IsPassed == true),
					FailedCount = groupLines.Count(line => line.IsPassed == false),
					VerificationDocumentText = includeClosedDetails ? BuildVerificationDocumentText(groupLines) : string.Empty,
					StickerNumberText = includeClosedDetails ? BuildStickerNumberText(groupLines) : string.Empty,
					VerifierNameText = includeClosedDetails ? BuildVerifierNameText(groupLines) : string.Empty,
					Notes = BuildNotesText(groupLines)
				};
			})
			.ToList();

	/// <summary>
	/// Shared joining pattern: normalize, drop blanks, dedupe case-insensitively (the first
	/// spelling seen wins), sort, then join.
	/// </summary>
	private static string BuildInstrumentNameText(IReadOnlyList<PsvDocumentLine> lines) =>
		string.Join(
			"; ",
			lines
				.Select(line => NormalizeText(line.InstrumentName))
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));

	private static string BuildSerialNumberText(IReadOnlyList<PsvDocumentLine> lines)
	{
		var values = lines
			.Select(line => NormalizeText(line.SerialNumber))
			.Where(value => !string.IsNullOrWhiteSpace(value))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
			.ToList();

		if (values.Count == 0)
		{
			return string.Empty;
		}

		// With more than ten distinct serials, only a count text is printed: 11 serials give a
		// count of 11, while exactly 10 are still listed.
		if (values.Count > 10)
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} зав. номеров", values.Count);
		}

		return string.Join(", ", values);
	}

	private static string BuildNotesText(IReadOnlyList<PsvDocumentLine> lines) =>
		string.Join(
			"; ",
			lines
				.Select(line => NormalizeText(line?.Notes))
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));

	/// <summary>
	/// Each line is formatted before deduplication, so one number paired with two different dates
	/// yields two entries.
	/// </summary>
	private static string BuildVerificationDocumentText(IReadOnlyList<PsvDocumentLine> lines) =>
		string.Join(
			"; ",
			lines
				.Select(FormatVerificationDocument)
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));

	/// <summary>
	/// Stickers are joined with a comma, unlike the semicolon used for the other columns.
	/// </summary>
	private static string BuildStickerNumberText(IReadOnlyList<PsvDocumentLine> lines) =>
		string.Join(
			", ",
			lines
				.Select(line => NormalizeText(line?.StickerNumber))
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));

	private static string BuildVerifierNameText(IReadOnlyList<PsvDocumentLine> lines) =>
		string.Join(
			"; ",
			lines
				.Select(line => NormalizeText(line?.VerifierName))
				.Where(value => !string.IsNullOrWhiteSpace(value))
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.OrderBy(value => value, StringComparer.OrdinalIgnoreCase));

	/// <summary>
	/// Both parts present give the number, a separator and the date; if only one is present, it is
	/// returned alone; if neither is, the result is empty.
	/// </summary>
	private static string FormatVerificationDocument(PsvDocumentLine? line)
	{
		if (line is null)
		{
			return string.Empty;
		}

		var number = NormalizeText(line.VerificationDocumentNumber);
		var date = FormatDate(line.VerificationDocumentDate);

		if (string.IsNullOrWhiteSpace(number))
		{
			return date;
		}

		if (string.IsNullOrWhiteSpace(date))
		{
			return number;
		}

		return string.Format(CultureInfo.InvariantCulture, "{0} от {1}", number, date);
	}

	private static string BuildVerificationTypeText(PsvDocumentLine? line)
	{
		if (line is null)
		{
			return string.Empty;
		}

		var instrumentType = NormalizeText(line.InstrumentType);
		var registryNumber = NormalizeText(line.RegistryNumber);

		// A missing type yields empty even when a registry number exists.
		if (string.IsNullOrWhiteSpace(instrumentType))
		{
			return string.Empty;
		}

		return string.IsNullOrWhiteSpace(registryNumber)
			? instrumentType
			: string.Format(CultureInfo.InvariantCulture, "{0} (рег. № {1})", instrumentType, registryNumber);
	}

	/// <summary>
	/// The performed-on date wins; the document date is the fallback.
	/// </summary>
	private static DateTime? ResolveVerificationDate(PsvDocumentLine? line) =>
		line?.VerificationPerformedOn ?? line?.VerificationDocumentDate;

	private static DateTime? ResolveNextVerificationDate(PsvDocumentLine? line, DateTime? verificationDate)
	{
		// Only passed lines with a date and a positive period get a next date; AddMonths clamps to
		// month end, so the 31st plus one month lands on a shorter month's last day.
		if (line?.IsPassed != true || !verificationDate.HasValue || line.PeriodMonths <= 0)
		{
			return null;
		}

		return verificationDate.Value.AddMonths(line.PeriodMonths);
	}

	/// <summary>
	/// Probes the base directory and up to three parent levels; the first existing file wins,
	/// otherwise FileNotFoundException.
	/// </summary>
	private static string ResolveTemplatePath(string fileName)
	{
		var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
		var candidates = new[]
		{
			Path.Combine(baseDirectory, fileName),
			Path.GetFullPath(Path.Combine(baseDirectory, "..", fileName)),
			Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", fileName)),
			Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", fileName))
		};

		return candidates.FirstOrDefault(File.Exists)
			?? throw new FileNotFoundException(
				string.Format("Не найден шаблон печати ПСВ: {0}.", fileName),
				fileName);
	}

	private static string CreateWorkingCopy(string templatePath, string? documentNumber)
	{
		var directory = Path.Combine(Path.GetTempPath(), "ZALNOREL", "Print");
		Directory.CreateDirectory(directory);

		// Strips characters invalid in file names; if nothing remains, the fixed fallback is used
		// again.
		var safeDocumentNumber = string.IsNullOrWhiteSpace(documentNumber)
			? "PSV"
			: new string(documentNumber.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray());

		if (string.IsNullOrWhiteSpace(safeDocumentNumber))
		{
			safeDocumentNumber = "PSV";
		}

		// The name combines the cleaned number, a local timestamp to milliseconds and the
		// template's file name; overwrite covers a clash within the same millisecond.
		var fileName = string.Format(
			CultureInfo.InvariantCulture,
			"{0}_{1:yyyyMMdd_HHmmss_fff}_{2}",
			safeDocumentNumber,
			DateTime.Now,
			Path.GetFileName(templatePath));

		var destinationPath = Path.Combine(directory, fileName);
		File.Copy(templatePath, destinationPath, overwrite: true);
		return destinationPath;
	}

	/// <summary>
	/// Invariant culture keeps the dot-separated day.month.year form regardless of the machine's
	/// locale.
	/// </summary>
	private static string FormatDate(DateTime? value) =>
		value?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? string.Empty;

	private static string NormalizeText(string? value) =>
		string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();

	/// <summary>
	/// Best-effort removal: IO and access errors are swallowed, while any other exception still
	/// propagates.
	/// </summary>
	private static void TryDeleteFile(string? path)
	{
		if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
		{
			return;
		}

		try
		{
			File.Delete(path);
		}
		catch (IOException)
		{
		}
		catch (UnauthorizedAccessException)
		{
		}
	}
}
