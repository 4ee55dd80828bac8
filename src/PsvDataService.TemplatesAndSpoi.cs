/*
 * Supports the data service with instrument lookups, EKZMK template loading and checks for the
 * SPOI and SPNMTP directories. The instrument and template readers run on a connection and
 * transaction the caller supplies, so they also see rows written earlier in that transaction.
 * LoadTemplate first tries the instrument's own EKZMK history, then rows of other instruments of
 * the same type-size, and only then LoadFallbackTemplate, which builds a partial template from
 * period and verification-setup tables. The SPOI helpers trim and length-check input, query for
 * duplicates or referencing rows, and turn SQL Server key and foreign-key errors into user
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;
using ZENTATIX.Models;

namespace ZENTATIX;

internal sealed partial class PsvDataService
{
    /// <summary>
    /// Reads type, range text, registry number and serial number of one instrument and folds them
    /// into a duplicate key with PsvDocumentLine.BuildDuplicateKey. The LEFT JOINs keep the EKZ row
    /// even when its type-size or type row is absent; those columns then come back as database
    /// nulls and are passed through GetString.
    /// </summary>
    private static InstrumentIdentityInfo? LoadInstrumentIdentity(SqlConnection connection, SqlTransaction transaction, int instrumentId)
    {
        using var command = new SqlCommand(
            @"
SELECT
    tips.TP AS InstrumentType,
    sizeInfo.DPZN AS RangeText,
    sizeInfo.NNGSRS AS RegistryNumber,
    z.NNZV AS SerialNumber
FROM dbo.EKZ z
LEFT JOIN dbo.TPRZ sizeInfo ON sizeInfo.IDTPRZ = z.IDTPRZ
LEFT JOIN dbo.TIPS tips ON tips.IDTIPS = sizeInfo.IDTIPS
WHERE z.IDEKZ = @InstrumentId;",
            connection,
            transaction);
        command.Parameters.Add("@InstrumentId", SqlDbType.Int).Value = instrumentId;

        using var reader = command.ExecuteReader();
        // No EKZ row has this id, so there is nothing to key on; callers must handle the null.
        if (!reader.Read())
        {
            return null;
        }

        return new InstrumentIdentityInfo
        {
            DuplicateKey = PsvDocumentLine.BuildDuplicateKey(
                GetString(reader, "InstrumentType"),
                GetString(reader, "RangeText"),
                GetString(reader, "RegistryNumber"),
                GetString(reader, "SerialNumber"))
        };
    }

    /// <summary>
    /// Finds the SPVDMK id used for verification by ranking the matches: code 'П' first (rank 0),
    /// then exact name 'ПОВЕРКА' (1), then a name starting with 'ПОВЕРК' (2), then a name merely
    /// containing it (3). Ties go to the lowest IDSPVDMK. For example, a row with code 'П' and id 7
    /// beats a row named 'ПОВЕРКА' with id 3. ISNULL, trimming and UPPER make null or padded
    /// columns compare as an empty string, so they never match.
    /// </summary>
    private static int LoadVerificationTypeId(SqlConnection connection, SqlTransaction transaction)
    {
        using var command = new SqlCommand(
            @"
SELECT TOP (1) IDSPVDMK
FROM dbo.SPVDMK
WHERE UPPER(LTRIM(RTRIM(ISNULL(OBVDMK, N'')))) = N'П'
   OR UPPER(LTRIM(RTRIM(ISNULL(NMVDMK, N'')))) = N'ПОВЕРКА'
   OR UPPER(LTRIM(RTRIM(ISNULL(NMVDMK, N'')))) LIKE N'ПОВЕРК%'
   OR UPPER(LTRIM(RTRIM(ISNULL(NMVDMK, N'')))) LIKE N'%ПОВЕРК%'
ORDER BY CASE
             WHEN UPPER(LTRIM(RTRIM(ISNULL(OBVDMK, N'')))) = N'П' THEN 0
             WHEN UPPER(LTRIM(RTRIM(ISNULL(NMVDMK, N'')))) = N'ПОВЕРКА' THEN 1
             WHEN UPPER(LTRIM(RTRIM(ISNULL(NMVDMK, N'')))) LIKE N'ПОВЕРК%' THEN 2
             ELSE 3
         END,
         IDSPVDMK;",
            connection,
            transaction);

        // ExecuteScalar returns null when no row matches and DBNull when the selected column is
        // null; both cases stop the operation with a readable error instead of returning a bogus
        // id.
        var value = command.ExecuteScalar();
        if (value is null || value is DBNull)
        {
            throw new InvalidOperationException("В справочнике SPVDMK не найден вид МК 'Поверка'.");
        }

        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Picks one EKZMK row to copy as a template. Candidate 1 is the newest row of this instrument;
    /// candidate 2 is the newest row of any instrument with the same type-size. "Newest" sorts by
    /// DTPRM, with null dates treated as 1900-01-01 so they come last, then by IDEKZMK descending.
    /// Priority keeps candidate 1 whenever it exists. Candidate 2 can only win when the instrument
    /// has no rows of its own, so it never returns one of this instrument's rows.
    /// </summary>
    private static EkzMkTemplate? LoadTemplate(SqlConnection connection, SqlTransaction transaction, int instrumentId)
    {
        // @TypeSizeId stays NULL when the instrument or its type-size is missing; then z.IDTPRZ =
        // NULL matches nothing and only the instrument history can supply a row. Each TOP (1) ...
        // ORDER BY sits in a derived table because SQL Server does not allow ORDER BY directly on
        // a UNION ALL member.
        using (var command = new SqlCommand(
            @"
DECLARE @TypeSizeId int;
SELECT @TypeSizeId = IDTPRZ FROM dbo.EKZ WHERE IDEKZ = @InstrumentId;

WITH TemplateCandidates AS
(
    SELECT *
    FROM
    (
        SELECT TOP (1)
            1 AS Priority,
            m.IDSPMU,
            m.IDGRSI,
            m.IDKSPRL,
            m.IDSPVDMK,
            m.IDSPVDMC,
            m.IDFRPD,
            m.IDSPMPOB,
            m.IDPRSN,
            m.IDSPKMMK,
            m.IDSPVDKL,
            m.IDPRSNVD,
            m.PRMK,
            m.STMK,
            m.STMKDP,
            m.NCSRMK,
            m.idprsnsd,
            m.idprsnpr,
            m.idprsnvy,
            m.idsptsmp,
            m.idspssmp,
            m.NRVRMNDmp,
            m.NRVRMmp,
            m.VRMKFK,
            m.IDKSP,
            m.DPZNmp,
            m.HRTCmp,
            m.IDSPVDSBMK,
            m.IDEKZETL,
            CAST(N'История прибора' AS nvarchar(60)) AS SourceDescription
        FROM dbo.EKZMK m
        WHERE m.IDEKZ = @InstrumentId
        ORDER BY ISNULL(m.DTPRM, CONVERT(datetime, '19000101', 112)) DESC, m.IDEKZMK DESC
    ) instrumentTemplate
    UNION ALL
    SELECT *
    FROM
    (
        SELECT TOP (1)
            2 AS Priority,
            m.IDSPMU,
            m.IDGRSI,
            m.IDKSPRL,
            m.IDSPVDMK,
            m.IDSPVDMC,
            m.IDFRPD,
            m.IDSPMPOB,
            m.IDPRSN,
            m.IDSPKMMK,
            m.IDSPVDKL,
            m.IDPRSNVD,
            m.PRMK,
            m.STMK,
            m.STMKDP,
            m.NCSRMK,
            m.idprsnsd,
            m.idprsnpr,
            m.idprsnvy,
            m.idsptsmp,
            m.idspssmp,
            m.NRVRMNDmp,
            m.NRVRMmp,
            m.VRMKFK,
            m.IDKSP,
            m.DPZNmp,
            m.HRTCmp,
            m.IDSPVDSBMK,
            m.IDEKZETL,
            CAST(N'Шаблон по типоразмеру' AS nvarchar(60)) AS SourceDescription
        FROM dbo.EKZMK m
        JOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ
        WHERE z.IDTPRZ = @TypeSizeId
        ORDER BY ISNULL(m.DTPRM, CONVERT(datetime, '19000101', 112)) DESC, m.IDEKZMK DESC
    ) typeTemplate
)
SELECT TOP (1) *
FROM TemplateCandidates
ORDER BY Priority;",
            connection,
            transaction))
        {
            command.Parameters.Add("@InstrumentId", SqlDbType.Int).Value = instrumentId;

            using var reader = command.ExecuteReader();
            // The explicit using block ends before LoadFallbackTemplate runs, so this reader and
            // command are disposed before the next query opens its own reader on the same
            // connection.
            if (reader.Read())
            {
                // SourceDescription carries the label of the winning candidate, so the caller can
                // show whether the data came from the instrument's history or from its type-size.
                return new EkzMkTemplate
                {
                    IdSpmu = GetNullableInt32(reader, "IDSPMU"),
                    IdGrsi = GetNullableInt32(reader, "IDGRSI"),
                    IdKsprl = GetNullableInt32(reader, "IDKSPRL"),
                    IdSpvdmk = GetNullableInt32(reader, "IDSPVDMK"),
                    IdSpvdmc = GetNullableInt32(reader, "IDSPVDMC"),
                    IdFrpd = GetInt32(reader, "IDFRPD"),
                    IdSpmpob = GetNullableInt32(reader, "IDSPMPOB"),
                    IdPrsn = GetNullableInt32(reader, "IDPRSN"),
                    IdSpkmmk = GetNullableInt32(reader, "IDSPKMMK"),
                    IdSpvdkl = GetNullableInt32(reader, "IDSPVDKL"),
                    IdPrsnvd = GetNullableInt32(reader, "IDPRSNVD"),
                    Prmk = GetInt32(reader, "PRMK"),
                    Stmk = GetNullableDecimal(reader, "STMK"),
                    Stmkdp = GetNullableDecimal(reader, "STMKDP"),
                    NcSrmk = GetNullableDecimal(reader, "NCSRMK"),
                    IdPrsnsd = GetNullableInt32(reader, "idprsnsd"),
                    IdPrsnpr = GetNullableInt32(reader, "idprsnpr"),
                    IdPrsnvy = GetNullableInt32(reader, "idprsnvy"),
                    IdSptsmp = GetNullableInt32(reader, "idsptsmp"),
                    IdSpssmp = GetNullableInt32(reader, "idspssmp"),
                    Nrvrmndmp = GetNullableDecimal(reader, "NRVRMNDmp"),
                    Nrvrmmp = GetNullableDecimal(reader, "NRVRMmp"),
                    Vrmkfk = GetNullableDecimal(reader, "VRMKFK"),
                    IdKsp = GetNullableInt32(reader, "IDKSP"),
                    Dpznmp = GetString(reader, "DPZNmp"),
                    Hrtcmp = GetString(reader, "HRTCmp"),
                    IdSpvdsbmk = GetNullableInt32(reader, "IDSPVDSBMK"),
                    IdEkzetl = GetNullableInt32(reader, "IDEKZETL"),
                    SourceDescription = GetString(reader, "SourceDescription")
                };
            }
        }

        return LoadFallbackTemplate(connection, transaction, instrumentId);
    }

    /// <summary>
    /// Builds a partial template from reference tables when no EKZMK row exists. The period comes
    /// from the instrument's latest EKZMCP→TPRMCP link, else the latest TPRMCP of the type-size,
    /// else the registration period PRMKGR from TIPS. The TPRMK setup row is ranked by verification
    /// kind (the same order as LoadVerificationTypeId, with 4 for anything else). It is then ranked
    /// by IDGRSI: 0 when it equals the period's group, 1 when null, 2 otherwise, with the newest
    /// IDTPRMK last. The stamp kind is the newest TPVDKL row for the type and that verification
    /// kind. No row results when the inner joins fail, when no TPRMK row has an IDFRPD, or when no
    /// period exists anywhere. Example: no EKZMCP link, no TPRMCP row and PRMKGR = 12 give PRMK 12
    /// with the TIPS description.
    /// </summary>
    private static EkzMkTemplate? LoadFallbackTemplate(SqlConnection connection, SqlTransaction transaction, int instrumentId)
    {
        using var command = new SqlCommand(
            @"
SELECT TOP (1)
    COALESCE(periodByInstrument.IDGRSI, periodByType.IDGRSI, verificationSetup.IDGRSI) AS IDGRSI,
    COALESCE(periodByInstrument.IDSPVDMC, periodByType.IDSPVDMC) AS IDSPVDMC,
    verificationSetup.IDFRPD AS IDFRPD,
    tprz.IDSPKMMK,
    verificationSetup.IDSPVDMK AS IDSPVDMK,
    verificationSetup.IDSPMPOB AS IDSPMPOB,
    verificationSetup.IDSPVDKL AS IDSPVDKL,
    COALESCE(periodByInstrument.PRMK, periodByType.PRMK, tips.PRMKGR) AS PRMK,
    tprz.DPZN AS DPZNmp,
    tprz.HRTC AS HRTCmp,
    CAST(
        CASE
            WHEN COALESCE(periodByInstrument.PRMK, periodByType.PRMK) IS NOT NULL THEN N'Данные TPRMK + период из TPRMCP'
            WHEN tips.PRMKGR IS NOT NULL THEN N'Данные TPRMK + регистрационный период из TIPS'
            ELSE N''
        END AS nvarchar(60)) AS SourceDescription
FROM dbo.EKZ z
JOIN dbo.TPRZ tprz ON tprz.IDTPRZ = z.IDTPRZ
JOIN dbo.TIPS tips ON tips.IDTIPS = tprz.IDTIPS
OUTER APPLY
(
    SELECT TOP (1)
        t.IDGRSI,
        t.IDSPVDMC,
        t.PRMK
    FROM dbo.EKZMCP e
    JOIN dbo.TPRMCP t ON t.IDTPRMCP = e.IDTPRMCP
    WHERE e.IDEKZ = z.IDEKZ
    ORDER BY e.IDEKZMCP DESC, t.IDTPRMCP DESC
) periodByInstrument
OUTER APPLY
(
    SELECT TOP (1)
        t.IDGRSI,
        t.IDSPVDMC,
        t.PRMK
    FROM dbo.TPRMCP t
    WHERE t.IDTPRZ = z.IDTPRZ
    ORDER BY t.IDTPRMCP DESC
) periodByType
OUTER APPLY
(
    SELECT TOP (1)
        mk.IDTPRMK,
        mk.IDSPVDMK,
        mk.IDFRPD,
        mk.IDGRSI,
        mk.IDSPMPOB,
        stamp.IDSPVDKL
    FROM dbo.TPRMK mk
    LEFT JOIN dbo.SPVDMK verificationType ON verificationType.IDSPVDMK = mk.IDSPVDMK
    OUTER APPLY
    (
        SELECT TOP (1)
            tp.IDSPVDKL
        FROM dbo.TPVDKL tp
        WHERE tp.IDTIPS = tprz.IDTIPS
          AND tp.IDSPVDMK = mk.IDSPVDMK
        ORDER BY tp.IDTPVDKL DESC
    ) stamp
    WHERE mk.IDTPRZ = z.IDTPRZ
    ORDER BY
        CASE
            WHEN UPPER(LTRIM(RTRIM(ISNULL(verificationType.OBVDMK, N'')))) = N'П' THEN 0
            WHEN UPPER(LTRIM(RTRIM(ISNULL(verificationType.NMVDMK, N'')))) = N'ПОВЕРКА' THEN 1
            WHEN UPPER(LTRIM(RTRIM(ISNULL(verificationType.NMVDMK, N'')))) LIKE N'ПОВЕРК%' THEN 2
            WHEN UPPER(LTRIM(RTRIM(ISNULL(verificationType.NMVDMK, N'')))) LIKE N'%ПОВЕРК%' THEN 3
            ELSE 4
        END,
        CASE
            WHEN COALESCE(periodByInstrument.IDGRSI, periodByType.IDGRSI) IS NOT NULL
                 AND mk.IDGRSI = COALESCE(periodByInstrument.IDGRSI, periodByType.IDGRSI) THEN 0
            WHEN mk.IDGRSI IS NULL THEN 1
            ELSE 2
        END,
        mk.IDTPRMK DESC
) verificationSetup
WHERE z.IDEKZ = @InstrumentId
  AND verificationSetup.IDFRPD IS NOT NULL
  AND COALESCE(periodByInstrument.PRMK, periodByType.PRMK, tips.PRMKGR) IS NOT NULL;",
            connection,
            transaction);
        command.Parameters.Add("@InstrumentId", SqlDbType.Int).Value = instrumentId;

        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }

        // Only group, kinds, form, period, stamp kind, range and characteristics come from
        // reference data; every people, cost, time and other EKZMK-only field is left null for the
        // user to fill in.
        return new EkzMkTemplate
        {
            IdSpmu = null,
            IdGrsi = GetNullableInt32(reader, "IDGRSI"),
            IdKsprl = null,
            IdSpvdmk = GetNullableInt32(reader, "IDSPVDMK"),
            IdSpvdmc = GetNullableInt32(reader, "IDSPVDMC"),
            IdFrpd = GetInt32(reader, "IDFRPD"),
            IdSpmpob = GetNullableInt32(reader, "IDSPMPOB"),
            IdPrsn = null,
            IdSpkmmk = GetNullableInt32(reader, "IDSPKMMK"),
            IdSpvdkl = GetNullableInt32(reader, "IDSPVDKL"),
            IdPrsnvd = null,
            Prmk = GetInt32(reader, "PRMK"),
            Stmk = null,
            Stmkdp = null,
            NcSrmk = null,
            IdPrsnsd = null,
            IdPrsnpr = null,
            IdPrsnvy = null,
            IdSptsmp = null,
            IdSpssmp = null,
            Nrvrmndmp = null,
            Nrvrmmp = null,
            Vrmkfk = null,
            IdKsp = null,
            Dpznmp = GetString(reader, "DPZNmp"),
            Hrtcmp = GetString(reader, "HRTCmp"),
            IdSpvdsbmk = null,
            IdEkzetl = null,
            SourceDescription = GetString(reader, "SourceDescription")
        };
    }

    /// <summary>
    /// Treats null, empty and whitespace-only numbers alike as absent; otherwise it trims, for
    /// example "  12 " → "12".
    /// </summary>
    private static string? NormalizeDocumentNumber(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }

    /// <summary>
    /// Applies the timeout configured on the current connection factory. In this file only the SPOI
    /// queries call it; the transaction-bound readers keep the SqlCommand default.
    /// </summary>
    private static void ConfigureCommandTimeout(SqlCommand command)
    {
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
    }

    /// <summary>
    /// Returns a new item and leaves the input untouched. The code is trimmed and capped at 3
    /// characters and the name at 80, the same sizes used by the uniqueness query parameters. Id is
    /// copied unchanged.
    /// </summary>
    private static SpoiDirectoryItem NormalizeSpoiItem(SpoiDirectoryItem item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        var code = NormalizeRequiredSpoiValue(item.Code, "Код ОИ не заполнен.", 3, "Код ОИ превышает допустимую длину.");
        var name = NormalizeRequiredSpoiValue(item.Name, "Область измерений не заполнена.", 80, "Область измерений превышает допустимую длину.");

        return new SpoiDirectoryItem
        {
            Id = item.Id,
            Code = code,
            Name = name
        };
    }

    /// <summary>
    /// Throws if another SPOI row already has this exact KDOI. Pass null as excludeId for an
    /// insert, and the record's own id for an update so the row does not clash with itself. It runs
    /// without a transaction, so it only reflects the table at the moment of the query.
    /// </summary>
    private static void EnsureSpoiCodeIsUnique(SqlConnection connection, string code, int? excludeId)
    {
        using var command = new SqlCommand(
            @"
SELECT TOP (1) IDSPOI
FROM dbo.SPOI
WHERE KDOI = @Code
  AND (@ExcludeId IS NULL OR IDSPOI <> @ExcludeId);",
            connection);

        ConfigureCommandTimeout(command);
        // The size of 3 matches the cap in NormalizeSpoiItem, so a normalized code is never
        // truncated by the parameter.
        command.Parameters.Add("@Code", SqlDbType.VarChar, 3).Value = code;
        // The object cast is needed because int? and DBNull have no common type; a null id becomes
        // DBNull, making "@ExcludeId IS NULL" true so no row is excluded.
        command.Parameters.Add("@ExcludeId", SqlDbType.Int).Value = (object?)excludeId ?? DBNull.Value;

        var result = command.ExecuteScalar();
        if (result is not null && result is not DBNull)
        {
            throw CreateSpoiDuplicateCodeException(code);
        }
    }

    /// <summary>
    /// Same check as EnsureSpoiCodeIsUnique, applied to NMOI with the 80-character name limit.
    /// </summary>
    private static void EnsureSpoiNameIsUnique(SqlConnection connection, string name, int? excludeId)
    {
        using var command = new SqlCommand(
            @"
SELECT TOP (1) IDSPOI
FROM dbo.SPOI
WHERE NMOI = @Name
  AND (@ExcludeId IS NULL OR IDSPOI <> @ExcludeId);",
            connection);

        ConfigureCommandTimeout(command);
        command.Parameters.Add("@Name", SqlDbType.VarChar, 80).Value = name;
        command.Parameters.Add("@ExcludeId", SqlDbType.Int).Value = (object?)excludeId ?? DBNull.Value;

        var result = command.ExecuteScalar();
        if (result is not null && result is not DBNull)
        {
            throw CreateSpoiDuplicateNameException(name);
        }
    }

    /// <summary>
    /// The optional inner exception lets a caught unique-key SqlException be kept behind the same
    /// message the pre-check produces.
    /// </summary>
    private static InvalidOperationException CreateSpoiDuplicateCodeException(string code, Exception? innerException = null)
    {
        return new InvalidOperationException($"Код ОИ \"{code}\" уже существует в справочнике.", innerException);
    }

    private static InvalidOperationException CreateSpoiDuplicateNameException(string name, Exception? innerException = null)
    {
        return new InvalidOperationException($"Область измерений \"{name}\" уже существует в справочнике.", innerException);
    }

    /// <summary>
    /// Counts the rows in FRATGR, PRATGR, PRSTOI and TIPS that point at this SPOI id. Only tables
    /// with at least one link are kept, sorted by table name, so an empty list means nothing
    /// referenced the row when the query ran.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadSpoiDeleteBlockers(SqlConnection connection, int id)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'FRATGR' AS TableName, COUNT(*) AS LinkCount
    FROM dbo.FRATGR
    WHERE IDSPOI = @Id

    UNION ALL

    SELECT N'PRATGR', COUNT(*)
    FROM dbo.PRATGR
    WHERE IDSPOI = @Id

    UNION ALL

    SELECT N'PRSTOI', COUNT(*)
    FROM dbo.PRSTOI
    WHERE IDSPOI = @Id

    UNION ALL

    SELECT N'TIPS', COUNT(*)
    FROM dbo.TIPS
    WHERE IDSPOI = @Id
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        var blockers = new List<DeleteBlockerInfo>();

        using var command = new SqlCommand(sql, connection);
        ConfigureCommandTimeout(command);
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

        return blockers;
    }

    /// <summary>
    /// Null input, or a list holding only null entries, falls back to naming all four tables.
    /// Otherwise each table is shown with its count; for example [{FRATGR,1},{TIPS,2}] gives
    /// "FRATGR: 1, TIPS: 2".
    /// </summary>
    private static string CreateSpoiDeleteBlockedMessage(IEnumerable<DeleteBlockerInfo>? blockers)
    {
        var blockerList = blockers?.Where(blocker => blocker is not null).ToList() ?? [];
        var tableNames = blockerList.Count == 0
            ? "FRATGR, PRATGR, PRSTOI, TIPS"
            : string.Join(", ", blockerList.Select(blocker => $"{blocker.TableName}: {blocker.RowCount}"));

        return $"Запись SPOI не может быть удалена, потому что на неё есть ссылки в таблицах: {tableNames}. Подтверждённые ограничения БД: FK_FRATGR_SPOI, FK_PRATGR_SPOI, FK_PRSTOI_SPOI, FK_TIPS_SPOI.";
    }

    /// <summary>
    /// Picks a message by finding a foreign-key name in the SqlException text, checked in the order
    /// FRATGR, PRATGR, PRSTOI, TIPS, so the first name present wins. A null exception, or one
    /// naming none of them, gets the generic text.
    /// </summary>
    private static string CreateSpoiDeleteBlockedMessage(SqlException? ex)
    {
        return ex switch
        {
            not null when ex.Message.IndexOf("FK_FRATGR_SPOI", StringComparison.OrdinalIgnoreCase) >= 0 =>
                "Запись SPOI не может быть удалена, потому что на неё есть ссылки в таблице FRATGR. Ограничение БД: FK_FRATGR_SPOI (dbo.FRATGR.IDSPOI -> dbo.SPOI.IDSPOI).",
            not null when ex.Message.IndexOf("FK_PRATGR_SPOI", StringComparison.OrdinalIgnoreCase) >= 0 =>
                "Запись SPOI не может быть удалена, потому что на неё есть ссылки в таблице PRATGR. Ограничение БД: FK_PRATGR_SPOI (dbo.PRATGR.IDSPOI -> dbo.SPOI.IDSPOI).",
            not null when ex.Message.IndexOf("FK_PRSTOI_SPOI", StringComparison.OrdinalIgnoreCase) >= 0 =>
                "Запись SPOI не может быть удалена, потому что на неё есть ссылки в таблице PRSTOI. Ограничение БД: FK_PRSTOI_SPOI (dbo.PRSTOI.IDSPOI -> dbo.SPOI.IDSPOI).",
            not null when ex.Message.IndexOf("FK_TIPS_SPOI", StringComparison.OrdinalIgnoreCase) >= 0 =>
                "Запись SPOI не может быть удалена, потому что на неё есть ссылки в таблице TIPS. Ограничение БД: FK_TIPS_SPOI (dbo.TIPS.IDSPOI -> dbo.SPOI.IDSPOI).",
            _ => "Запись SPOI не может быть удалена из-за ограничения ссылочной целостности в БД."
        };
    }

    /// <summary>
    /// 2601 and 2627 are SQL Server's duplicate-key errors for a unique index and a unique
    /// constraint. The index name in the message separates a code clash (XAK2SPOI) from a name
    /// clash (XAK1SPOI, checked below).
    /// </summary>
    private static bool IsSpoiDuplicateCodeViolation(SqlException? ex)
    {
        return ex is not null
            && (ex.Number == 2601 || ex.Number == 2627)
            && ex.Message.IndexOf("XAK2SPOI", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsSpoiDuplicateNameViolation(SqlException? ex)
    {
        return ex is not null
            && (ex.Number == 2601 || ex.Number == 2627)
            && ex.Message.IndexOf("XAK1SPOI", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only input, then checks the length after trimming, so
    /// padding never counts. For example "  AB  " with a maximum of 3 gives "AB", while "ABCD"
    /// throws the too-long message. Length counts UTF-16 characters.
    /// </summary>
    private static string NormalizeRequiredSpoiValue(string? value, string emptyErrorMessage, int maxLength, string tooLongErrorMessage)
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
    /// Follows the SPOI pattern: a required name of at most 150 characters and an optional special
    /// name with the same limit. It returns a new item and keeps the original Id.
    /// </summary>
    private static SpnmtpDirectoryItem NormalizeSpnmtpItem(SpnmtpDirectoryItem item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        var name = NormalizeRequiredSpnmtpValue(
            item.Name,
            "Наименование типа СИ не заполнено.",
            150,
            "Наименование типа СИ превышает допустимую длину.");
        var specialName = NormalizeOptionalSpnmtpValue(
            item.SpecialName,
            150,
            "Специальное наименование типа превышает допустимую длину.");

        return new SpnmtpDirectoryItem
        {
            Id = item.Id,
            Name = name,
            SpecialName = specialName
        };
    }
}
