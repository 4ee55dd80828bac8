/*
 * Inserts and inspects rows of the EKZMK table, whose rows are keyed by IDEKZMK and carry an
 * instrument id (IDEKZ) and a document number (NNZVPV). InsertEkzMk adds one row from a template,
 * the document header and an optional pending line, then returns the new identity.
 * LoadDocumentDuplicateKeys collects duplicate keys for instruments already filed under a document
 * number. The LoadDeleteBlockers overloads count rows in five child tables that reference EKZMK
 * rows, by card id or by document number, in sync and async forms. Every method runs on the
 * caller's open connection and inside the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;

namespace ZENTATIX;

internal sealed partial class PsvDataService
{
    private const int EkzMkCompletenessMaxLength = 600;

    /// <summary>
    /// Builds one EKZMK row and returns its generated IDEKZMK. Most columns come from the template;
    /// the instrument id and the verification type come from the arguments. Acceptance and issue
    /// dates come from the document. Verifier, date, outcome, sticker, rejection reason and notes
    /// come from pendingLine; when pendingLine is null, each of these is stored as NULL. Several
    /// columns are written as literal NULL in the SQL and take no parameter at all.
    /// </summary>
    private static int InsertEkzMk(
        SqlConnection connection,
        SqlTransaction transaction,
        int verificationTypeId,
        DocumentEditorResult document,
        string normalizedNumber,
        int instrumentId,
        EkzMkTemplate template,
        PsvDocumentLine? pendingLine)
    {
        // The INSERT and SELECT SCOPE_IDENTITY() run as one batch, so the id comes back in the
        // same round trip. SCOPE_IDENTITY only sees identities made in this scope, so rows
        // inserted by triggers on other tables do not change the returned value.
        using var command = new SqlCommand(@"
INSERT INTO dbo.EKZMK
(
    IDEKZ,
    IDSPMU,
    IDGRSI,
    IDKSPRL,
    IDSPVDMK,
    IDSPVDMC,
    IDFRPD,
    IDSPMPOB,
    IDPRSN,
    IDSPKMMK,
    IDEKZRM,
    IDSPVDKL,
    IDPRSNVD,
    IDEKZTO,
    IDEKZOT,
    NNZVPV,
    SHFKL,
    NNNKL,
    PRMK,
    DTMKFK,
    DTMKPL,
    DTPRM,
    DTVDM,
    GDN,
    PZMC,
    STMK,
    STMKDP,
    NCSRMK,
    idprsnsd,
    idprsnpr,
    idprsnvy,
    idsptsmp,
    idspssmp,
    GUIDEKZMK,
    DSEKZMK,
    DTOTM,
    DTVZM,
    IDPRSNOTM,
    IDPRSNVZM,
    NRVRMNDmp,
    NRVRMmp,
    VRMKFK,
    IDKSP,
    DPZNmp,
    HRTCmp,
    IDSPVDSBMK,
    PRCHNPGDN,
    IDEKZETL
)
VALUES
(
    @IDEKZ,
    @IDSPMU,
    @IDGRSI,
    @IDKSPRL,
    @IDSPVDMK,
    @IDSPVDMC,
    @IDFRPD,
    @IDSPMPOB,
    @IDPRSN,
    @IDSPKMMK,
    NULL,
    @IDSPVDKL,
    @IDPRSNVD,
    NULL,
    NULL,
    @NNZVPV,
    NULL,
    @NNNKL,
    @PRMK,
    @DTMKFK,
    NULL,
    @DTPRM,
    @DTVDM,
    @GDN,
    NULL,
    @STMK,
    @STMKDP,
    @NCSRMK,
    @idprsnsd,
    @idprsnpr,
    @idprsnvy,
    @idsptsmp,
    @idspssmp,
    @GUIDEKZMK,
    @DSEKZMK,
    NULL,
    NULL,
    NULL,
    NULL,
    @NRVRMNDmp,
    @NRVRMmp,
    @VRMKFK,
    @IDKSP,
    @DPZNmp,
    @HRTCmp,
    @IDSPVDSBMK,
    @PRCHNPGDN,
    @IDEKZETL
);

SELECT CAST(SCOPE_IDENTITY() AS int);",
            connection,
            transaction)
        {
            CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds
        };
        // Each nullable value is passed through (object?)x ?? DBNull.Value. SqlClient treats a
        // parameter whose Value is null as not supplied and fails the command, while DBNull writes
        // SQL NULL.
        command.Parameters.Add("@IDEKZ", SqlDbType.Int).Value = instrumentId;
        command.Parameters.Add("@IDSPMU", SqlDbType.Int).Value = (object?)template.IdSpmu ?? DBNull.Value;
        command.Parameters.Add("@IDGRSI", SqlDbType.Int).Value = (object?)template.IdGrsi ?? DBNull.Value;
        command.Parameters.Add("@IDKSPRL", SqlDbType.Int).Value = (object?)template.IdKsprl ?? DBNull.Value;
        command.Parameters.Add("@IDSPVDMK", SqlDbType.Int).Value = verificationTypeId;
        command.Parameters.Add("@IDSPVDMC", SqlDbType.Int).Value = (object?)template.IdSpvdmc ?? DBNull.Value;
        command.Parameters.Add("@IDFRPD", SqlDbType.Int).Value = template.IdFrpd;
        command.Parameters.Add("@IDSPMPOB", SqlDbType.Int).Value = (object?)template.IdSpmpob ?? DBNull.Value;
        // The verifier comes only from the pending line. With no line, or with a line that has no
        // verifier, IDPRSN is NULL.
        command.Parameters.Add("@IDPRSN", SqlDbType.Int).Value = (object?)pendingLine?.VerifierId ?? DBNull.Value;
        command.Parameters.Add("@IDSPKMMK", SqlDbType.Int).Value = (object?)template.IdSpkmmk ?? DBNull.Value;
        command.Parameters.Add("@IDSPVDKL", SqlDbType.Int).Value = (object?)template.IdSpvdkl ?? DBNull.Value;
        command.Parameters.Add("@IDPRSNVD", SqlDbType.Int).Value = (object?)template.IdPrsnvd ?? DBNull.Value;
        command.Parameters.Add("@NNZVPV", SqlDbType.NVarChar, 60).Value = normalizedNumber;
        // The sticker number is kept only for a passed line, and is trimmed first, so "  A12 " is
        // stored as "A12". A blank sticker becomes null and then DBNull. A failed line, a line
        // with unknown outcome, or no line stores DBNull directly.
        command.Parameters.Add("@NNNKL", SqlDbType.NVarChar, 30).Value = (object?)(pendingLine?.IsPassed == true
            ? string.IsNullOrWhiteSpace(pendingLine.StickerNumber) ? null : pendingLine.StickerNumber.Trim()
            : DBNull.Value) ?? DBNull.Value;
        command.Parameters.Add("@PRMK", SqlDbType.Int).Value = template.Prmk;
        // The fact date is the date the verification was performed, falling back to the
        // verification document date. If both are null, or there is no line, the column is NULL.
        command.Parameters.Add("@DTMKFK", SqlDbType.DateTime).Value = (object?)(pendingLine?.VerificationPerformedOn ??
                                                                      pendingLine?.VerificationDocumentDate) ??
                                                                      DBNull.Value;
        // Acceptance date is always taken from the document and is never null here. The issue date
        // on the next line may be null.
        command.Parameters.Add("@DTPRM", SqlDbType.DateTime).Value = document.AcceptedOn;
        command.Parameters.Add("@DTVDM", SqlDbType.DateTime).Value = (object?)document.IssuedOn ?? DBNull.Value;
        // The outcome bit is true or false from IsPassed. An unknown outcome, or no line, leaves
        // it NULL.
        command.Parameters.Add("@GDN", SqlDbType.Bit).Value = (object?)pendingLine?.IsPassed ?? DBNull.Value;
        command.Parameters.Add("@STMK", SqlDbType.Money).Value = (object?)template.Stmk ?? DBNull.Value;
        command.Parameters.Add("@STMKDP", SqlDbType.Money).Value = (object?)template.Stmkdp ?? DBNull.Value;
        command.Parameters.Add("@NCSRMK", SqlDbType.Money).Value = (object?)template.NcSrmk ?? DBNull.Value;
        command.Parameters.Add("@idprsnsd", SqlDbType.Int).Value = (object?)template.IdPrsnsd ?? DBNull.Value;
        command.Parameters.Add("@idprsnpr", SqlDbType.Int).Value = (object?)template.IdPrsnpr ?? DBNull.Value;
        command.Parameters.Add("@idprsnvy", SqlDbType.Int).Value = (object?)template.IdPrsnvy ?? DBNull.Value;
        command.Parameters.Add("@idsptsmp", SqlDbType.Int).Value = (object?)template.IdSptsmp ?? DBNull.Value;
        command.Parameters.Add("@idspssmp", SqlDbType.Int).Value = (object?)template.IdSpssmp ?? DBNull.Value;
        // A new GUID is generated for every inserted row, so two inserts of the same data still
        // get distinct GUIDEKZMK values.
        command.Parameters.Add("@GUIDEKZMK", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
        // Notes are stored only when a pending line exists. If NormalizeOptionalCompleteness
        // returns null, the column gets DBNull.
        command.Parameters.Add("@DSEKZMK", SqlDbType.NVarChar, EkzMkCompletenessMaxLength).Value = pendingLine != null
            ? (object?)NormalizeOptionalCompleteness(pendingLine.Notes) ?? DBNull.Value
            : DBNull.Value;
        // The three decimal parameters are declared as decimal(10,2): up to 10 digits in total, 2
        // of them after the point.
        command.Parameters.Add("@NRVRMNDmp", SqlDbType.Decimal).Value = (object?)template.Nrvrmndmp ?? DBNull.Value;
        command.Parameters["@NRVRMNDmp"].Precision = 10;
        command.Parameters["@NRVRMNDmp"].Scale = 2;
        command.Parameters.Add("@NRVRMmp", SqlDbType.Decimal).Value = (object?)template.Nrvrmmp ?? DBNull.Value;
        command.Parameters["@NRVRMmp"].Precision = 10;
        command.Parameters["@NRVRMmp"].Scale = 2;
        command.Parameters.Add("@VRMKFK", SqlDbType.Decimal).Value = (object?)template.Vrmkfk ?? DBNull.Value;
        command.Parameters["@VRMKFK"].Precision = 10;
        command.Parameters["@VRMKFK"].Scale = 2;
        command.Parameters.Add("@IDKSP", SqlDbType.Int).Value = (object?)template.IdKsp ?? DBNull.Value;
        command.Parameters.Add("@DPZNmp", SqlDbType.NVarChar, 100).Value = (object?)template.Dpznmp ?? DBNull.Value;
        command.Parameters.Add("@HRTCmp", SqlDbType.NVarChar, 80).Value = (object?)template.Hrtcmp ?? DBNull.Value;
        command.Parameters.Add("@IDSPVDSBMK", SqlDbType.Int).Value = (object?)template.IdSpvdsbmk ?? DBNull.Value;
        // The rejection reason is the mirror of the sticker rule: it is kept only when IsPassed is
        // false, trimmed, with blank text stored as NULL. A passed line therefore stores a sticker
        // and no reason, and a line with unknown outcome stores neither.
        command.Parameters.Add("@PRCHNPGDN", SqlDbType.NVarChar, 1024).Value = (object?)(pendingLine?.IsPassed == false
            ? string.IsNullOrWhiteSpace(pendingLine.RejectionReason) ? null : pendingLine.RejectionReason.Trim()
            : DBNull.Value) ?? DBNull.Value;
        command.Parameters.Add("@IDEKZETL", SqlDbType.Int).Value = (object?)template.IdEkzetl ?? DBNull.Value;

        // ExecuteScalar returns the single value from the trailing SELECT, which is the new row's
        // IDEKZMK.
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns one key per distinct combination of instrument type, range text, registry number and
    /// serial number, over the instruments of EKZMK rows filed under documentNumber. The type and
    /// size tables are LEFT JOINed, so an instrument with no size or type row still yields a key,
    /// with those columns read as null. A document with no rows gives an empty set.
    /// </summary>
    private static HashSet<string> LoadDocumentDuplicateKeys(SqlConnection connection, SqlTransaction transaction, string documentNumber)
    {
        const string sql = @"
SELECT DISTINCT
    tips.TP AS InstrumentType,
    sizeInfo.DPZN AS RangeText,
    sizeInfo.NNGSRS AS RegistryNumber,
    z.NNZV AS SerialNumber
FROM dbo.EKZMK m
JOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ
LEFT JOIN dbo.TPRZ sizeInfo ON sizeInfo.IDTPRZ = z.IDTPRZ
LEFT JOIN dbo.TIPS tips ON tips.IDTIPS = sizeInfo.IDTIPS
WHERE m.NNZVPV = @DocumentNumber;";

        // The set ignores case, so keys that differ only in letter case count as one duplicate.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            keys.Add(PsvDocumentLine.BuildDuplicateKey(
                GetString(reader, "InstrumentType"),
                GetString(reader, "RangeText"),
                GetString(reader, "RegistryNumber"),
                GetString(reader, "SerialNumber")));
        }

        return keys;
    }

    /// <summary>
    /// Sums blocker counts over several cards. It calls the per-card overload once for each id,
    /// each call being its own query, and adds counts per table name. Example: card 1 has 2 EKZMKDH
    /// rows; card 2 has 3 EKZMKDH rows and 1 FRPTMK row; the result is EKZMKDH 5 and FRPTMK 1. An
    /// empty sequence gives an empty list, and an id that appears twice is counted twice.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadDeleteBlockers(SqlConnection connection, SqlTransaction transaction, IEnumerable<int> cardIds)
    {
        var aggregated = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var cardId in cardIds)
        {
            foreach (var blocker in LoadDeleteBlockers(connection, transaction, cardId))
            {
                // A missing table name starts from zero before this card's count is added.
                if (!aggregated.TryGetValue(blocker.TableName, out var currentCount))
                {
                    currentCount = 0;
                }

                aggregated[blocker.TableName] = currentCount + blocker.RowCount;
            }
        }

        // The totals are turned back into DeleteBlockerInfo items, sorted by table name so the
        // order does not depend on which card reported first.
        return aggregated
            .OrderBy(blocker => blocker.Key)
            .Select(blocker => new DeleteBlockerInfo
            {
                TableName = blocker.Key,
                RowCount = blocker.Value
            })
            .ToList();
    }

    /// <summary>
    /// Counts child rows linked to one EKZMK row in each of five tables, EKZMKDH, EKZMKEKZK,
    /// EKZMKND, FRPTMK and KSPELEKZMK. The counts are joined into one result with UNION ALL. Tables
    /// with a zero count are filtered out, so an empty list means nothing references the card.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadDeleteBlockers(SqlConnection connection, SqlTransaction transaction, int cardId)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'EKZMKDH' AS TableName, COUNT(*) AS LinkCount
    FROM dbo.EKZMKDH child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId

    UNION ALL

    SELECT N'EKZMKEKZK', COUNT(*)
    FROM dbo.EKZMKEKZK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId

    UNION ALL

    SELECT N'EKZMKND', COUNT(*)
    FROM dbo.EKZMKND child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId

    UNION ALL

    SELECT N'FRPTMK', COUNT(*)
    FROM dbo.FRPTMK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId

    UNION ALL

    SELECT N'KSPELEKZMK', COUNT(*)
    FROM dbo.KSPELEKZMK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        var blockers = new List<DeleteBlockerInfo>();
        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            blockers.Add(new DeleteBlockerInfo
            {
                TableName = GetString(reader, "TableName"),
                RowCount = GetInt32(reader, "LinkCount")
            });
        }

        return blockers;
    }

    /// <summary>
    /// Same five counts as the per-card query, but over every EKZMK row whose NNZVPV equals
    /// documentNumber. All cards of the document are covered in a single query instead of one query
    /// per card.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadDeleteBlockers(SqlConnection connection, SqlTransaction transaction, string documentNumber)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'EKZMKDH' AS TableName, COUNT(*) AS LinkCount
    FROM dbo.EKZMKDH child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber

    UNION ALL

    SELECT N'EKZMKEKZK', COUNT(*)
    FROM dbo.EKZMKEKZK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber

    UNION ALL

    SELECT N'EKZMKND', COUNT(*)
    FROM dbo.EKZMKND child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber

    UNION ALL

    SELECT N'FRPTMK', COUNT(*)
    FROM dbo.FRPTMK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber

    UNION ALL

    SELECT N'KSPELEKZMK', COUNT(*)
    FROM dbo.KSPELEKZMK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        var blockers = new List<DeleteBlockerInfo>();
        using var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            blockers.Add(new DeleteBlockerInfo
            {
                TableName = GetString(reader, "TableName"),
                RowCount = GetInt32(reader, "LinkCount")
            });
        }

        return blockers;
    }

    /// <summary>
    /// Async form of the multi-card sum. Cards are awaited one after another, so only one command
    /// runs on the shared connection and transaction at any time. Totals and ordering follow the
    /// same rules as the sync version.
    /// </summary>
    private static async Task<List<DeleteBlockerInfo>> LoadDeleteBlockersAsync(SqlConnection connection, SqlTransaction transaction, IEnumerable<int> cardIds, CancellationToken cancellationToken = default)
    {
        var aggregated = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (var cardId in cardIds)
        {
            foreach (var blocker in await LoadDeleteBlockersAsync(connection, transaction, cardId, cancellationToken).ConfigureAwait(false))
            {
                if (!aggregated.TryGetValue(blocker.TableName, out var currentCount))
                {
                    currentCount = 0;
                }

                aggregated[blocker.TableName] = currentCount + blocker.RowCount;
            }
        }

        return aggregated
            .OrderBy(blocker => blocker.Key)
            .Select(blocker => new DeleteBlockerInfo
            {
                TableName = blocker.Key,
                RowCount = blocker.Value
            })
            .ToList();
    }

    /// <summary>
    /// Runs the per-card count query through SqlAsync.QueryAsync. The first lambda maps each result
    /// row to a DeleteBlockerInfo. The second sets up the command before it executes.
    /// </summary>
    private static Task<List<DeleteBlockerInfo>> LoadDeleteBlockersAsync(SqlConnection connection, SqlTransaction transaction, int cardId, CancellationToken cancellationToken = default)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'EKZMKDH' AS TableName, COUNT(*) AS LinkCount
    FROM dbo.EKZMKDH child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId

    UNION ALL

    SELECT N'EKZMKEKZK', COUNT(*)
    FROM dbo.EKZMKEKZK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId

    UNION ALL

    SELECT N'EKZMKND', COUNT(*)
    FROM dbo.EKZMKND child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId

    UNION ALL

    SELECT N'FRPTMK', COUNT(*)
    FROM dbo.FRPTMK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId

    UNION ALL

    SELECT N'KSPELEKZMK', COUNT(*)
    FROM dbo.KSPELEKZMK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.IDEKZMK = @CardId
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        return SqlAsync.QueryAsync(
            connection,
            transaction,
            sql,
            reader => new DeleteBlockerInfo
            {
                TableName = GetString(reader, "TableName"),
                RowCount = GetInt32(reader, "LinkCount")
            },
            command =>
            {
                // The command timeout is taken from the current connection factory options. The
                // card id is bound as the only parameter.
                command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
            },
            cancellationToken);
    }

    /// <summary>
    /// Async form of the per-document count, built the same way as the per-card async version but
    /// filtered on NNZVPV.
    /// </summary>
    private static Task<List<DeleteBlockerInfo>> LoadDeleteBlockersAsync(SqlConnection connection, SqlTransaction transaction, string documentNumber, CancellationToken cancellationToken = default)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'EKZMKDH' AS TableName, COUNT(*) AS LinkCount
    FROM dbo.EKZMKDH child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber

    UNION ALL

    SELECT N'EKZMKEKZK', COUNT(*)
    FROM dbo.EKZMKEKZK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber

    UNION ALL

    SELECT N'EKZMKND', COUNT(*)
    FROM dbo.EKZMKND child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber

    UNION ALL

    SELECT N'FRPTMK', COUNT(*)
    FROM dbo.FRPTMK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber

    UNION ALL

    SELECT N'KSPELEKZMK', COUNT(*)
    FROM dbo.KSPELEKZMK child
    JOIN dbo.EKZMK parent ON parent.IDEKZMK = child.IDEKZMK
    WHERE parent.NNZVPV = @DocumentNumber
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        return SqlAsync.QueryAsync(
            connection,
            transaction,
            sql,
            reader => new DeleteBlockerInfo
            {
                TableName = GetString(reader, "TableName"),
                RowCount = GetInt32(reader, "LinkCount")
            },
            command =>
            {
                // The timeout comes from the factory options, and the document number is bound as
                // nvarchar(60), the same size used when inserting NNZVPV.
                command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
            },
            cancellationToken);
    }
}
