/*
 * Reads and edits a family of SQL Server directory tables through Microsoft.Data.SqlClient: name
 * lookups, the TIPS table, its child tables TPRZ and TPVDKL, and the TPRMCP and TPRMK tables keyed
 * by TPRZ. Every public method opens its own connection from SqlServerConnectionFactory.Current,
 * applies the configured command timeout, and disposes everything before returning. Each write
 * first runs the matching Normalize method, which copies, trims and validates the item. It then
 * runs an Ensure…IsUnique query on the same connection and only then executes a parameterized
 * INSERT or UPDATE, turning duplicate-key SqlExceptions into InvalidOperationExceptions with the
 * same wording. Deletes return a DirectoryDeleteResult rather than throwing when references exist.
 * Shared static helpers convert values in both directions: DBNull becomes null or an empty string
 * when read, and null becomes DBNull when bound.
 */
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;

namespace ZENTATIX;

/// <summary>
/// Holds no instance state: every helper is static, and each public call builds its own connection
/// and commands, so results never depend on earlier calls on the same instance.
/// </summary>
internal sealed class TypeSizeDirectoryService
{
    /// <summary>
    /// Returns Id/Name pairs from SPOI through LoadLookupItems. Sorting by name and then by id
    /// keeps rows with equal names in a fixed order between loads. The other Load…References
    /// methods below follow the same pattern, differing only in table, columns and filters.
    /// </summary>
    public IReadOnlyList<DirectoryLookupItem> LoadSpoiReferences()
    {
        const string sql = @"
SELECT IDSPOI AS Id, NMOI AS Name
FROM dbo.SPOI
ORDER BY NMOI, IDSPOI;";

        return LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadSpnmtpReferences()
    {
        const string sql = @"
SELECT IDSPNMTP AS Id, NMTP AS Name
FROM dbo.SPNMTP
ORDER BY NMTP, IDSPNMTP;";

        return LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadSpktReferences()
    {
        const string sql = @"
SELECT IDSPKT AS Id, NMKT AS Name
FROM dbo.SPKT
ORDER BY NMKT, IDSPKT;";

        return LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadSpkiReferences()
    {
        const string sql = @"
SELECT IDSPKI AS Id, NMKI AS Name
FROM dbo.SPKI
ORDER BY NMKI, IDSPKI;";

        return LoadLookupItems(sql);
    }

    /// <summary>
    /// Here the displayed text comes from KMMK rather than an NM-prefixed column. It is still
    /// aliased to Name, because LoadLookupItems reads the Name and Id aliases.
    /// </summary>
    public IReadOnlyList<DirectoryLookupItem> LoadSpkmmkReferences()
    {
        const string sql = @"
SELECT IDSPKMMK AS Id, KMMK AS Name
FROM dbo.SPKMMK
ORDER BY KMMK, IDSPKMMK;";

        return LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadSpvdmcReferences()
    {
        const string sql = @"
SELECT IDSPVDMC AS Id, NMVDMC AS Name
FROM dbo.SPVDMC
ORDER BY NMVDMC, IDSPVDMC;";

        return LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadSpvdmkReferences()
    {
        const string sql = @"
SELECT IDSPVDMK AS Id, NMVDMK AS Name
FROM dbo.SPVDMK
ORDER BY NMVDMK, IDSPVDMK;";

        return LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadSpvdklReferences()
    {
        const string sql = @"
SELECT IDSPVDKL AS Id, NMVDKL AS Name
FROM dbo.SPVDKL
ORDER BY NMVDKL, IDSPVDKL;";

        return LoadLookupItems(sql);
    }

    /// <summary>
    /// ISNULL(IsDeleted, 0) treats a NULL flag as not deleted, so only rows explicitly flagged
    /// non-zero are hidden. Rows with IsDeleted NULL or 0 stay in the list.
    /// </summary>
    public IReadOnlyList<DirectoryLookupItem> LoadGrsiReferences()
    {
        const string sql = @"
SELECT IDGRSI AS Id, NMGRSI AS Name
FROM dbo.GRSI
WHERE ISNULL(IsDeleted, 0) = 0
ORDER BY NMGRSI, IDGRSI;";

        return LoadLookupItems(sql);
    }

    /// <summary>
    /// NMFRPD values that are NULL, empty or only spaces become NULL after trimming, through
    /// NULLIF, and are filtered out. For example, a name of '   ' is dropped, and ' X ' is kept
    /// with its spaces as stored.
    /// </summary>
    public IReadOnlyList<DirectoryLookupItem> LoadFrpdReferences()
    {
        const string sql = @"
SELECT IDFRPD AS Id, NMFRPD AS Name
FROM dbo.FRPD
WHERE NULLIF(LTRIM(RTRIM(NMFRPD)), '') IS NOT NULL
ORDER BY NMFRPD, IDFRPD;";

        return LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadSpkvReferences()
    {
        const string sql = @"
SELECT IDSPKV AS Id, NMKV AS Name
FROM dbo.SPKV
ORDER BY NMKV, IDSPKV;";

        return LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadSpmpobReferences()
    {
        const string sql = @"
SELECT IDSPMPOB AS Id, NMMPOB AS Name
FROM dbo.SPMPOB
ORDER BY NMMPOB, IDSPMPOB;";

        return LoadLookupItems(sql);
    }

    /// <summary>
    /// The inner JOINs on SPOI and SPNMTP drop any TIPS row whose area or name id has no match, so
    /// such rows never reach the list. The LEFT JOINs keep rows without a category or design; their
    /// ids come back null and their names as empty strings through GetString. DSTP is cast to
    /// nvarchar(max) so that the reader yields an ordinary string.
    /// </summary>
    public IReadOnlyList<TipsDirectoryItem> LoadTipsItems()
    {
        const string sql = @"
SELECT
    t.IDTIPS AS Id,
    t.IDSPOI AS MeasurementAreaId,
    areas.NMOI AS MeasurementAreaName,
    t.IDSPNMTP AS InstrumentNameId,
    names.NMTP AS InstrumentName,
    t.IDSPKT AS CategoryId,
    categories.NMKT AS CategoryName,
    t.IDSPKI AS DesignId,
    designs.NMKI AS DesignName,
    t.TP AS TypeName,
    t.SRSL AS ServiceLifeYears,
    t.PRMKGR AS RegistryPeriodMonths,
    t.NNTPGR AS RegistryTypeNumber,
    t.KDTPVNMS AS VniimsTypeCode,
    t.KDKMETR AS MetrControlCode,
    CAST(t.DSTP AS nvarchar(max)) AS Notes,
    t.SPECNZN AS IsSpecialPurpose,
    t.MKPRV AS IsMkPrimaryOnly
FROM dbo.TIPS t
JOIN dbo.SPOI areas ON areas.IDSPOI = t.IDSPOI
JOIN dbo.SPNMTP names ON names.IDSPNMTP = t.IDSPNMTP
LEFT JOIN dbo.SPKT categories ON categories.IDSPKT = t.IDSPKT
LEFT JOIN dbo.SPKI designs ON designs.IDSPKI = t.IDSPKI
ORDER BY areas.NMOI, names.NMTP, t.TP, t.IDTIPS;";

        // Each SELECT alias must match a key passed to the Get… helpers below. A renamed alias
        // fails at read time with an IndexOutOfRangeException, not when the code is compiled.
        var items = new List<TipsDirectoryItem>();

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        // The timeout is read from the shared factory options on every call, so a change to those
        // options affects later commands but not commands already running.
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Required columns go through GetInt32, which throws on DBNull. Optional columns use
            // the nullable readers. Text columns never yield null here, only an empty string.
            items.Add(new TipsDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                MeasurementAreaId = GetInt32(reader, "MeasurementAreaId"),
                MeasurementAreaName = GetString(reader, "MeasurementAreaName"),
                InstrumentNameId = GetInt32(reader, "InstrumentNameId"),
                InstrumentName = GetString(reader, "InstrumentName"),
                CategoryId = GetNullableInt32(reader, "CategoryId"),
                CategoryName = GetString(reader, "CategoryName"),
                DesignId = GetNullableInt32(reader, "DesignId"),
                DesignName = GetString(reader, "DesignName"),
                TypeName = GetString(reader, "TypeName"),
                ServiceLifeYears = GetNullableInt32(reader, "ServiceLifeYears"),
                RegistryPeriodMonths = GetNullableInt32(reader, "RegistryPeriodMonths"),
                RegistryTypeNumber = GetString(reader, "RegistryTypeNumber"),
                VniimsTypeCode = GetNullableInt32(reader, "VniimsTypeCode"),
                MetrControlCode = GetString(reader, "MetrControlCode"),
                Notes = GetString(reader, "Notes"),
                IsSpecialPurpose = GetNullableBoolean(reader, "IsSpecialPurpose"),
                IsMkPrimaryOnly = GetNullableBoolean(reader, "IsMkPrimaryOnly")
            });
        }

        return items;
    }

    /// <summary>
    /// Returns the new IDTIPS. Validation runs before any connection is opened, so bad input costs
    /// no database round trip. The uniqueness pre-check and the insert run on one open connection
    /// but outside any transaction.
    /// </summary>
    public int AddTipsItem(TipsDirectoryItem item)
    {
        var normalizedItem = NormalizeTipsItem(item);
        // The INSERT and the SELECT of SCOPE_IDENTITY() run as one batch in one scope, so the id
        // returned belongs to this insert and not to rows inserted by triggers or by other
        // sessions.
        const string sql = @"
INSERT INTO dbo.TIPS
(
    IDSPOI,
    IDSPNMTP,
    IDSPKT,
    IDSPKI,
    TP,
    SRSL,
    PRMKGR,
    NNTPGR,
    KDTPVNMS,
    KDKMETR,
    DSTP,
    GUIDTIPS,
    SPECNZN,
    MKPRV
)
VALUES
(
    @MeasurementAreaId,
    @InstrumentNameId,
    @CategoryId,
    @DesignId,
    @TypeName,
    @ServiceLifeYears,
    @RegistryPeriodMonths,
    @RegistryTypeNumber,
    @VniimsTypeCode,
    @MetrControlCode,
    @Notes,
    @Guid,
    @IsSpecialPurpose,
    @IsMkPrimaryOnly
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        // Passing null as excludeId compares the new item against every existing TIPS row. It has
        // to run after Open, because the check reuses this connection.
        EnsureTipsIsUnique(connection, normalizedItem, null);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@MeasurementAreaId", System.Data.SqlDbType.Int).Value = normalizedItem.MeasurementAreaId;
        command.Parameters.Add("@InstrumentNameId", System.Data.SqlDbType.Int).Value = normalizedItem.InstrumentNameId;
        AddNullableIntParameter(command, "@CategoryId", normalizedItem.CategoryId);
        AddNullableIntParameter(command, "@DesignId", normalizedItem.DesignId);
        // The size of 160 matches the limit enforced in NormalizeTipsItem and the @TypeName
        // parameter in EnsureTipsIsUnique. Changing one of these without the others makes
        // validation and binding disagree.
        command.Parameters.Add("@TypeName", System.Data.SqlDbType.NVarChar, 160).Value = normalizedItem.TypeName;
        AddNullableIntParameter(command, "@ServiceLifeYears", normalizedItem.ServiceLifeYears);
        AddNullableIntParameter(command, "@RegistryPeriodMonths", normalizedItem.RegistryPeriodMonths);
        // The sizes 8 and 11 here mirror the maxLength values in NormalizeTipsItem, so values that
        // pass validation fit the parameter.
        AddNullableStringParameter(command, "@RegistryTypeNumber", System.Data.SqlDbType.VarChar, 8, normalizedItem.RegistryTypeNumber);
        AddNullableIntParameter(command, "@VniimsTypeCode", normalizedItem.VniimsTypeCode);
        AddNullableStringParameter(command, "@MetrControlCode", System.Data.SqlDbType.VarChar, 11, normalizedItem.MetrControlCode);
        // Notes is bound as SqlDbType.Text, while LoadTipsItems reads DSTP back through a CAST to
        // nvarchar(max).
        AddNullableTextParameter(command, "@Notes", normalizedItem.Notes);
        // Each insert gets a freshly generated GUIDTIPS. UpdateTipsItem never touches this column,
        // so the value stays fixed for the life of the row.
        command.Parameters.Add("@Guid", System.Data.SqlDbType.UniqueIdentifier).Value = System.Guid.NewGuid();
        AddNullableBooleanParameter(command, "@IsSpecialPurpose", normalizedItem.IsSpecialPurpose);
        AddNullableBooleanParameter(command, "@IsMkPrimaryOnly", normalizedItem.IsMkPrimaryOnly);

        try
        {
            // The INSERT produces no result set, so ExecuteScalar returns the first column of the
            // SELECT, the new identity cast to int.
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException ex) when (IsTipsDuplicateViolation(ex))
        {
            throw CreateTipsDuplicateException(normalizedItem.TypeName, ex);
        }
    }

    /// <summary>
    /// Normalizing first means a null item raises ArgumentNullException before the Id check. Every
    /// column except IDTIPS and GUIDTIPS is overwritten from the item, so fields the caller leaves
    /// unset are written as their default or null.
    /// </summary>
    public void UpdateTipsItem(TipsDirectoryItem item)
    {
        var normalizedItem = NormalizeTipsItem(item);
        if (normalizedItem.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TIPS для изменения.");
        }

        const string sql = @"
UPDATE dbo.TIPS
SET IDSPOI = @MeasurementAreaId,
    IDSPNMTP = @InstrumentNameId,
    IDSPKT = @CategoryId,
    IDSPKI = @DesignId,
    TP = @TypeName,
    SRSL = @ServiceLifeYears,
    PRMKGR = @RegistryPeriodMonths,
    NNTPGR = @RegistryTypeNumber,
    KDTPVNMS = @VniimsTypeCode,
    KDKMETR = @MetrControlCode,
    DSTP = @Notes,
    SPECNZN = @IsSpecialPurpose,
    MKPRV = @IsMkPrimaryOnly
WHERE IDTIPS = @Id;

SELECT @@ROWCOUNT;";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        // Passing the item's own Id excludes that row from the check, so saving a record with an
        // unchanged TypeName does not count as a duplicate of itself.
        EnsureTipsIsUnique(connection, normalizedItem, normalizedItem.Id);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = normalizedItem.Id;
        command.Parameters.Add("@MeasurementAreaId", System.Data.SqlDbType.Int).Value = normalizedItem.MeasurementAreaId;
        command.Parameters.Add("@InstrumentNameId", System.Data.SqlDbType.Int).Value = normalizedItem.InstrumentNameId;
        AddNullableIntParameter(command, "@CategoryId", normalizedItem.CategoryId);
        AddNullableIntParameter(command, "@DesignId", normalizedItem.DesignId);
        command.Parameters.Add("@TypeName", System.Data.SqlDbType.NVarChar, 160).Value = normalizedItem.TypeName;
        AddNullableIntParameter(command, "@ServiceLifeYears", normalizedItem.ServiceLifeYears);
        AddNullableIntParameter(command, "@RegistryPeriodMonths", normalizedItem.RegistryPeriodMonths);
        AddNullableStringParameter(command, "@RegistryTypeNumber", System.Data.SqlDbType.VarChar, 8, normalizedItem.RegistryTypeNumber);
        AddNullableIntParameter(command, "@VniimsTypeCode", normalizedItem.VniimsTypeCode);
        AddNullableStringParameter(command, "@MetrControlCode", System.Data.SqlDbType.VarChar, 11, normalizedItem.MetrControlCode);
        AddNullableTextParameter(command, "@Notes", normalizedItem.Notes);
        AddNullableBooleanParameter(command, "@IsSpecialPurpose", normalizedItem.IsSpecialPurpose);
        AddNullableBooleanParameter(command, "@IsMkPrimaryOnly", normalizedItem.IsMkPrimaryOnly);

        try
        {
            // @@ROWCOUNT is captured right after the UPDATE in the same batch. Zero means no row
            // has that IDTIPS, for example one deleted by another session. The resulting
            // InvalidOperationException is not a SqlException, so the catch below does not
            // intercept it.
            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TIPS для изменения не найдена.");
            }
        }
        catch (SqlException ex) when (IsTipsDuplicateViolation(ex))
        {
            throw CreateTipsDuplicateException(normalizedItem.TypeName, ex);
        }
    }

    /// <summary>
    /// The order is: reject ids of zero or below, open, count referencing rows, and delete only
    /// when no references are found. A blocked delete returns IsDeleted false with a message
    /// instead of throwing. A missing row still throws an InvalidOperationException.
    /// </summary>
    public DirectoryDeleteResult DeleteTipsItem(int id)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TIPS для удаления.");
        }

        try
        {
            using var connection = CreateConnection();
            connection.Open();
            // The blocker counts use the same connection as the DELETE, without a transaction. A
            // reference created between the count and the DELETE is caught by the 547 handler
            // instead.
            var blockers = LoadTipsDeleteBlockers(connection, id);
            if (blockers.Count > 0)
            {
                return CreateBlockedDeleteResult(CreateTipsDeleteBlockedMessage(blockers));
            }

            const string sql = @"
DELETE FROM dbo.TIPS
WHERE IDTIPS = @Id;

SELECT @@ROWCOUNT;";

            using var command = new SqlCommand(sql, connection);
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TIPS для удаления не найдена.");
            }
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            return CreateBlockedDeleteResult(CreateTipsDeleteBlockedMessage(ex));
        }

        return CreateSuccessDeleteResult();
    }

    /// <summary>
    /// An id of zero or below returns an empty array without touching the database, so a screen
    /// with no TIPS row selected can call this freely. Rows are sorted by range text, then accuracy
    /// text, then id.
    /// </summary>
    public IReadOnlyList<TprzDirectoryItem> LoadTprzItems(int tipsId)
    {
        if (tipsId <= 0)
        {
            return Array.Empty<TprzDirectoryItem>();
        }

        // The LEFT JOIN keeps TPRZ rows whose IDSPKMMK is null or unmatched; CompletenessName then
        // reads as an empty string.
        const string sql = @"
SELECT
    t.IDTPRZ AS Id,
    t.IDTIPS AS TipsId,
    t.IDSPKMMK AS CompletenessId,
    completeness.KMMK AS CompletenessName,
    t.DPZN AS RangeText,
    t.HRTC AS AccuracyText,
    t.KDTRVNMS AS VniimsTypeSizeCode,
    t.NNGSRS AS RegistryTypeSizeNumber,
    t.KDSL AS ServiceCode
FROM dbo.TPRZ t
LEFT JOIN dbo.SPKMMK completeness ON completeness.IDSPKMMK = t.IDSPKMMK
WHERE t.IDTIPS = @TipsId
ORDER BY t.DPZN, t.HRTC, t.IDTPRZ;";

        var items = new List<TprzDirectoryItem>();

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TipsId", System.Data.SqlDbType.Int).Value = tipsId;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // This mapping is repeated in LoadTprzSearchItems; both must change together when a
            // column is added.
            items.Add(new TprzDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                TipsId = GetInt32(reader, "TipsId"),
                CompletenessId = GetNullableInt32(reader, "CompletenessId"),
                CompletenessName = GetString(reader, "CompletenessName"),
                RangeText = GetString(reader, "RangeText"),
                AccuracyText = GetString(reader, "AccuracyText"),
                VniimsTypeSizeCode = GetNullableInt32(reader, "VniimsTypeSizeCode"),
                RegistryTypeSizeNumber = GetString(reader, "RegistryTypeSizeNumber"),
                ServiceCode = GetString(reader, "ServiceCode")
            });
        }

        return items;
    }

    /// <summary>
    /// Loads every TPRZ row for every TIPS, with no filter and no parameter. Ordering by IDTIPS
    /// first groups the rows by parent, and within a parent they follow the same order as
    /// LoadTprzItems.
    /// </summary>
    public IReadOnlyList<TprzDirectoryItem> LoadTprzSearchItems()
    {
        const string sql = @"
SELECT
    t.IDTPRZ AS Id,
    t.IDTIPS AS TipsId,
    t.IDSPKMMK AS CompletenessId,
    completeness.KMMK AS CompletenessName,
    t.DPZN AS RangeText,
    t.HRTC AS AccuracyText,
    t.KDTRVNMS AS VniimsTypeSizeCode,
    t.NNGSRS AS RegistryTypeSizeNumber,
    t.KDSL AS ServiceCode
FROM dbo.TPRZ t
LEFT JOIN dbo.SPKMMK completeness ON completeness.IDSPKMMK = t.IDSPKMMK
ORDER BY t.IDTIPS, t.DPZN, t.HRTC, t.IDTPRZ;";

        var items = new List<TprzDirectoryItem>();

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new TprzDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                TipsId = GetInt32(reader, "TipsId"),
                CompletenessId = GetNullableInt32(reader, "CompletenessId"),
                CompletenessName = GetString(reader, "CompletenessName"),
                RangeText = GetString(reader, "RangeText"),
                AccuracyText = GetString(reader, "AccuracyText"),
                VniimsTypeSizeCode = GetNullableInt32(reader, "VniimsTypeSizeCode"),
                RegistryTypeSizeNumber = GetString(reader, "RegistryTypeSizeNumber"),
                ServiceCode = GetString(reader, "ServiceCode")
            });
        }

        return items;
    }

    /// <summary>
    /// Returns the new IDTPRZ. The uniqueness key is the parent TipsId plus the trimmed RangeText
    /// and AccuracyText, checked both by EnsureTprzIsUnique and by the catch for XAK1TPRZ.
    /// </summary>
    public int AddTprzItem(TprzDirectoryItem item)
    {
        var normalizedItem = NormalizeTprzItem(item);
        const string sql = @"
INSERT INTO dbo.TPRZ
(
    IDTIPS,
    IDSPKMMK,
    DPZN,
    HRTC,
    KDTRVNMS,
    NNGSRS,
    KDSL,
    GUIDTPRZ
)
VALUES
(
    @TipsId,
    @CompletenessId,
    @RangeText,
    @AccuracyText,
    @VniimsTypeSizeCode,
    @RegistryTypeSizeNumber,
    @ServiceCode,
    @Guid
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        EnsureTprzIsUnique(connection, normalizedItem, null);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TipsId", System.Data.SqlDbType.Int).Value = normalizedItem.TipsId;
        AddNullableIntParameter(command, "@CompletenessId", normalizedItem.CompletenessId);
        // The lengths 160 and 140 match NormalizeTprzItem and EnsureTprzIsUnique; the three must
        // stay in step.
        command.Parameters.Add("@RangeText", System.Data.SqlDbType.NVarChar, 160).Value = normalizedItem.RangeText;
        command.Parameters.Add("@AccuracyText", System.Data.SqlDbType.NVarChar, 140).Value = normalizedItem.AccuracyText;
        AddNullableIntParameter(command, "@VniimsTypeSizeCode", normalizedItem.VniimsTypeSizeCode);
        AddNullableStringParameter(command, "@RegistryTypeSizeNumber", System.Data.SqlDbType.VarChar, 8, normalizedItem.RegistryTypeSizeNumber);
        AddNullableStringParameter(command, "@ServiceCode", System.Data.SqlDbType.VarChar, 10, normalizedItem.ServiceCode);
        // As with TIPS, GUIDTPRZ gets a new Guid only at insert time and is never rewritten by
        // UpdateTprzItem.
        command.Parameters.Add("@Guid", System.Data.SqlDbType.UniqueIdentifier).Value = System.Guid.NewGuid();

        try
        {
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException ex) when (IsTprzDuplicateViolation(ex))
        {
            // The duplicate message quotes both the range and the accuracy text from the
            // normalized item, so the user sees the trimmed values that were compared.
            throw CreateTprzDuplicateException(normalizedItem, ex);
        }
    }

    /// <summary>
    /// IDTIPS is part of the SET list, so an update can move a type-size row under a different
    /// TIPS. The uniqueness check then runs against the new parent's rows.
    /// </summary>
    public void UpdateTprzItem(TprzDirectoryItem item)
    {
        var normalizedItem = NormalizeTprzItem(item);
        if (normalizedItem.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TPRZ для изменения.");
        }

        const string sql = @"
UPDATE dbo.TPRZ
SET IDTIPS = @TipsId,
    IDSPKMMK = @CompletenessId,
    DPZN = @RangeText,
    HRTC = @AccuracyText,
    KDTRVNMS = @VniimsTypeSizeCode,
    NNGSRS = @RegistryTypeSizeNumber,
    KDSL = @ServiceCode
WHERE IDTPRZ = @Id;

SELECT @@ROWCOUNT;";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        EnsureTprzIsUnique(connection, normalizedItem, normalizedItem.Id);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = normalizedItem.Id;
        command.Parameters.Add("@TipsId", System.Data.SqlDbType.Int).Value = normalizedItem.TipsId;
        AddNullableIntParameter(command, "@CompletenessId", normalizedItem.CompletenessId);
        command.Parameters.Add("@RangeText", System.Data.SqlDbType.NVarChar, 160).Value = normalizedItem.RangeText;
        command.Parameters.Add("@AccuracyText", System.Data.SqlDbType.NVarChar, 140).Value = normalizedItem.AccuracyText;
        AddNullableIntParameter(command, "@VniimsTypeSizeCode", normalizedItem.VniimsTypeSizeCode);
        AddNullableStringParameter(command, "@RegistryTypeSizeNumber", System.Data.SqlDbType.VarChar, 8, normalizedItem.RegistryTypeSizeNumber);
        AddNullableStringParameter(command, "@ServiceCode", System.Data.SqlDbType.VarChar, 10, normalizedItem.ServiceCode);

        try
        {
            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TPRZ для изменения не найдена.");
            }
        }
        catch (SqlException ex) when (IsTprzDuplicateViolation(ex))
        {
            throw CreateTprzDuplicateException(normalizedItem, ex);
        }
    }

    /// <summary>
    /// Follows the same flow as DeleteTipsItem. LoadTprzDeleteBlockers counts references in eleven
    /// tables, among them TPRMCP and TPRMK, so a TPRZ row with regulation rows is reported as
    /// blocked rather than deleted.
    /// </summary>
    public DirectoryDeleteResult DeleteTprzItem(int id)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TPRZ для удаления.");
        }

        try
        {
            using var connection = CreateConnection();
            connection.Open();
            var blockers = LoadTprzDeleteBlockers(connection, id);
            if (blockers.Count > 0)
            {
                return CreateBlockedDeleteResult(CreateTprzDeleteBlockedMessage(blockers));
            }

            const string sql = @"
DELETE FROM dbo.TPRZ
WHERE IDTPRZ = @Id;

SELECT @@ROWCOUNT;";

            using var command = new SqlCommand(sql, connection);
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TPRZ для удаления не найдена.");
            }
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            return CreateBlockedDeleteResult(CreateTprzDeleteBlockedMessage(ex));
        }

        return CreateSuccessDeleteResult();
    }

    /// <summary>
    /// Lists TPRMCP rows for one TPRZ id; an id of zero or below returns an empty array without a
    /// query. PRMK is read with GetInt32, so a NULL PRMK in a row would throw while the list is
    /// being built.
    /// </summary>
    public IReadOnlyList<TprmcpDirectoryItem> LoadTprmcpItems(int typeSizeId)
    {
        if (typeSizeId <= 0)
        {
            return Array.Empty<TprmcpDirectoryItem>();
        }

        // Both joins are LEFT joins, so rows with no cycle or group still appear, with empty
        // names. Sorting is by period, then by cycle name, then by group name, and finally by id.
        const string sql = @"
SELECT
    t.IDTPRMCP AS Id,
    t.IDTPRZ AS TypeSizeId,
    t.IDSPVDMC AS CycleId,
    cycle.NMVDMC AS CycleName,
    t.IDGRSI AS GroupId,
    groups.NMGRSI AS GroupName,
    t.PRMK AS PeriodMonths,
    CAST(t.KM AS nvarchar(max)) AS Comment
FROM dbo.TPRMCP t
LEFT JOIN dbo.SPVDMC cycle ON cycle.IDSPVDMC = t.IDSPVDMC
LEFT JOIN dbo.GRSI groups ON groups.IDGRSI = t.IDGRSI
WHERE t.IDTPRZ = @TypeSizeId
ORDER BY t.PRMK, cycle.NMVDMC, groups.NMGRSI, t.IDTPRMCP;";

        var items = new List<TprmcpDirectoryItem>();

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TypeSizeId", System.Data.SqlDbType.Int).Value = typeSizeId;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new TprmcpDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                TypeSizeId = GetInt32(reader, "TypeSizeId"),
                CycleId = GetNullableInt32(reader, "CycleId"),
                CycleName = GetString(reader, "CycleName"),
                GroupId = GetNullableInt32(reader, "GroupId"),
                GroupName = GetString(reader, "GroupName"),
                PeriodMonths = GetInt32(reader, "PeriodMonths"),
                Comment = GetString(reader, "Comment")
            });
        }

        return items;
    }

    /// <summary>
    /// Returns the new IDTPRMCP; this table gets no GUID column value. PeriodMonths is passed
    /// through unchanged by NormalizeTprmcpItem, so any int value, zero included, reaches the
    /// database.
    /// </summary>
    public int AddTprmcpItem(TprmcpDirectoryItem item)
    {
        var normalizedItem = NormalizeTprmcpItem(item);

        const string sql = @"
INSERT INTO dbo.TPRMCP
(
    IDTPRZ,
    IDSPVDMC,
    IDGRSI,
    PRMK,
    KM
)
VALUES
(
    @TypeSizeId,
    @CycleId,
    @GroupId,
    @PeriodMonths,
    @Comment
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        // The check compares the cycle and group null-safely, so a row with no cycle and no group
        // blocks another such row for the same type size and period.
        EnsureTprmcpIsUnique(connection, normalizedItem, null);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TypeSizeId", System.Data.SqlDbType.Int).Value = normalizedItem.TypeSizeId;
        AddNullableIntParameter(command, "@CycleId", normalizedItem.CycleId);
        AddNullableIntParameter(command, "@GroupId", normalizedItem.GroupId);
        command.Parameters.Add("@PeriodMonths", System.Data.SqlDbType.Int).Value = normalizedItem.PeriodMonths;
        AddNullableTextParameter(command, "@Comment", normalizedItem.Comment);

        try
        {
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException ex) when (IsTprmcpDuplicateViolation(ex))
        {
            throw CreateTprmcpDuplicateException(ex);
        }
        catch (SqlException ex) when (IsTprmcpCycleRuleViolation(ex))
        {
            throw CreateTprmcpCycleRuleException(ex);
        }
    }

    /// <summary>
    /// Same flow as AddTprmcpItem, plus the Id guard and the zero-row check. IDTPRZ is updated too,
    /// so a row can be moved to another type size.
    /// </summary>
    public void UpdateTprmcpItem(TprmcpDirectoryItem item)
    {
        var normalizedItem = NormalizeTprmcpItem(item);
        if (normalizedItem.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TPRMCP для изменения.");
        }

        const string sql = @"
UPDATE dbo.TPRMCP
SET IDTPRZ = @TypeSizeId,
    IDSPVDMC = @CycleId,
    IDGRSI = @GroupId,
    PRMK = @PeriodMonths,
    KM = @Comment
WHERE IDTPRMCP = @Id;

SELECT @@ROWCOUNT;";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        EnsureTprmcpIsUnique(connection, normalizedItem, normalizedItem.Id);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = normalizedItem.Id;
        command.Parameters.Add("@TypeSizeId", System.Data.SqlDbType.Int).Value = normalizedItem.TypeSizeId;
        AddNullableIntParameter(command, "@CycleId", normalizedItem.CycleId);
        AddNullableIntParameter(command, "@GroupId", normalizedItem.GroupId);
        command.Parameters.Add("@PeriodMonths", System.Data.SqlDbType.Int).Value = normalizedItem.PeriodMonths;
        AddNullableTextParameter(command, "@Comment", normalizedItem.Comment);

        try
        {
            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TPRMCP для изменения не найдена.");
            }
        }
        catch (SqlException ex) when (IsTprmcpDuplicateViolation(ex))
        {
            throw CreateTprmcpDuplicateException(ex);
        }
        catch (SqlException ex) when (IsTprmcpCycleRuleViolation(ex))
        {
            throw CreateTprmcpCycleRuleException(ex);
        }
    }

    /// <summary>
    /// Only EKZMCP is counted as a blocker for TPRMCP. Any other reference surfaces through the 547
    /// handler with the server's message.
    /// </summary>
    public DirectoryDeleteResult DeleteTprmcpItem(int id)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TPRMCP для удаления.");
        }

        try
        {
            using var connection = CreateConnection();
            connection.Open();
            var blockers = LoadTprmcpDeleteBlockers(connection, id);
            if (blockers.Count > 0)
            {
                return CreateBlockedDeleteResult(CreateTprmcpDeleteBlockedMessage(blockers));
            }

            const string sql = @"
DELETE FROM dbo.TPRMCP
WHERE IDTPRMCP = @Id;

SELECT @@ROWCOUNT;";

            using var command = new SqlCommand(sql, connection);
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TPRMCP для удаления не найдена.");
            }
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            return CreateBlockedDeleteResult(CreateTprmcpDeleteBlockedMessage(ex));
        }

        return CreateSuccessDeleteResult();
    }

    /// <summary>
    /// The inner JOINs on SPVDMK and FRPD drop rows whose verification type or organization has no
    /// match. Qualification, group and place are LEFT joins and may be empty. KLPV is read with
    /// GetInt32 and so must never be NULL.
    /// </summary>
    public IReadOnlyList<TprmkDirectoryItem> LoadTprmkItems(int typeSizeId)
    {
        if (typeSizeId <= 0)
        {
            return Array.Empty<TprmkDirectoryItem>();
        }

        const string sql = @"
SELECT
    t.IDTPRMK AS Id,
    t.IDTPRZ AS TypeSizeId,
    t.IDSPVDMK AS VerificationTypeId,
    verificationType.NMVDMK AS VerificationTypeName,
    t.IDFRPD AS OrganizationId,
    organization.NMFRPD AS OrganizationName,
    t.IDSPKV AS QualificationId,
    qualification.NMKV AS QualificationName,
    t.IDGRSI AS GroupId,
    groups.NMGRSI AS GroupName,
    t.IDSPMPOB AS PlaceId,
    places.NMMPOB AS PlaceName,
    t.CNM AS Cost,
    t.CNMD AS ExtraCost,
    t.NCSRM AS RushMarkup,
    t.NRVRM AS TimeNormHours,
    t.KDNRVRM AS TimeNormCode,
    t.KLPV AS VerifierCount,
    t.KDPV AS VerificationCode,
    t.NRVRMND AS NormDocHours
FROM dbo.TPRMK t
JOIN dbo.SPVDMK verificationType ON verificationType.IDSPVDMK = t.IDSPVDMK
JOIN dbo.FRPD organization ON organization.IDFRPD = t.IDFRPD
LEFT JOIN dbo.SPKV qualification ON qualification.IDSPKV = t.IDSPKV
LEFT JOIN dbo.GRSI groups ON groups.IDGRSI = t.IDGRSI
LEFT JOIN dbo.SPMPOB places ON places.IDSPMPOB = t.IDSPMPOB
WHERE t.IDTPRZ = @TypeSizeId
ORDER BY verificationType.NMVDMK, organization.NMFRPD, t.IDTPRMK;";

        var items = new List<TprmkDirectoryItem>();

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TypeSizeId", System.Data.SqlDbType.Int).Value = typeSizeId;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new TprmkDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                TypeSizeId = GetInt32(reader, "TypeSizeId"),
                VerificationTypeId = GetInt32(reader, "VerificationTypeId"),
                VerificationTypeName = GetString(reader, "VerificationTypeName"),
                OrganizationId = GetInt32(reader, "OrganizationId"),
                OrganizationName = GetString(reader, "OrganizationName"),
                QualificationId = GetNullableInt32(reader, "QualificationId"),
                QualificationName = GetString(reader, "QualificationName"),
                GroupId = GetNullableInt32(reader, "GroupId"),
                GroupName = GetString(reader, "GroupName"),
                PlaceId = GetNullableInt32(reader, "PlaceId"),
                PlaceName = GetString(reader, "PlaceName"),
                Cost = GetNullableDecimal(reader, "Cost"),
                ExtraCost = GetNullableDecimal(reader, "ExtraCost"),
                RushMarkup = GetNullableDecimal(reader, "RushMarkup"),
                TimeNormHours = GetNullableDecimal(reader, "TimeNormHours"),
                TimeNormCode = GetString(reader, "TimeNormCode"),
                VerifierCount = GetInt32(reader, "VerifierCount"),
                VerificationCode = GetString(reader, "VerificationCode"),
                NormDocHours = GetNullableDecimal(reader, "NormDocHours")
            });
        }

        return items;
    }

    /// <summary>
    /// Returns the new IDTPRMK. The uniqueness key is type size, verification type, organization,
    /// place and group, with null place or group matching null. QualificationId and the cost and
    /// time fields are not part of the key.
    /// </summary>
    public int AddTprmkItem(TprmkDirectoryItem item)
    {
        var normalizedItem = NormalizeTprmkItem(item);

        const string sql = @"
INSERT INTO dbo.TPRMK
(
    IDTPRZ,
    IDSPVDMK,
    IDFRPD,
    IDSPKV,
    IDGRSI,
    IDSPMPOB,
    CNM,
    CNMD,
    NCSRM,
    NRVRM,
    KDNRVRM,
    KLPV,
    KDPV,
    NRVRMND
)
VALUES
(
    @TypeSizeId,
    @VerificationTypeId,
    @OrganizationId,
    @QualificationId,
    @GroupId,
    @PlaceId,
    @Cost,
    @ExtraCost,
    @RushMarkup,
    @TimeNormHours,
    @TimeNormCode,
    @VerifierCount,
    @VerificationCode,
    @NormDocHours
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        EnsureTprmkIsUnique(connection, normalizedItem, null);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TypeSizeId", System.Data.SqlDbType.Int).Value = normalizedItem.TypeSizeId;
        command.Parameters.Add("@VerificationTypeId", System.Data.SqlDbType.Int).Value = normalizedItem.VerificationTypeId;
        command.Parameters.Add("@OrganizationId", System.Data.SqlDbType.Int).Value = normalizedItem.OrganizationId;
        AddNullableIntParameter(command, "@QualificationId", normalizedItem.QualificationId);
        AddNullableIntParameter(command, "@GroupId", normalizedItem.GroupId);
        AddNullableIntParameter(command, "@PlaceId", normalizedItem.PlaceId);
        // Money parameters carry Cost, ExtraCost and RushMarkup. The two hour fields use a decimal
        // parameter with 6 digits in total and 2 after the point, so 1234.56 has the shape it
        // describes, while 12345.6 needs 7 digits.
        AddNullableMoneyParameter(command, "@Cost", normalizedItem.Cost);
        AddNullableMoneyParameter(command, "@ExtraCost", normalizedItem.ExtraCost);
        AddNullableMoneyParameter(command, "@RushMarkup", normalizedItem.RushMarkup);
        AddNullableDecimal62Parameter(command, "@TimeNormHours", normalizedItem.TimeNormHours);
        // The maximum lengths of 7 and 15 match NormalizeTprmkItem, which trims first and rejects
        // longer values before anything is bound.
        AddNullableStringParameter(command, "@TimeNormCode", System.Data.SqlDbType.VarChar, 7, normalizedItem.TimeNormCode);
        command.Parameters.Add("@VerifierCount", System.Data.SqlDbType.Int).Value = normalizedItem.VerifierCount;
        AddNullableStringParameter(command, "@VerificationCode", System.Data.SqlDbType.VarChar, 15, normalizedItem.VerificationCode);
        AddNullableDecimal62Parameter(command, "@NormDocHours", normalizedItem.NormDocHours);

        try
        {
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException ex) when (IsTprmkDuplicateViolation(ex))
        {
            // Only XAK1TPRMK violations are rewrapped, and the message names no field values,
            // unlike the TIPS and TPRZ duplicates.
            throw CreateTprmkDuplicateException(ex);
        }
    }

    /// <summary>
    /// Same binding as AddTprmkItem, plus the Id, guard and zero-row check. Every column is
    /// overwritten from the normalized item.
    /// </summary>
    public void UpdateTprmkItem(TprmkDirectoryItem item)
    {
        var normalizedItem = NormalizeTprmkItem(item);
        if (normalizedItem.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TPRMK для изменения.");
        }

        const string sql = @"
UPDATE dbo.TPRMK
SET IDTPRZ = @TypeSizeId,
    IDSPVDMK = @VerificationTypeId,
    IDFRPD = @OrganizationId,
    IDSPKV = @QualificationId,
    IDGRSI = @GroupId,
    IDSPMPOB = @PlaceId,
    CNM = @Cost,
    CNMD = @ExtraCost,
    NCSRM = @RushMarkup,
    NRVRM = @TimeNormHours,
    KDNRVRM = @TimeNormCode,
    KLPV = @VerifierCount,
    KDPV = @VerificationCode,
    NRVRMND = @NormDocHours
WHERE IDTPRMK = @Id;

SELECT @@ROWCOUNT;";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        EnsureTprmkIsUnique(connection, normalizedItem, normalizedItem.Id);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = normalizedItem.Id;
        command.Parameters.Add("@TypeSizeId", System.Data.SqlDbType.Int).Value = normalizedItem.TypeSizeId;
        command.Parameters.Add("@VerificationTypeId", System.Data.SqlDbType.Int).Value = normalizedItem.VerificationTypeId;
        command.Parameters.Add("@OrganizationId", System.Data.SqlDbType.Int).Value = normalizedItem.OrganizationId;
        AddNullableIntParameter(command, "@QualificationId", normalizedItem.QualificationId);
        AddNullableIntParameter(command, "@GroupId", normalizedItem.GroupId);
        AddNullableIntParameter(command, "@PlaceId", normalizedItem.PlaceId);
        AddNullableMoneyParameter(command, "@Cost", normalizedItem.Cost);
        AddNullableMoneyParameter(command, "@ExtraCost", normalizedItem.ExtraCost);
        AddNullableMoneyParameter(command, "@RushMarkup", normalizedItem.RushMarkup);
        AddNullableDecimal62Parameter(command, "@TimeNormHours", normalizedItem.TimeNormHours);
        AddNullableStringParameter(command, "@TimeNormCode", System.Data.SqlDbType.VarChar, 7, normalizedItem.TimeNormCode);
        command.Parameters.Add("@VerifierCount", System.Data.SqlDbType.Int).Value = normalizedItem.VerifierCount;
        AddNullableStringParameter(command, "@VerificationCode", System.Data.SqlDbType.VarChar, 15, normalizedItem.VerificationCode);
        AddNullableDecimal62Parameter(command, "@NormDocHours", normalizedItem.NormDocHours);

        try
        {
            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TPRMK для изменения не найдена.");
            }
        }
        catch (SqlException ex) when (IsTprmkDuplicateViolation(ex))
        {
            throw CreateTprmkDuplicateException(ex);
        }
    }

    /// <summary>
    /// Blocked when EKZMKF or TPRMKM rows reference the id. Otherwise the flow is the same as the
    /// other guarded deletes, with the 547 fallback.
    /// </summary>
    public DirectoryDeleteResult DeleteTprmkItem(int id)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TPRMK для удаления.");
        }

        try
        {
            using var connection = CreateConnection();
            connection.Open();
            var blockers = LoadTprmkDeleteBlockers(connection, id);
            if (blockers.Count > 0)
            {
                return CreateBlockedDeleteResult(CreateTprmkDeleteBlockedMessage(blockers));
            }

            const string sql = @"
DELETE FROM dbo.TPRMK
WHERE IDTPRMK = @Id;

SELECT @@ROWCOUNT;";

            using var command = new SqlCommand(sql, connection);
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TPRMK для удаления не найдена.");
            }
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            return CreateBlockedDeleteResult(CreateTprmkDeleteBlockedMessage(ex));
        }

        return CreateSuccessDeleteResult();
    }

    /// <summary>
    /// Both joins are inner joins, so a TPVDKL row appears only if its verification type and stamp
    /// kind both exist. Sorting is by those two names and then by id.
    /// </summary>
    public IReadOnlyList<TpvdklDirectoryItem> LoadTpvdklItems(int tipsId)
    {
        if (tipsId <= 0)
        {
            return Array.Empty<TpvdklDirectoryItem>();
        }

        const string sql = @"
SELECT
    t.IDTPVDKL AS Id,
    t.IDTIPS AS TipsId,
    t.IDSPVDMK AS VerificationTypeId,
    verificationType.NMVDMK AS VerificationTypeName,
    t.IDSPVDKL AS StampKindId,
    stampKind.NMVDKL AS StampKindName
FROM dbo.TPVDKL t
JOIN dbo.SPVDMK verificationType ON verificationType.IDSPVDMK = t.IDSPVDMK
JOIN dbo.SPVDKL stampKind ON stampKind.IDSPVDKL = t.IDSPVDKL
WHERE t.IDTIPS = @TipsId
ORDER BY verificationType.NMVDMK, stampKind.NMVDKL, t.IDTPVDKL;";

        var items = new List<TpvdklDirectoryItem>();

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TipsId", System.Data.SqlDbType.Int).Value = tipsId;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new TpvdklDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                TipsId = GetInt32(reader, "TipsId"),
                VerificationTypeId = GetInt32(reader, "VerificationTypeId"),
                VerificationTypeName = GetString(reader, "VerificationTypeName"),
                StampKindId = GetInt32(reader, "StampKindId"),
                StampKindName = GetString(reader, "StampKindName")
            });
        }

        return items;
    }

    /// <summary>
    /// Returns the new IDTPVDKL. The column list puts IDSPVDKL before IDSPVDMK, but parameters bind
    /// by name, so their order in the VALUES list and below does not matter.
    /// </summary>
    public int AddTpvdklItem(TpvdklDirectoryItem item)
    {
        var normalizedItem = NormalizeTpvdklItem(item);
        const string sql = @"
INSERT INTO dbo.TPVDKL
(
    IDTIPS,
    IDSPVDKL,
    IDSPVDMK
)
VALUES
(
    @TipsId,
    @StampKindId,
    @VerificationTypeId
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        EnsureTpvdklIsUnique(connection, normalizedItem, null);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TipsId", System.Data.SqlDbType.Int).Value = normalizedItem.TipsId;
        command.Parameters.Add("@StampKindId", System.Data.SqlDbType.Int).Value = normalizedItem.StampKindId;
        command.Parameters.Add("@VerificationTypeId", System.Data.SqlDbType.Int).Value = normalizedItem.VerificationTypeId;

        try
        {
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException ex) when (IsTpvdklDuplicateViolation(ex))
        {
            throw CreateTpvdklDuplicateException(ex);
        }
    }

    /// <summary>
    /// All three ids are required and validated. The uniqueness key is all three columns together,
    /// excluding the row's own Id.
    /// </summary>
    public void UpdateTpvdklItem(TpvdklDirectoryItem item)
    {
        var normalizedItem = NormalizeTpvdklItem(item);
        if (normalizedItem.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TPVDKL для изменения.");
        }

        const string sql = @"
UPDATE dbo.TPVDKL
SET IDTIPS = @TipsId,
    IDSPVDKL = @StampKindId,
    IDSPVDMK = @VerificationTypeId
WHERE IDTPVDKL = @Id;

SELECT @@ROWCOUNT;";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        EnsureTpvdklIsUnique(connection, normalizedItem, normalizedItem.Id);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = normalizedItem.Id;
        command.Parameters.Add("@TipsId", System.Data.SqlDbType.Int).Value = normalizedItem.TipsId;
        command.Parameters.Add("@StampKindId", System.Data.SqlDbType.Int).Value = normalizedItem.StampKindId;
        command.Parameters.Add("@VerificationTypeId", System.Data.SqlDbType.Int).Value = normalizedItem.VerificationTypeId;

        try
        {
            var affectedRows = Convert.ToInt32(command.ExecuteScalar());
            if (affectedRows == 0)
            {
                throw new InvalidOperationException("Запись TPVDKL для изменения не найдена.");
            }
        }
        catch (SqlException ex) when (IsTpvdklDuplicateViolation(ex))
        {
            throw CreateTpvdklDuplicateException(ex);
        }
    }

    /// <summary>
    /// Unlike the other deletes, this one counts no referencing rows and has no handler for error
    /// 547, so any SqlException reaches the caller directly. A successful run returns the same
    /// success result as the other deletes.
    /// </summary>
    public DirectoryDeleteResult DeleteTpvdklItem(int id)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись TPVDKL для удаления.");
        }

        const string sql = @"
