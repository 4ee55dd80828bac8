/*
 * Holds helpers for the SPNMTP directory and for document editing, all run on an open
 * SqlConnection. They pre-check for and recognise duplicate NMTP names, count TIPS rows that block
 * a delete, and build messages from those counts or from a SqlException. Other helpers trim input
 * and check its length, and update EKZMK rows found by document number. The EKZMK updates run
 * inside the caller's transaction, so header and line changes commit or roll back together, while
 * the SPNMTP helpers take no transaction. The data classes below carry values between the service
 * and its callers.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;

namespace ZENTATIX;

internal sealed partial class PsvDataService
{
    /// <summary>
    /// Throws when any SPNMTP row other than excludeId already has this name; an edit passes its
    /// own id so it does not clash with itself, and a new record passes null so every row is
    /// checked. The match is plain equality on NMTP, so case and trailing-space handling follow the
    /// column's collation.
    /// </summary>
    private static void EnsureSpnmtpNameIsUnique(SqlConnection connection, string name, int? excludeId)
    {
        using var command = new SqlCommand(
            """
            SELECT TOP (1) IDSPNMTP
            FROM dbo.SPNMTP
            WHERE NMTP = @Name
              AND (@ExcludeId IS NULL OR IDSPNMTP <> @ExcludeId);
            """,
            connection);

        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Name", SqlDbType.NVarChar, 150).Value = name;
        // DBNull makes "@ExcludeId IS NULL" true, so no row is skipped.
        command.Parameters.Add("@ExcludeId", SqlDbType.Int).Value = excludeId ?? (object)DBNull.Value;

        var result = command.ExecuteScalar();
        // TOP (1) returns at most one id, and ExecuteScalar gives null when no row matches, so any
        // value here means a clash.
        if (result is not null && result != DBNull.Value)
        {
            throw CreateSpnmtpDuplicateNameException(name);
        }
    }

    /// <summary>
    /// innerException lets a caught database error travel with the user-facing message.
    /// </summary>
    private static InvalidOperationException CreateSpnmtpDuplicateNameException(string name, Exception? innerException = null)
    {
        return new InvalidOperationException($"Наименование типа СИ \"{name}\" уже существует в справочнике.", innerException);
    }

    /// <summary>
    /// Returns one entry per referencing table with a nonzero count, and the query checks only
    /// TIPS, so the list has zero or one item. COUNT(*) always yields a row, so the outer filter
    /// drops it when the count is 0. For example, three TIPS rows with IDSPNMTP = 5 give [TIPS: 3],
    /// and none gives an empty list.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadSpnmtpDeleteBlockers(SqlConnection connection, int id)
    {
        var blockers = new List<DeleteBlockerInfo>();

        using (var command = new SqlCommand(
                   """
                   SELECT blocker.TableName, blocker.LinkCount
                   FROM
                   (
                       SELECT N'TIPS' AS TableName, COUNT(*) AS LinkCount
                       FROM dbo.TIPS
                       WHERE IDSPNMTP = @Id
                   ) blocker
                   WHERE blocker.LinkCount > 0
                   ORDER BY blocker.TableName;
                   """,
                   connection))
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                blockers.Add(new DeleteBlockerInfo
                {
                    TableName = GetString(reader, "TableName"),
                    RowCount = GetInt32(reader, "LinkCount")
                });
            }
        }

        return blockers;
    }

    /// <summary>
    /// Null input is treated as empty and null entries are skipped. With no entries the message
    /// names TIPS alone; otherwise it lists each entry as "name: count", for example "TIPS: 3".
    /// </summary>
    private static string CreateSpnmtpDeleteBlockedMessage(IEnumerable<DeleteBlockerInfo>? blockers)
    {
        var blockerList = (blockers ?? [])
            .Where(blocker => blocker is not null)
            .ToList();
        var blockerPlaces = blockerList.Count == 0
            ? "TIPS"
            : string.Join(", ", blockerList.Select(blocker => $"{blocker.TableName}: {blocker.RowCount}"));

        return $"Запись SPNMTP не может быть удалена, потому что на неё есть ссылки в таблицах: {blockerPlaces}. Подтверждённое ограничение БД: FK_TIPS_SPNMTP (dbo.TIPS.IDSPNMTP -> dbo.SPNMTP.IDSPNMTP).";
    }

    /// <summary>
    /// Uses the TIPS-specific text only when the exception message contains FK_TIPS_SPNMTP,
    /// compared case-insensitively; any other message, or a null exception, gives the generic
    /// referential-integrity text.
    /// </summary>
    private static string CreateSpnmtpDeleteBlockedMessage(SqlException ex)
    {
        return ex is not null && ex.Message.IndexOf("FK_TIPS_SPNMTP", StringComparison.OrdinalIgnoreCase) >= 0
            ? "Запись SPNMTP не может быть удалена, потому что на неё есть ссылки в таблице TIPS. Ограничение БД: FK_TIPS_SPNMTP (dbo.TIPS.IDSPNMTP -> dbo.SPNMTP.IDSPNMTP)."
            : "Запись SPNMTP не может быть удалена из-за ограничения ссылочной целостности в БД.";
    }

    /// <summary>
    /// SQL Server raises 2601 for a duplicate key in a unique index and 2627 for a unique or
    /// primary key constraint. The XAK1SPNMTP name check keeps duplicates on other indexes from
    /// being reported as a name clash.
    /// </summary>
    private static bool IsSpnmtpDuplicateNameViolation(SqlException? ex)
    {
        return ex is not null && (ex.Number == 2601 || ex.Number == 2627)
            && ex.Message.IndexOf("XAK1SPNMTP", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Null, empty or whitespace-only input throws. Otherwise the value is trimmed before its
    /// length is checked, so surrounding spaces do not count: with maxLength 3, "  abc  " passes as
    /// "abc".
    /// </summary>
    private static string NormalizeRequiredSpnmtpValue(string? value, string emptyErrorMessage, int maxLength, string tooLongErrorMessage)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(emptyErrorMessage);
        }

        var normalized = value.Trim();
        if (normalized.Length > maxLength)
        {
            throw new InvalidOperationException(tooLongErrorMessage);
        }

        return normalized;
    }

    /// <summary>
    /// Works like the required variant, except that blank input returns null, which the caller can
    /// store as NULL.
    /// </summary>
    private static string? NormalizeOptionalSpnmtpValue(string? value, int maxLength, string tooLongErrorMessage)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (normalized.Length > maxLength)
        {
            throw new InvalidOperationException(tooLongErrorMessage);
        }

        return normalized;
    }

    /// <summary>
    /// Skips null lines and CardId ≤ 0, keeps only the first line per CardId, updates each
    /// remaining card, and returns the total of affected rows. For example, CardIds 7, 7, 0, 9
    /// update cards 7 (using the first line's Notes) and 9. If a Notes value is too long, the
    /// method throws partway through, and earlier updates stay in the transaction for the caller to
    /// roll back.
    /// </summary>
    private static int UpdateDocumentLineCompleteness(
        SqlConnection connection,
        SqlTransaction transaction,
        string? documentNumber,
        IEnumerable<PsvDocumentLine>? persistedLines)
    {
        var uniqueLines = (persistedLines ?? [])
            .Where(line => line is not null && line.CardId > 0)
            .GroupBy(line => line.CardId)
            .Select(group => group.First())
            .ToList();

        var updatedRows = 0;
        foreach (var line in uniqueLines)
        {
            updatedRows += UpdateDocumentLineCompletenessCore(
                connection,
                transaction,
                documentNumber,
                line.CardId,
                NormalizeOptionalCompleteness(line.Notes));
        }

        return updatedRows;
    }

    /// <summary>
    /// Writes DSEKZMK only on a row that both belongs to the document and has the given card id, so
    /// a card from another document is left alone and counts as 0.
    /// </summary>
    private static int UpdateDocumentLineCompletenessCore(
        SqlConnection connection,
        SqlTransaction transaction,
        string? documentNumber,
        int cardId,
        string? completeness)
    {
        using var command = new SqlCommand(
            """
UPDATE dbo.EKZMK
SET DSEKZMK = @Completeness
WHERE NNZVPV = @DocumentNumber
  AND IDEKZMK = @CardId;

SELECT @@ROWCOUNT;
""",
            connection,
            transaction);

        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        command.Parameters.Add("@Completeness", SqlDbType.NVarChar, EkzMkCompletenessMaxLength).Value = completeness ?? (object)DBNull.Value;

        // The trailing SELECT @@ROWCOUNT returns the row count of the UPDATE just before it as the
        // batch's single scalar.
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns Notes into the stored completeness value: blank becomes NULL, and anything longer than
    /// EkzMkCompletenessMaxLength after trimming throws.
    /// </summary>
    private static string? NormalizeOptionalCompleteness(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalized = value.Trim();
        if (normalized.Length > EkzMkCompletenessMaxLength)
        {
            throw new InvalidOperationException($"Комплектность не должна превышать {EkzMkCompletenessMaxLength} символов.");
        }

        return normalized;
    }

    /// <summary>
    /// Renumbers the document and sets its dates on every EKZMK row carrying the current number, so
    /// one call moves all the document's lines together. A null IssuedOn clears DTVDM. The result
    /// is the number of rows changed, and 0 means no row had currentDocumentNumber. Line updates
    /// made later must use the new number.
    /// </summary>
    private static int UpdateDocumentHeader(SqlConnection connection, SqlTransaction transaction, string? currentDocumentNumber, DocumentEditorResult document)
    {
        using var command = new SqlCommand(
            """
UPDATE dbo.EKZMK
SET NNZVPV = @NewDocumentNumber,
    DTPRM = @AcceptedOn,
    DTVDM = @IssuedOn
WHERE NNZVPV = @CurrentDocumentNumber;

SELECT @@ROWCOUNT;
""",
            connection,
            transaction);

        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@NewDocumentNumber", SqlDbType.NVarChar, 60).Value = document.DocumentNumber;
        command.Parameters.Add("@AcceptedOn", SqlDbType.DateTime).Value = document.AcceptedOn;
        command.Parameters.Add("@IssuedOn", SqlDbType.DateTime).Value = document.IssuedOn ?? (object)DBNull.Value;
        command.Parameters.Add("@CurrentDocumentNumber", SqlDbType.NVarChar, 60).Value = currentDocumentNumber;

        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// One blocking table and its reference count, as filled by LoadSpnmtpDeleteBlockers.
    /// </summary>
    private sealed class DeleteBlockerInfo
    {
        public int RowCount { get; set; }

        public string? TableName { get; set; }
    }

    private sealed class InstrumentIdentityInfo
    {
        public string? DuplicateKey { get; set; }
    }
}

/// <summary>
/// ToString returns Title, or an empty string when it is null, so the text form is never null; the
/// reference classes below follow the same rule.
/// </summary>
public sealed class GroupOption
{
    public string? Key { get; set; }

    public string? Title { get; set; }

    public override string ToString() => Title ?? string.Empty;
}

public sealed class CustomerReference
{
    public int CustomerId { get; set; }

    public string? CustomerName { get; set; }

    public override string ToString() => CustomerName ?? string.Empty;
}

public sealed class PersonReference
{
    public int PersonId { get; set; }

    public string? FullName { get; set; }

    public override string ToString() => FullName ?? string.Empty;
}

public sealed class SpnmtpDirectoryItem
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? SpecialName { get; set; }
}

internal sealed class SpnmtpDeleteResult
{
    public bool IsDeleted { get; set; }

    public string? WarningMessage { get; set; }
}

public sealed class SpoiDirectoryItem
{
    public int Id { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }
}

internal sealed class SpoiDeleteResult
{
    public bool IsDeleted { get; set; }

    public string? WarningMessage { get; set; }
}

public sealed class DocumentFormReference
{
    public int DocumentFormId { get; set; }

    public int LinkTypeId { get; set; }

    public string? DocumentKindName { get; set; }

    public string? DocumentFormName { get; set; }

    public override string ToString() => DocumentFormName ?? string.Empty;
}

/// <summary>
/// Values UpdateDocumentHeader writes: DocumentNumber becomes the new NNZVPV, AcceptedOn goes to
/// DTPRM, and IssuedOn goes to DTVDM, with null stored as NULL.
/// </summary>
public sealed class DocumentEditorResult
{
    public string? DocumentNumber { get; set; }

    public DateTime AcceptedOn { get; set; }

    public DateTime? IssuedOn { get; set; }

    public int? CustomerId { get; set; }
}

public sealed class InstrumentTypeSelectionResult
{
    public AvailableInstrumentItem? TypeItem { get; set; }

    public IReadOnlyList<string>? SerialNumbers { get; set; }
}

/// <summary>
/// Optional starting values for a verification edit; the result type below holds the same facts as
/// required ids and a required date.
/// </summary>
public sealed class VerificationEditSeed
{
    public DocumentFormReference? DocumentForm { get; set; }

    public bool IsPassed { get; set; }

    public string? RejectionReason { get; set; }

    public string? StickerNumber { get; set; }

    public DateTime? VerificationDate { get; set; }

    public string? VerificationDocumentNumber { get; set; }

    public int? VerifierId { get; set; }
}

public sealed class CloneVerificationSeed
{
    public string? SourceSerialNumber { get; set; }

    public string? VerificationSummary { get; set; }
}

public sealed class VerificationEditResult
{
    public int DocumentFormId { get; set; }

    public int DocumentLinkTypeId { get; set; }

    public bool IsPassed { get; set; }

    public string? RejectionReason { get; set; }

    public string? StickerNumber { get; set; }

    public DateTime VerificationDate { get; set; }

    public string? VerificationDocumentNumber { get; set; }

    public int VerifierId { get; set; }

    public string? VerifierName { get; set; }
}


/// <summary>
/// OpenDocumentConflictKey is rebuilt from TypeSizeId and SerialNumber by
/// PsvDocumentLine.BuildOpenDocumentConflictKey on each read, so it follows later property changes.
/// DocumentNumber is not part of the key.
/// </summary>
internal sealed class OpenDocumentConflictInfo
{
    public string? DocumentNumber { get; set; }

    public int TypeSizeId { get; set; }

    public string? SerialNumber { get; set; }

    public string OpenDocumentConflictKey => PsvDocumentLine.BuildOpenDocumentConflictKey(TypeSizeId, SerialNumber);
}

/// <summary>
/// Row counts from one delete, with one counter per table named in the property.
/// </summary>
internal sealed class DocumentDeleteResult
{
    public int DeletedEkzMkFctvlCount { get; set; }

    public int DeletedEkzMkCount { get; set; }

    public int DeletedDmsCount { get; set; }
}

/// <summary>
/// Totals of deleted rows per table, holding the same three counters as DocumentDeleteResult.
/// </summary>
internal sealed class DocumentGroupDeleteResult
{
    public int DeletedEkzMkFctvlCount { get; set; }

    public int DeletedEkzMkCount { get; set; }

    public int DeletedDmsCount { get; set; }
}
