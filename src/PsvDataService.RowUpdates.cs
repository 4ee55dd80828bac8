/*
 * Reads and writes verification-card data in EKZMK and the rows tied to it in DMS and EKZMKFCTVL,
 * all keyed by document number (NNZVPV) and, for single-line work, by card id (IDEKZMK). Each
 * operation comes as a pair: a synchronous form that requires a transaction, and an async form
 * that runs the same SQL through SqlAsync.ExecuteScalarAsync with an optional transaction and a
 * lambda that sets the timeout and parameters. Each statement ends with SELECT @@ROWCOUNT or
 * COUNT(1), so every call reads back one integer as its result. The DMS and EKZMKFCTVL deletes
 * find their rows by joining to EKZMK, so they must run before the EKZMK delete for the same
 * document or card, or they match nothing. The Get* helpers turn IDataRecord columns into typed
 * values, mapping DBNull to empty or null.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;

namespace ZENTATIX;

internal sealed partial class PsvDataService
{
    /// <summary>
    /// Writes a verifier, sticker, pass flag, date and rejection reason into the one EKZMK row with
    /// IDEKZMK = cardId, inside the caller's transaction. It throws if no row matched, so a missing
    /// card is never reported as a success.
    /// </summary>
    private static void SaveLineVerificationCore(SqlConnection connection, SqlTransaction transaction, int cardId, VerificationEditResult result)
    {
        using var command = new SqlCommand("""
UPDATE dbo.EKZMK
SET IDPRSN = @VerifierId,
    NNNKL = @StickerNumber,
    GDN = @IsPassed,
    DTMKFK = @VerificationDate,
    PRCHNPGDN = @RejectionReason
WHERE IDEKZMK = @CardId;

SELECT @@ROWCOUNT;
""", connection, transaction);
        // Only this synchronous method sets the timeout from the shared connection-factory
        // options. The synchronous delete and lookup commands keep the SqlCommand default.
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        command.Parameters.Add("@VerifierId", SqlDbType.Int).Value = result.VerifierId;
        // A sticker number is stored only for a passed check with a non-blank value, and it is
        // trimmed. For example, IsPassed = true with " A12 " stores "A12", while IsPassed = false
        // stores NULL whatever the sticker field holds.
        command.Parameters.Add("@StickerNumber", SqlDbType.NVarChar, 30).Value = result.IsPassed && !string.IsNullOrWhiteSpace(result.StickerNumber)
            ? result.StickerNumber.Trim()
            : DBNull.Value;
        command.Parameters.Add("@IsPassed", SqlDbType.Bit).Value = result.IsPassed;
        command.Parameters.Add("@VerificationDate", SqlDbType.DateTime).Value = result.VerificationDate;
        // This is the mirror of the sticker rule: a reason is kept only for a failed check with
        // non-blank text. For example, IsPassed = false with "  worn  " stores "worn", IsPassed =
        // false with "   " stores NULL, and any passed check stores NULL.
        command.Parameters.Add("@RejectionReason", SqlDbType.NVarChar, 1024).Value = result.IsPassed || string.IsNullOrWhiteSpace(result.RejectionReason)
            ? DBNull.Value
            : result.RejectionReason.Trim();

        // After the UPDATE, @@ROWCOUNT holds the number of rows the WHERE matched. Here that is 0
        // or 1 per card id, and it counts a row even when the values written are the same as
        // before.
        var affectedRowCount = Convert.ToInt32(command.ExecuteScalar());
        if (affectedRowCount == 0)
        {
            // An InvalidOperationException is raised with no rollback here. The caller owns the
            // transaction and decides whether to undo it.
            throw new InvalidOperationException("РЎС‚СЂРѕРєР° EKZMK РґР»СЏ СЃРѕС…СЂР°РЅРµРЅРёСЏ СЂРµР·СѓР»СЊС‚Р°С‚Р° РїРѕРІРµСЂРєРё РЅРµ РЅР°Р№РґРµРЅР°.");
        }
    }

    /// <summary>
    /// This is the async twin of SaveLineVerificationCore, with the same SQL, parameter rules and
    /// not-found check. The transaction may be null, and the cancellation token is passed to the
    /// query.
    /// </summary>
    private static async Task SaveLineVerificationCoreAsync(SqlConnection connection, SqlTransaction? transaction, int cardId, VerificationEditResult result, CancellationToken cancellationToken = default)
    {
        // SqlAsync receives the SQL and a lambda that fills in the command before it runs.
        // ConfigureAwait(false) lets the method continue without returning to the caller's
        // synchronization context.
        var affectedRowCount = await SqlAsync.ExecuteScalarAsync<int>(connection, transaction, """
UPDATE dbo.EKZMK
SET IDPRSN = @VerifierId,
    NNNKL = @StickerNumber,
    GDN = @IsPassed,
    DTMKFK = @VerificationDate,
    PRCHNPGDN = @RejectionReason
WHERE IDEKZMK = @CardId;

SELECT @@ROWCOUNT;
""", command =>
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
            command.Parameters.Add("@VerifierId", SqlDbType.Int).Value = result.VerifierId;
            command.Parameters.Add("@StickerNumber", SqlDbType.NVarChar, 30).Value = result.IsPassed && !string.IsNullOrWhiteSpace(result.StickerNumber)
                ? result.StickerNumber.Trim()
                : DBNull.Value;
            command.Parameters.Add("@IsPassed", SqlDbType.Bit).Value = result.IsPassed;
            command.Parameters.Add("@VerificationDate", SqlDbType.DateTime).Value = result.VerificationDate;
            command.Parameters.Add("@RejectionReason", SqlDbType.NVarChar, 1024).Value = result.IsPassed || string.IsNullOrWhiteSpace(result.RejectionReason)
                ? DBNull.Value
                : result.RejectionReason.Trim();
        }, cancellationToken).ConfigureAwait(false);

        if (affectedRowCount == 0)
        {
            // As in the synchronous form, zero matched rows becomes an InvalidOperationException,
            // thrown after the await returns.
            throw new InvalidOperationException("Строка EKZMK для сохранения результата поверки не найдена.");
        }
    }

    /// <summary>
    /// Deletes the DMS rows for one card whose DMS.IDOD points at that EKZMK row and whose VDODVDD
    /// entry has IDSPVDOD = 2. The card must also belong to documentNumber, so a card id from
    /// another document deletes nothing and returns 0.
    /// </summary>
    private static int DeleteLineDms(SqlConnection connection, SqlTransaction transaction, string documentNumber, int cardId)
    {
        using var command = new SqlCommand("""
DELETE d
FROM dbo.DMS d
JOIN dbo.VDODVDD vdd ON vdd.IDVDODVDD = d.IDVDODVDD
JOIN dbo.EKZMK m ON m.IDEKZMK = d.IDOD
WHERE m.NNZVPV = @DocumentNumber
  AND m.IDEKZMK = @CardId
  AND vdd.IDSPVDOD = 2;

SELECT @@ROWCOUNT;
""", connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        // The count comes from SELECT @@ROWCOUNT after the DELETE. Zero means no DMS rows met the
        // join and filters, which this method does not treat as an error.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns the helper's task directly instead of awaiting it, so the caller receives the
    /// deleted-row count when it awaits.
    /// </summary>
    private static Task<int> DeleteLineDmsAsync(SqlConnection connection, SqlTransaction? transaction, string documentNumber, int cardId, CancellationToken cancellationToken = default)
    {
        return SqlAsync.ExecuteScalarAsync<int>(connection, transaction, """
DELETE d
FROM dbo.DMS d
JOIN dbo.VDODVDD vdd ON vdd.IDVDODVDD = d.IDVDODVDD
JOIN dbo.EKZMK m ON m.IDEKZMK = d.IDOD
WHERE m.NNZVPV = @DocumentNumber
  AND m.IDEKZMK = @CardId
  AND vdd.IDSPVDOD = 2;

SELECT @@ROWCOUNT;
""", command =>
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
            command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        }, cancellationToken);
    }

    /// <summary>
    /// Removes the single EKZMK row only if it has both this card id and this document number, and
    /// returns 0 or 1. It should run after the DMS and EKZMKFCTVL deletes for this card, because
    /// those find their rows through this one.
    /// </summary>
    private static int DeleteLineEkzMk(SqlConnection connection, SqlTransaction transaction, string documentNumber, int cardId)
    {
        using var command = new SqlCommand("""
DELETE FROM dbo.EKZMK
WHERE NNZVPV = @DocumentNumber
  AND IDEKZMK = @CardId;

SELECT @@ROWCOUNT;
""", connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static Task<int> DeleteLineEkzMkAsync(SqlConnection connection, SqlTransaction? transaction, string documentNumber, int cardId, CancellationToken cancellationToken = default)
    {
        return SqlAsync.ExecuteScalarAsync<int>(connection, transaction, """
DELETE FROM dbo.EKZMK
WHERE NNZVPV = @DocumentNumber
  AND IDEKZMK = @CardId;

SELECT @@ROWCOUNT;
""", command =>
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
            command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes every EKZMKFCTVL child row of the card, found through the parent EKZMK row that must
    /// carry documentNumber. It returns the child-row count, which can be more than one.
    /// </summary>
    private static int DeleteLineEkzMkFctvl(SqlConnection connection, SqlTransaction transaction, string documentNumber, int cardId)
    {
        using var command = new SqlCommand("""
DELETE child
FROM dbo.EKZMKFCTVL child
JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
WHERE parent.NNZVPV = @DocumentNumber
  AND parent.IDEKZMK = @CardId;

SELECT @@ROWCOUNT;
""", connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Async form of DeleteLineEkzMkFctvl; the SQL and parameters are the same, with the command
    /// timeout set in the lambda.
    /// </summary>
    private static Task<int> DeleteLineEkzMkFctvlAsync(SqlConnection connection, SqlTransaction? transaction, string documentNumber, int cardId, CancellationToken cancellationToken = default)
    {
        return SqlAsync.ExecuteScalarAsync<int>(connection, transaction, """
DELETE child
FROM dbo.EKZMKFCTVL child
JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
WHERE parent.NNZVPV = @DocumentNumber
  AND parent.IDEKZMK = @CardId;

SELECT @@ROWCOUNT;
""", command =>
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
            command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        }, cancellationToken);
    }

    /// <summary>
    /// Works like DeleteLineDms but across every EKZMK row with this document number. For example,
    /// three cards with two matching DMS rows each return 6.
    /// </summary>
    private static int DeleteDocumentDms(SqlConnection connection, SqlTransaction transaction, string documentNumber)
    {
        using var command = new SqlCommand("""
DELETE d
FROM dbo.DMS d
JOIN dbo.VDODVDD vdd ON vdd.IDVDODVDD = d.IDVDODVDD
JOIN dbo.EKZMK m ON m.IDEKZMK = d.IDOD
WHERE m.NNZVPV = @DocumentNumber
  AND vdd.IDSPVDOD = 2;

SELECT @@ROWCOUNT;
""", connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static Task<int> DeleteDocumentDmsAsync(SqlConnection connection, SqlTransaction? transaction, string documentNumber, CancellationToken cancellationToken = default)
    {
        return SqlAsync.ExecuteScalarAsync<int>(connection, transaction, """
DELETE d
FROM dbo.DMS d
JOIN dbo.VDODVDD vdd ON vdd.IDVDODVDD = d.IDVDODVDD
JOIN dbo.EKZMK m ON m.IDEKZMK = d.IDOD
WHERE m.NNZVPV = @DocumentNumber
  AND vdd.IDSPVDOD = 2;

SELECT @@ROWCOUNT;
""", command =>
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes every EKZMK row carrying the document number and returns how many were removed.
    /// Running it before the two document-level child deletes would leave their joins with nothing
    /// to match.
    /// </summary>
    private static int DeleteDocumentEkzMk(SqlConnection connection, SqlTransaction transaction, string documentNumber)
    {
        using var command = new SqlCommand("""
DELETE FROM dbo.EKZMK
WHERE NNZVPV = @DocumentNumber;

SELECT @@ROWCOUNT;
""", connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static Task<int> DeleteDocumentEkzMkAsync(SqlConnection connection, SqlTransaction? transaction, string documentNumber, CancellationToken cancellationToken = default)
    {
        return SqlAsync.ExecuteScalarAsync<int>(connection, transaction, """
DELETE FROM dbo.EKZMK
WHERE NNZVPV = @DocumentNumber;

SELECT @@ROWCOUNT;
""", command =>
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        }, cancellationToken);
    }

    /// <summary>
    /// Removes the EKZMKFCTVL children of all the document's EKZMK rows in one statement, and
    /// returns the total count across cards.
    /// </summary>
    private static int DeleteDocumentEkzMkFctvl(SqlConnection connection, SqlTransaction transaction, string documentNumber)
    {
        using var command = new SqlCommand("""
DELETE child
FROM dbo.EKZMKFCTVL child
JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
WHERE parent.NNZVPV = @DocumentNumber;

SELECT @@ROWCOUNT;
""", connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        return Convert.ToInt32(command.ExecuteScalar());
    }

    private static Task<int> DeleteDocumentEkzMkFctvlAsync(SqlConnection connection, SqlTransaction? transaction, string documentNumber, CancellationToken cancellationToken = default)
    {
        return SqlAsync.ExecuteScalarAsync<int>(connection, transaction, """
DELETE child
FROM dbo.EKZMKFCTVL child
JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
WHERE parent.NNZVPV = @DocumentNumber;

SELECT @@ROWCOUNT;
""", command =>
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        }, cancellationToken);
    }

    /// <summary>
    /// Reports whether any EKZMK row already uses documentNumber, optionally ignoring one document
    /// number, for example the one being renamed. A null exclusion is sent as an empty string,
    /// which the SQL reads as no exclusion.
    /// </summary>
    private static bool DocumentNumberExists(SqlConnection connection, SqlTransaction? transaction, string documentNumber, string? excludeDocumentNumber)
    {
        using var command = new SqlCommand("""
SELECT COUNT(1)
FROM dbo.EKZMK
WHERE NNZVPV = @DocumentNumber
  AND (@ExcludeDocumentNumber = N'' OR NNZVPV <> @ExcludeDocumentNumber);
""", connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        // Example: documentNumber "D1" with exclude null counts all D1 rows. With exclude "D1",
        // NNZVPV <> "D1" fails for every D1 row, so the result is false. An explicit empty
        // exclusion acts like null.
        command.Parameters.Add("@ExcludeDocumentNumber", SqlDbType.NVarChar, 60).Value = excludeDocumentNumber ?? string.Empty;
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// Async form of DocumentNumberExists, with the same null-to-empty exclusion rule and a true
    /// result for any count above zero.
    /// </summary>
    private static async Task<bool> DocumentNumberExistsAsync(SqlConnection connection, SqlTransaction? transaction, string documentNumber, string? excludeDocumentNumber, CancellationToken cancellationToken = default)
    {
        var matchCount = await SqlAsync.ExecuteScalarAsync<int>(connection, transaction, """
SELECT COUNT(1)
FROM dbo.EKZMK
WHERE NNZVPV = @DocumentNumber
  AND (@ExcludeDocumentNumber = N'' OR NNZVPV <> @ExcludeDocumentNumber);
""", command =>
        {
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
            command.Parameters.Add("@ExcludeDocumentNumber", SqlDbType.NVarChar, 60).Value = excludeDocumentNumber ?? string.Empty;
        }, cancellationToken).ConfigureAwait(false);
        return matchCount > 0;
    }

    /// <summary>
    /// Has no DBNull check, so Convert throws on a NULL column. Use it only for columns that cannot
    /// be NULL; numeric values convert to true when non-zero.
    /// </summary>
    private static bool GetBoolean(IDataRecord record, string columnName)
    {
        return Convert.ToBoolean(record[columnName]);
    }

    /// <summary>
    /// Like GetBoolean, this throws InvalidCastException on DBNull. Use GetNullableInt32 for
    /// columns that allow NULL.
    /// </summary>
    private static int GetInt32(IDataRecord record, string columnName)
    {
        return Convert.ToInt32(record[columnName]);
    }

    /// <summary>
    /// NULL becomes an empty string rather than null, so callers cannot tell a NULL column from a
    /// stored empty value.
    /// </summary>
    private static string GetString(IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value ? string.Empty : Convert.ToString(record[columnName])!;
    }

    /// <summary>
    /// This and the other nullable readers below return null for DBNull and otherwise convert the
    /// stored value. A value that cannot convert still throws.
    /// </summary>
    private static DateTime? GetNullableDateTime(IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value ? null : Convert.ToDateTime(record[columnName]);
    }

    private static decimal? GetNullableDecimal(IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value ? null : Convert.ToDecimal(record[columnName]);
    }

    private static bool? GetNullableBoolean(IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value ? null : Convert.ToBoolean(record[columnName]);
    }

    private static int? GetNullableInt32(IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value ? null : Convert.ToInt32(record[columnName]);
    }
}