DELETE FROM dbo.TPVDKL
WHERE IDTPVDKL = @Id;

SELECT @@ROWCOUNT;";

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

        var affectedRows = Convert.ToInt32(command.ExecuteScalar());
        if (affectedRows == 0)
        {
            throw new InvalidOperationException("Запись TPVDKL для удаления не найдена.");
        }

        return CreateSuccessDeleteResult();
    }

    /// <summary>
    /// Builds a new item, so the caller's instance is never modified. Required ids of zero or below
    /// throw, optional ids of zero or below become null, and strings are trimmed before their
    /// length is checked. For example, TypeName "  T-1  " becomes "T-1" and CategoryId 0 becomes
    /// null. Numbers and flags are copied as they are.
    /// </summary>
    private static TipsDirectoryItem NormalizeTipsItem(TipsDirectoryItem item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        return new TipsDirectoryItem
        {
            Id = item.Id,
            MeasurementAreaId = NormalizeRequiredId(item.MeasurementAreaId, "Не указана область измерений."),
            InstrumentNameId = NormalizeRequiredId(item.InstrumentNameId, "Не указано наименование типа СИ."),
            CategoryId = NormalizeOptionalId(item.CategoryId),
            DesignId = NormalizeOptionalId(item.DesignId),
            TypeName = NormalizeRequiredString(item.TypeName, "Не указан тип СИ.", 160, "Тип СИ превышает допустимую длину."),
            ServiceLifeYears = item.ServiceLifeYears,
            RegistryPeriodMonths = item.RegistryPeriodMonths,
            RegistryTypeNumber = NormalizeOptionalString(item.RegistryTypeNumber, 8, "Номер по Госреестру превышает допустимую длину."),
            VniimsTypeCode = item.VniimsTypeCode,
            MetrControlCode = NormalizeOptionalString(item.MetrControlCode, 11, "Код АИС \"Метрконтроль\" превышает допустимую длину."),
            Notes = NormalizeOptionalText(item.Notes),
            IsSpecialPurpose = item.IsSpecialPurpose,
            IsMkPrimaryOnly = item.IsMkPrimaryOnly
        };
    }

    /// <summary>
    /// Applies the same rules to TPRZ items: the parent TipsId must be positive, both texts are
    /// required with limits of 160 and 140, and the two codes are optional with limits of 8 and 10.
    /// </summary>
    private static TprzDirectoryItem NormalizeTprzItem(TprzDirectoryItem item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        return new TprzDirectoryItem
        {
            Id = item.Id,
            TipsId = NormalizeRequiredId(item.TipsId, "Не выбран родительский тип СИ."),
            CompletenessId = NormalizeOptionalId(item.CompletenessId),
            RangeText = NormalizeRequiredString(item.RangeText, "Не указан диапазон.", 160, "Диапазон превышает допустимую длину."),
            AccuracyText = NormalizeRequiredString(item.AccuracyText, "Не указана характеристика точности.", 140, "Характеристика точности превышает допустимую длину."),
            VniimsTypeSizeCode = item.VniimsTypeSizeCode,
            RegistryTypeSizeNumber = NormalizeOptionalString(item.RegistryTypeSizeNumber, 8, "Номер типоразмера по Госреестру превышает допустимую длину."),
            ServiceCode = NormalizeOptionalString(item.ServiceCode, 10, "Служебный код превышает допустимую длину.")
        };
    }

    /// <summary>
    /// Only the parent type-size id is required. Cycle and group become null when they are zero or
    /// below, and the comment is trimmed without a length limit.
    /// </summary>
    private static TprmcpDirectoryItem NormalizeTprmcpItem(TprmcpDirectoryItem item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        return new TprmcpDirectoryItem
        {
            Id = item.Id,
            TypeSizeId = NormalizeRequiredId(item.TypeSizeId, "Не выбран родительский типоразмер."),
            CycleId = NormalizeOptionalId(item.CycleId),
            GroupId = NormalizeOptionalId(item.GroupId),
            PeriodMonths = item.PeriodMonths,
            Comment = NormalizeOptionalText(item.Comment)
        };
    }

    /// <summary>
    /// Type size, verification type and organization must be positive. Decimal fields and
    /// VerifierCount are copied without any range check.
    /// </summary>
    private static TprmkDirectoryItem NormalizeTprmkItem(TprmkDirectoryItem item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        return new TprmkDirectoryItem
        {
            Id = item.Id,
            TypeSizeId = NormalizeRequiredId(item.TypeSizeId, "Не выбран родительский типоразмер."),
            VerificationTypeId = NormalizeRequiredId(item.VerificationTypeId, "Не указан вид МК."),
            OrganizationId = NormalizeRequiredId(item.OrganizationId, "Не указана организация/подразделение."),
            QualificationId = NormalizeOptionalId(item.QualificationId),
            GroupId = NormalizeOptionalId(item.GroupId),
            PlaceId = NormalizeOptionalId(item.PlaceId),
            Cost = item.Cost,
            ExtraCost = item.ExtraCost,
            RushMarkup = item.RushMarkup,
            TimeNormHours = item.TimeNormHours,
            TimeNormCode = NormalizeOptionalString(item.TimeNormCode, 7, "Код нормы превышает допустимую длину."),
            VerifierCount = item.VerifierCount,
            VerificationCode = NormalizeOptionalString(item.VerificationCode, 15, "Код поверки превышает допустимую длину."),
            NormDocHours = item.NormDocHours
        };
    }

    /// <summary>
    /// All three ids are required. There are no strings or optional fields to normalize.
    /// </summary>
    private static TpvdklDirectoryItem NormalizeTpvdklItem(TpvdklDirectoryItem item)
    {
        if (item is null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        return new TpvdklDirectoryItem
        {
            Id = item.Id,
            TipsId = NormalizeRequiredId(item.TipsId, "Не выбран родительский тип СИ."),
            VerificationTypeId = NormalizeRequiredId(item.VerificationTypeId, "Не выбран вид МК."),
            StampKindId = NormalizeRequiredId(item.StampKindId, "Не выбран вид клейма.")
        };
    }

    /// <summary>
    /// Runs on the caller's open connection, and the caller must open it first. Equality on TP is
    /// decided by SQL Server under the column's collation. A row found here raises the same
    /// exception as a caught XAK2TIPS violation, without an inner exception.
    /// </summary>
    private static void EnsureTipsIsUnique(SqlConnection connection, TipsDirectoryItem item, int? excludeId)
    {
        const string sql = @"
SELECT TOP (1) IDTIPS
FROM dbo.TIPS
WHERE IDSPNMTP = @InstrumentNameId
  AND TP = @TypeName
  AND (@ExcludeId IS NULL OR IDTIPS <> @ExcludeId);";

        using var command = new SqlCommand(sql, connection);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@InstrumentNameId", System.Data.SqlDbType.Int).Value = item.InstrumentNameId;
        command.Parameters.Add("@TypeName", System.Data.SqlDbType.NVarChar, 160).Value = item.TypeName;
        // The cast to object lets ?? combine an int? with DBNull.Value. A null excludeId makes the
        // SQL clause true for every row.
        command.Parameters.Add("@ExcludeId", System.Data.SqlDbType.Int).Value = (object?)excludeId ?? DBNull.Value;

        // ExecuteScalar returns null when the query yields no row, so any non-null value means
        // that another row has the same key.
        var duplicateId = command.ExecuteScalar();
        if (duplicateId is not null)
        {
            throw CreateTipsDuplicateException(item.TypeName);
        }
    }

    /// <summary>
    /// The key is TipsId plus both texts. The texts are passed already trimmed, so they are
    /// compared exactly as they will be stored.
    /// </summary>
    private static void EnsureTprzIsUnique(SqlConnection connection, TprzDirectoryItem item, int? excludeId)
    {
        const string sql = @"
SELECT TOP (1) IDTPRZ
FROM dbo.TPRZ
WHERE IDTIPS = @TipsId
  AND DPZN = @RangeText
  AND HRTC = @AccuracyText
  AND (@ExcludeId IS NULL OR IDTPRZ <> @ExcludeId);";

        using var command = new SqlCommand(sql, connection);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TipsId", System.Data.SqlDbType.Int).Value = item.TipsId;
        command.Parameters.Add("@RangeText", System.Data.SqlDbType.NVarChar, 160).Value = item.RangeText;
        command.Parameters.Add("@AccuracyText", System.Data.SqlDbType.NVarChar, 140).Value = item.AccuracyText;
        command.Parameters.Add("@ExcludeId", System.Data.SqlDbType.Int).Value = (object?)excludeId ?? DBNull.Value;

        var duplicateId = command.ExecuteScalar();
        if (duplicateId is not null)
        {
            throw CreateTprzDuplicateException(item);
        }
    }

    private static void EnsureTprmcpIsUnique(SqlConnection connection, TprmcpDirectoryItem item, int? excludeId)
    {
        // Plain = never matches NULL in SQL, so each nullable column also matches when both sides
        // are NULL. For example, CycleId null against a row with IDSPVDMC NULL counts as a
        // duplicate.
        const string sql = @"
SELECT TOP (1) IDTPRMCP
FROM dbo.TPRMCP
WHERE IDTPRZ = @TypeSizeId
  AND ((IDSPVDMC = @CycleId) OR (IDSPVDMC IS NULL AND @CycleId IS NULL))
  AND ((IDGRSI = @GroupId) OR (IDGRSI IS NULL AND @GroupId IS NULL))
  AND PRMK = @PeriodMonths
  AND (@ExcludeId IS NULL OR IDTPRMCP <> @ExcludeId);";

        using var command = new SqlCommand(sql, connection);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TypeSizeId", System.Data.SqlDbType.Int).Value = item.TypeSizeId;
        command.Parameters.Add("@CycleId", System.Data.SqlDbType.Int).Value = (object?)item.CycleId ?? DBNull.Value;
        command.Parameters.Add("@GroupId", System.Data.SqlDbType.Int).Value = (object?)item.GroupId ?? DBNull.Value;
        command.Parameters.Add("@PeriodMonths", System.Data.SqlDbType.Int).Value = item.PeriodMonths;
        command.Parameters.Add("@ExcludeId", System.Data.SqlDbType.Int).Value = (object?)excludeId ?? DBNull.Value;

        var duplicateId = command.ExecuteScalar();
        if (duplicateId is not null)
        {
            throw CreateTprmcpDuplicateException();
        }
    }

    /// <summary>
    /// QualificationId is deliberately absent from the WHERE clause. Two rows that differ only in
    /// qualification, or in cost and hour fields, count as duplicates.
    /// </summary>
    private static void EnsureTprmkIsUnique(SqlConnection connection, TprmkDirectoryItem item, int? excludeId)
    {
        const string sql = @"
SELECT TOP (1) IDTPRMK
FROM dbo.TPRMK
WHERE IDTPRZ = @TypeSizeId
  AND IDSPVDMK = @VerificationTypeId
  AND IDFRPD = @OrganizationId
  AND ((IDSPMPOB = @PlaceId) OR (IDSPMPOB IS NULL AND @PlaceId IS NULL))
  AND ((IDGRSI = @GroupId) OR (IDGRSI IS NULL AND @GroupId IS NULL))
  AND (@ExcludeId IS NULL OR IDTPRMK <> @ExcludeId);";

        using var command = new SqlCommand(sql, connection);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TypeSizeId", System.Data.SqlDbType.Int).Value = item.TypeSizeId;
        command.Parameters.Add("@VerificationTypeId", System.Data.SqlDbType.Int).Value = item.VerificationTypeId;
        command.Parameters.Add("@OrganizationId", System.Data.SqlDbType.Int).Value = item.OrganizationId;
        command.Parameters.Add("@PlaceId", System.Data.SqlDbType.Int).Value = (object?)item.PlaceId ?? DBNull.Value;
        command.Parameters.Add("@GroupId", System.Data.SqlDbType.Int).Value = (object?)item.GroupId ?? DBNull.Value;
        command.Parameters.Add("@ExcludeId", System.Data.SqlDbType.Int).Value = (object?)excludeId ?? DBNull.Value;

        var duplicateId = command.ExecuteScalar();
        if (duplicateId is not null)
        {
            throw CreateTprmkDuplicateException();
        }
    }

    /// <summary>
    /// All three columns are NOT NULL in the item after normalization, so plain equality is enough
    /// here.
    /// </summary>
    private static void EnsureTpvdklIsUnique(SqlConnection connection, TpvdklDirectoryItem item, int? excludeId)
    {
        const string sql = @"
SELECT TOP (1) IDTPVDKL
FROM dbo.TPVDKL
WHERE IDTIPS = @TipsId
  AND IDSPVDKL = @StampKindId
  AND IDSPVDMK = @VerificationTypeId
  AND (@ExcludeId IS NULL OR IDTPVDKL <> @ExcludeId);";

        using var command = new SqlCommand(sql, connection);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@TipsId", System.Data.SqlDbType.Int).Value = item.TipsId;
        command.Parameters.Add("@StampKindId", System.Data.SqlDbType.Int).Value = item.StampKindId;
        command.Parameters.Add("@VerificationTypeId", System.Data.SqlDbType.Int).Value = item.VerificationTypeId;
        command.Parameters.Add("@ExcludeId", System.Data.SqlDbType.Int).Value = (object?)excludeId ?? DBNull.Value;

        var duplicateId = command.ExecuteScalar();
        if (duplicateId is not null)
        {
            throw CreateTpvdklDuplicateException();
        }
    }

    /// <summary>
    /// The innerException is null when the pre-check finds the duplicate, and it is the
    /// SqlException when the database rejects the write. Either way the user sees the same text.
    /// </summary>
    private static InvalidOperationException CreateTipsDuplicateException(string typeName, Exception? innerException = null)
    {
        return new InvalidOperationException($"Тип СИ \"{typeName}\" уже существует для выбранного наименования типа СИ.", innerException);
    }

    private static InvalidOperationException CreateTprzDuplicateException(TprzDirectoryItem item, Exception? innerException = null)
    {
        return new InvalidOperationException(
            $"Типоразмер с диапазоном \"{item.RangeText}\" и характеристикой точности \"{item.AccuracyText}\" уже существует для выбранного типа СИ.",
            innerException);
    }

    private static InvalidOperationException CreateTprmcpDuplicateException(Exception? innerException = null)
    {
        return new InvalidOperationException(
            "Такой цикл и период МК уже существуют для выбранного типоразмера.",
            innerException);
    }

    /// <summary>
    /// Used only when the server message contains the phrase checked in IsTprmcpCycleRuleViolation.
    /// The original SqlException is kept as the inner exception.
    /// </summary>
    private static InvalidOperationException CreateTprmcpCycleRuleException(Exception? innerException = null)
    {
        return new InvalidOperationException(
            "Сначала заполните таблицу TPRMK для выбранного типоразмера и группы СИ, затем добавьте цикл и период в TPRMCP. База данных отклонила запись TPRMCP, потому что выбранный цикл МК требует виды МК, которых ещё нет в TPRMK.",
            innerException);
    }

    private static InvalidOperationException CreateTprmkDuplicateException(Exception? innerException = null)
    {
        return new InvalidOperationException(
            "Такой регламент МК уже существует для выбранного типоразмера.",
            innerException);
    }

    private static InvalidOperationException CreateTpvdklDuplicateException(Exception? innerException = null)
    {
        return new InvalidOperationException(
            "Такая комбинация вида МК и вида клейма уже существует для выбранного типа СИ.",
            innerException);
    }

    /// <summary>
    /// Each wrapper fixes the index name that IsDuplicateViolation looks for in the server message.
    /// Renaming an index in the database silently stops the rewrapping.
    /// </summary>
    private static bool IsTipsDuplicateViolation(SqlException ex)
    {
        return IsDuplicateViolation(ex, "XAK2TIPS");
    }

    private static bool IsTprzDuplicateViolation(SqlException ex)
    {
        return IsDuplicateViolation(ex, "XAK1TPRZ");
    }

    private static bool IsTprmcpDuplicateViolation(SqlException ex)
    {
        return IsDuplicateViolation(ex, "XAK1TPRMCP");
    }

    /// <summary>
    /// Checks only the message text, whatever the error number. A change to that text on the server
    /// makes the exception propagate as a raw SqlException.
    /// </summary>
    private static bool IsTprmcpCycleRuleViolation(SqlException ex)
    {
        return ex is not null && ex.Message.IndexOf("Выбранный цикл МК не соответствует указанным видам МК.", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool IsTprmkDuplicateViolation(SqlException ex)
    {
        return IsDuplicateViolation(ex, "XAK1TPRMK");
    }

    private static bool IsTpvdklDuplicateViolation(SqlException ex)
    {
        return IsDuplicateViolation(ex, "XAK1TPVDKL");
    }

    /// <summary>
    /// Each branch of the UNION ALL always yields one row, even with a count of 0. The outer WHERE
    /// keeps only tables with references. For example, 3 TPRZ rows and 1 TPVDKL row give two rows,
    /// TPRZ 3 and TPVDKL 1, ordered by table name.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadTipsDeleteBlockers(SqlConnection connection, int id)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'TPDHE' AS TableName, COUNT(*) AS LinkCount FROM dbo.TPDHE WHERE IDTIPS = @Id
    UNION ALL
    SELECT N'TPFRIZ', COUNT(*) FROM dbo.TPFRIZ WHERE IDTIPS = @Id
    UNION ALL
    SELECT N'TPND', COUNT(*) FROM dbo.TPND WHERE IDTIPS = @Id
    UNION ALL
    SELECT N'TPRZ', COUNT(*) FROM dbo.TPRZ WHERE IDTIPS = @Id
    UNION ALL
    SELECT N'TPSO', COUNT(*) FROM dbo.TPSO WHERE IDTIPS = @Id
    UNION ALL
    SELECT N'TPVDKL', COUNT(*) FROM dbo.TPVDKL WHERE IDTIPS = @Id
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        return LoadDeleteBlockers(connection, id, sql);
    }

    /// <summary>
    /// Lists the eleven tables that reference TPRZ by IDTPRZ. Adding a referencing table here gives
    /// a per-table count instead of the generic 547 message.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadTprzDeleteBlockers(SqlConnection connection, int id)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'EKZ' AS TableName, COUNT(*) AS LinkCount FROM dbo.EKZ WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'GRTPRSI', COUNT(*) FROM dbo.GRTPRSI WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'KSPELTPR', COUNT(*) FROM dbo.KSPELTPR WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'TPRDH', COUNT(*) FROM dbo.TPRDH WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'TPRDM', COUNT(*) FROM dbo.TPRDM WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'TPRFCTVL', COUNT(*) FROM dbo.TPRFCTVL WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'TPRMCP', COUNT(*) FROM dbo.TPRMCP WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'TPRMK', COUNT(*) FROM dbo.TPRMK WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'TPRRCP', COUNT(*) FROM dbo.TPRRCP WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'TPRRM', COUNT(*) FROM dbo.TPRRM WHERE IDTPRZ = @Id
    UNION ALL
    SELECT N'TPRTO', COUNT(*) FROM dbo.TPRTO WHERE IDTPRZ = @Id
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        return LoadDeleteBlockers(connection, id, sql);
    }

    /// <summary>
    /// TPRMCP has a single counted blocker table, but the same union shape is kept so that
    /// LoadDeleteBlockers can read it.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadTprmcpDeleteBlockers(SqlConnection connection, int id)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'EKZMCP' AS TableName, COUNT(*) AS LinkCount FROM dbo.EKZMCP WHERE IDTPRMCP = @Id
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        return LoadDeleteBlockers(connection, id, sql);
    }

    /// <summary>
    /// Counts TPRMK references in EKZMKF and TPRMKM by IDTPRMK.
    /// </summary>
    private static List<DeleteBlockerInfo> LoadTprmkDeleteBlockers(SqlConnection connection, int id)
    {
        const string sql = @"
SELECT blocker.TableName, blocker.LinkCount
FROM
(
    SELECT N'EKZMKF' AS TableName, COUNT(*) AS LinkCount FROM dbo.EKZMKF WHERE IDTPRMK = @Id
    UNION ALL
    SELECT N'TPRMKM', COUNT(*) FROM dbo.TPRMKM WHERE IDTPRMK = @Id
) blocker
WHERE blocker.LinkCount > 0
ORDER BY blocker.TableName;";

        return LoadDeleteBlockers(connection, id, sql);
    }

    /// <summary>
    /// These overloads differ by argument. The list form reports table counts from a pre-delete
    /// check, and the exception form reports the server's constraint message after a failed DELETE.
    /// </summary>
    private static string CreateTipsDeleteBlockedMessage(IEnumerable<DeleteBlockerInfo> blockers)
    {
        return CreateDeleteBlockedMessage("TIPS", blockers);
    }

    private static string CreateTprzDeleteBlockedMessage(IEnumerable<DeleteBlockerInfo> blockers)
    {
        return CreateDeleteBlockedMessage("TPRZ", blockers);
    }

    private static string CreateTprmcpDeleteBlockedMessage(IEnumerable<DeleteBlockerInfo> blockers)
    {
        return CreateDeleteBlockedMessage("TPRMCP", blockers);
    }

    private static string CreateTprmkDeleteBlockedMessage(IEnumerable<DeleteBlockerInfo> blockers)
    {
        return CreateDeleteBlockedMessage("TPRMK", blockers);
    }

    private static string CreateTipsDeleteBlockedMessage(SqlException ex)
    {
        return CreateDeleteBlockedMessage("TIPS", ex);
    }

    private static string CreateTprzDeleteBlockedMessage(SqlException ex)
    {
        return CreateDeleteBlockedMessage("TPRZ", ex);
    }

    private static string CreateTprmcpDeleteBlockedMessage(SqlException ex)
    {
        return CreateDeleteBlockedMessage("TPRMCP", ex);
    }

    private static string CreateTprmkDeleteBlockedMessage(SqlException ex)
    {
        return CreateDeleteBlockedMessage("TPRMK", ex);
    }

    /// <summary>
    /// Every public method goes through this method. Callers open the connection themselves and
    /// dispose it with using.
    /// </summary>
    private static SqlConnection CreateConnection()
    {
        return SqlServerConnectionFactory.Current.CreateConnection();
    }

    /// <summary>
    /// The query must alias its columns as Id and Name. Id must never be NULL, while a NULL Name
    /// becomes an empty string.
    /// </summary>
    private static IReadOnlyList<DirectoryLookupItem> LoadLookupItems(string sql)
    {
        var items = new List<DirectoryLookupItem>();

        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new DirectoryLookupItem
            {
                Id = GetInt32(reader, "Id"),
                Name = GetString(reader, "Name")
            });
        }

        return items;
    }

    /// <summary>
    /// Zero and negative values both count as "not chosen". For example, 0 or -1 throws with the
    /// given message, and 7 is returned unchanged.
    /// </summary>
    private static int NormalizeRequiredId(int value, string errorMessage)
    {
        if (value <= 0)
        {
            throw new InvalidOperationException(errorMessage);
        }

        return value;
    }

    /// <summary>
    /// The pattern "is &gt; 0" is false for null as well. So 5 stays 5, while 0, -3 and null all
    /// become null, which later binds as DBNull.
    /// </summary>
    private static int? NormalizeOptionalId(int? value)
    {
        return value is > 0 ? value : null;
    }

    /// <summary>
    /// The emptiness check runs before Trim, so whitespace-only input counts as missing. Length is
    /// measured after trimming. For example, "  abc  " with a maxLength of 3 passes as "abc".
    /// </summary>
    private static string NormalizeRequiredString(string? value, string emptyErrorMessage, int maxLength, string tooLongErrorMessage)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException(emptyErrorMessage);
        }

        var normalizedValue = value.Trim();
        if (normalizedValue.Length > maxLength)
        {
            throw new InvalidOperationException(tooLongErrorMessage);
        }

        return normalizedValue;
    }

    /// <summary>
    /// Blank or whitespace-only input returns null rather than an empty string, so the column is
    /// stored as NULL. Text that is too long after trimming still throws.
    /// </summary>
    private static string? NormalizeOptionalString(string? value, int maxLength, string tooLongErrorMessage)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var normalizedValue = value.Trim();
        if (normalizedValue.Length > maxLength)
        {
            throw new InvalidOperationException(tooLongErrorMessage);
        }

        return normalizedValue;
    }

    /// <summary>
    /// Trims without any length check, because its values are bound as Text parameters with no
    /// size.
    /// </summary>
    private static string? NormalizeOptionalText(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// A null Value on a SqlParameter means the parameter is not sent at all, so these helpers bind
    /// DBNull.Value instead to store NULL.
    /// </summary>
    private static void AddNullableIntParameter(SqlCommand command, string name, int? value)
    {
        command.Parameters.Add(name, System.Data.SqlDbType.Int).Value = (object?)value ?? DBNull.Value;
    }

    private static void AddNullableBooleanParameter(SqlCommand command, string name, bool? value)
    {
        command.Parameters.Add(name, System.Data.SqlDbType.Bit).Value = (object?)value ?? DBNull.Value;
    }

    /// <summary>
    /// The size is fixed by the caller and matches the maxLength already enforced during
    /// normalization.
    /// </summary>
    private static void AddNullableStringParameter(SqlCommand command, string name, System.Data.SqlDbType dbType, int size, string? value)
    {
        var parameter = command.Parameters.Add(name, dbType, size);
        parameter.Value = value is null ? DBNull.Value : value;
    }

    private static void AddNullableTextParameter(SqlCommand command, string name, string? value)
    {
        var parameter = command.Parameters.Add(name, System.Data.SqlDbType.Text);
        parameter.Value = value is null ? DBNull.Value : value;
    }

    private static void AddNullableMoneyParameter(SqlCommand command, string name, decimal? value)
    {
        command.Parameters.Add(name, System.Data.SqlDbType.Money).Value = (object?)value ?? DBNull.Value;
    }

    /// <summary>
    /// Precision and scale are set after the parameter is added, because this Add overload takes no
    /// scale. The result is a decimal(6,2) parameter, with at most four digits before the point.
    /// </summary>
    private static void AddNullableDecimal62Parameter(SqlCommand command, string name, decimal? value)
    {
        var parameter = command.Parameters.Add(name, System.Data.SqlDbType.Decimal);
        parameter.Precision = 6;
        parameter.Scale = 2;
        parameter.Value = (object?)value ?? DBNull.Value;
    }

    /// <summary>
    /// SQL Server raises 2601 for a duplicate key in a unique index and 2627 for a
    /// unique-constraint violation. The index name must also appear in the message,
    /// case-insensitively, so duplicates on other indexes are not rewrapped.
    /// </summary>
    private static bool IsDuplicateViolation(SqlException ex, string indexName)
    {
        return ex is not null
            && (ex.Number == 2601 || ex.Number == 2627)
            && ex.Message.IndexOf(indexName, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static DirectoryDeleteResult CreateSuccessDeleteResult()
    {
        return new DirectoryDeleteResult
        {
            IsDeleted = true
        };
    }

    /// <summary>
    /// IsDeleted false together with a message tells the caller that nothing was removed and why.
    /// Missing rows throw instead of taking this path.
    /// </summary>
    private static DirectoryDeleteResult CreateBlockedDeleteResult(string message)
    {
        return new DirectoryDeleteResult
        {
            IsDeleted = false,
            WarningMessage = message
        };
    }

    /// <summary>
    /// A null blocker list is treated as empty, and an empty list falls back to a generic phrase in
    /// place of the table list. For example, blockers TPRZ 3 and TPVDKL 1 render as "TPRZ: 3,
    /// TPVDKL: 1".
    /// </summary>
    private static string CreateDeleteBlockedMessage(string tableName, IEnumerable<DeleteBlockerInfo> blockers)
    {
        var formatted = string.Join(", ", (blockers ?? Enumerable.Empty<DeleteBlockerInfo>())
            .Select(blocker => $"{blocker.TableName}: {blocker.RowCount}"));

        return $"Запись {tableName} не может быть удалена, потому что на неё есть ссылки в таблицах: {(string.IsNullOrWhiteSpace(formatted) ? "связанные данные" : formatted)}.";
    }

    /// <summary>
    /// The server's own message is appended after a space when the exception is present, so the
    /// user sees which constraint failed.
    /// </summary>
    private static string CreateDeleteBlockedMessage(string tableName, SqlException ex)
    {
        return $"Запись {tableName} не может быть удалена из-за ограничения ссылочной целостности в БД.{(ex is null ? string.Empty : " " + ex.Message)}";
    }

    private static List<DeleteBlockerInfo> LoadDeleteBlockers(SqlConnection connection, int id, string sql)
    {
        var blockers = new List<DeleteBlockerInfo>();

        using var command = new SqlCommand(sql, connection);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;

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
    /// Convert.ToInt32 throws InvalidCastException on DBNull, so this helper is only used for
    /// columns the queries expect to be non-NULL.
    /// </summary>
    private static int GetInt32(System.Data.IDataRecord record, string columnName)
    {
        return Convert.ToInt32(record[columnName]);
    }

    /// <summary>
    /// Returns an empty string for NULL, so callers cannot tell a stored NULL from a stored empty
    /// string.
    /// </summary>
    private static string GetString(System.Data.IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value
            ? string.Empty
            : Convert.ToString(record[columnName])!;
    }

    /// <summary>
    /// Returns null for DBNull; otherwise any numeric value convertible to Int32 is accepted.
    /// Out-of-range values throw OverflowException.
    /// </summary>
    private static int? GetNullableInt32(System.Data.IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value
            ? null
            : Convert.ToInt32(record[columnName]);
    }

    /// <summary>
    /// Returns null for DBNull and otherwise converts the value through Convert.ToBoolean.
    /// </summary>
    private static bool? GetNullableBoolean(System.Data.IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value
            ? null
            : Convert.ToBoolean(record[columnName]);
    }

    /// <summary>
    /// Returns null for DBNull. Money and decimal columns both arrive as decimal, and
    /// Convert.ToDecimal passes them through.
    /// </summary>
    private static decimal? GetNullableDecimal(System.Data.IDataRecord record, string columnName)
    {
        return record[columnName] == DBNull.Value
            ? null
            : Convert.ToDecimal(record[columnName]);
    }

    /// <summary>
    /// Holds one row of a blocker query. RowCount is filled from the LinkCount alias, and the
    /// delete message prints it after the table name.
    /// </summary>
    private sealed class DeleteBlockerInfo
    {
        public int RowCount { get; set; }
        public string TableName { get; set; } = string.Empty;
    }
}
