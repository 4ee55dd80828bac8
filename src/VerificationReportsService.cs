/*
 * Produces verification report figures from SQL Server and lookup lists for the report's customer
 * and measurement-area choices. LoadReport normalizes the filter, opens one connection and runs
 * three aggregate queries on it one after another: an overall summary, per-customer rows and
 * per-measurement-area rows. Each of the three appends the shared ReportSourceSql block and binds
 * its parameters through AddFilterParameters, so all of them count the same EKZMK rows. The two
 * lookup methods use their own queries and go through
 * ReferenceDirectorySqlHelpers.LoadLookupItems.
 */
using Microsoft.Data.SqlClient;

namespace ZENTATIX;

internal sealed class VerificationReportsService
{
    private const string ReportSourceSql = @"
FROM dbo.EKZMK m
JOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ
LEFT JOIN dbo.TPRZ tprz ON tprz.IDTPRZ = z.IDTPRZ
LEFT JOIN dbo.TIPS tips ON tips.IDTIPS = tprz.IDTIPS
LEFT JOIN dbo.SPOI areas ON areas.IDSPOI = tips.IDSPOI
LEFT JOIN dbo.FRPD customers ON customers.IDFRPD = z.IDFRPDV
WHERE m.DTMKFK IS NOT NULL
  AND (@DateFrom IS NULL OR m.DTMKFK >= @DateFrom)
  AND (@DateToExclusive IS NULL OR m.DTMKFK < @DateToExclusive)
  AND (@CustomerId IS NULL OR z.IDFRPDV = @CustomerId)
  AND (@MeasurementAreaId IS NULL OR tips.IDSPOI = @MeasurementAreaId)";

    public VerificationReportData LoadReport(VerificationReportFilter filter)
    {
        // Normalizing first means a reversed date range throws before any connection is opened.
        var normalized = NormalizeFilter(filter);

        // A single connection serves all three queries. Each loader disposes its reader when it
        // returns, so the next command can run on the same connection.
        using var connection = ReferenceDirectorySqlHelpers.CreateConnection();
        connection.Open();

        return new VerificationReportData
        {
            Summary = LoadSummary(connection, normalized),
            CustomerRows = LoadCustomerRows(connection, normalized),
            MeasurementAreaRows = LoadMeasurementAreaRows(connection, normalized)
        };
    }

    public IReadOnlyList<DirectoryLookupItem> LoadCustomerItems()
    {
        // Lists only customers linked through EKZ to at least one EKZMK row with DTMKFK set and
        // with a name that is not blank after trimming. DISTINCT collapses the repeats that come
        // from many EKZMK rows.
        const string sql = @"
SELECT DISTINCT
    customers.IDFRPD AS Id,
    customers.NMFRPD AS Name
FROM dbo.EKZMK m
JOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ
JOIN dbo.FRPD customers ON customers.IDFRPD = z.IDFRPDV
WHERE m.DTMKFK IS NOT NULL
  AND NULLIF(LTRIM(RTRIM(customers.NMFRPD)), N'') IS NOT NULL
ORDER BY customers.NMFRPD, customers.IDFRPD;";

        return ReferenceDirectorySqlHelpers.LoadLookupItems(sql);
    }

    public IReadOnlyList<DirectoryLookupItem> LoadMeasurementAreaItems()
    {
        // The inner JOIN to SPOI after the LEFT JOINs means an area is listed only if the full
        // EKZ, TPRZ, TIPS chain reaches it. Blank names are excluded, as in the customer list.
        const string sql = @"
SELECT DISTINCT
    areas.IDSPOI AS Id,
    areas.NMOI AS Name
FROM dbo.EKZMK m
JOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ
LEFT JOIN dbo.TPRZ tprz ON tprz.IDTPRZ = z.IDTPRZ
LEFT JOIN dbo.TIPS tips ON tips.IDTIPS = tprz.IDTIPS
JOIN dbo.SPOI areas ON areas.IDSPOI = tips.IDSPOI
WHERE m.DTMKFK IS NOT NULL
  AND NULLIF(LTRIM(RTRIM(areas.NMOI)), N'') IS NOT NULL
ORDER BY areas.NMOI, areas.IDSPOI;";

        return ReferenceDirectorySqlHelpers.LoadLookupItems(sql);
    }

    /// <summary>
    /// The parameter names must match those used in ReportSourceSql. The date upper bound is bound
    /// as an exclusive value.
    /// </summary>
    private static void AddFilterParameters(SqlCommand command, VerificationReportFilter filter)
    {
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@CustomerId", filter.CustomerId);
        ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@MeasurementAreaId", filter.MeasurementAreaId);
        ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@DateFrom", filter.DateFrom);
        ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@DateToExclusive", GetDateToExclusive(filter.DateTo));
    }

    /// <summary>
    /// Turns an inclusive end day into the next midnight. For example, day D at 15:30 becomes D+1
    /// at 00:00, and the query then keeps values below that. Null stays null, which means no upper
    /// bound.
    /// </summary>
    private static DateTime? GetDateToExclusive(DateTime? dateTo)
    {
        return dateTo.HasValue
            ? dateTo.Value.Date.AddDays(1d)
            : null;
    }

    private static VerificationReportSummary LoadSummary(
        SqlConnection connection,
        VerificationReportFilter filter)
    {
        // An aggregate without GROUP BY returns one row even when nothing matches. COUNT gives 0
        // in that case while SUM gives NULL, so the COALESCE calls turn each count into 0.
        var sql = @"
SELECT
    COUNT(*) AS TotalCount,
    COALESCE(SUM(CASE WHEN m.GDN = 1 THEN 1 ELSE 0 END), 0) AS GoodCount,
    COALESCE(SUM(CASE WHEN m.GDN = 0 THEN 1 ELSE 0 END), 0) AS RejectedCount,
    COALESCE(SUM(CASE WHEN m.GDN IS NULL THEN 1 ELSE 0 END), 0) AS WithoutResultCount,
    COALESCE(SUM(CASE WHEN m.DTVDM IS NOT NULL THEN 1 ELSE 0 END), 0) AS IssuedCount
"
            + ReportSourceSql
            + ";";

        using var command = new SqlCommand(sql, connection);
        AddFilterParameters(command, filter);
        using var reader = command.ExecuteReader();

        // Defensive fallback that returns a summary with default values if no row comes back.
        if (!reader.Read())
        {
            return new VerificationReportSummary();
        }

        return new VerificationReportSummary
        {
            TotalCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportSummary.TotalCount)),
            GoodCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportSummary.GoodCount)),
            RejectedCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportSummary.RejectedCount)),
            WithoutResultCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportSummary.WithoutResultCount)),
            IssuedCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportSummary.IssuedCount))
        };
    }

    private static IReadOnlyList<VerificationReportCustomerRow> LoadCustomerRows(
        SqlConnection connection,
        VerificationReportFilter filter)
    {
        // Rows are grouped by customer id and trimmed name. Rows with a NULL IDFRPDV fall into one
        // group with a null CustomerId, and missing or blank names get the label 'Не указано'.
        // Sorting is by name only, so customers sharing a name have no fixed relative order.
        var sql = @"
SELECT
    z.IDFRPDV AS CustomerId,
    COALESCE(NULLIF(LTRIM(RTRIM(customers.NMFRPD)), N''), N'Не указано') AS CustomerName,
    COUNT(*) AS TotalCount,
    COALESCE(SUM(CASE WHEN m.GDN = 1 THEN 1 ELSE 0 END), 0) AS GoodCount,
    COALESCE(SUM(CASE WHEN m.GDN = 0 THEN 1 ELSE 0 END), 0) AS RejectedCount,
    COALESCE(SUM(CASE WHEN m.GDN IS NULL THEN 1 ELSE 0 END), 0) AS WithoutResultCount,
    COALESCE(SUM(CASE WHEN m.DTVDM IS NOT NULL THEN 1 ELSE 0 END), 0) AS IssuedCount
"
            + ReportSourceSql
            + @"
GROUP BY
    z.IDFRPDV,
    COALESCE(NULLIF(LTRIM(RTRIM(customers.NMFRPD)), N''), N'Не указано')
ORDER BY
    CustomerName;";

        var items = new List<VerificationReportCustomerRow>();
        using var command = new SqlCommand(sql, connection);
        AddFilterParameters(command, filter);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new VerificationReportCustomerRow
            {
                CustomerId = ReferenceDirectorySqlHelpers.GetNullableInt32(reader, nameof(VerificationReportCustomerRow.CustomerId)),
                CustomerName = ReferenceDirectorySqlHelpers.GetString(reader, nameof(VerificationReportCustomerRow.CustomerName)),
                TotalCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportCustomerRow.TotalCount)),
                GoodCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportCustomerRow.GoodCount)),
                RejectedCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportCustomerRow.RejectedCount)),
                WithoutResultCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportCustomerRow.WithoutResultCount)),
                IssuedCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportCustomerRow.IssuedCount))
            });
        }

        return items;
    }

    private static IReadOnlyList<VerificationReportMeasurementAreaRow> LoadMeasurementAreaRows(
        SqlConnection connection,
        VerificationReportFilter filter)
    {
        // Mirrors the customer query, keyed by tips.IDSPOI. Rows whose TPRZ, TIPS or SPOI link is
        // missing end up in a group with a null MeasurementAreaId, labelled 'Не указано' unless a
        // non-null area filter has already removed them.
        var sql = @"
SELECT
    tips.IDSPOI AS MeasurementAreaId,
    COALESCE(NULLIF(LTRIM(RTRIM(areas.NMOI)), N''), N'Не указано') AS MeasurementAreaName,
    COUNT(*) AS TotalCount,
    COALESCE(SUM(CASE WHEN m.GDN = 1 THEN 1 ELSE 0 END), 0) AS GoodCount,
    COALESCE(SUM(CASE WHEN m.GDN = 0 THEN 1 ELSE 0 END), 0) AS RejectedCount,
    COALESCE(SUM(CASE WHEN m.GDN IS NULL THEN 1 ELSE 0 END), 0) AS WithoutResultCount,
    COALESCE(SUM(CASE WHEN m.DTVDM IS NOT NULL THEN 1 ELSE 0 END), 0) AS IssuedCount
"
            + ReportSourceSql
            + @"
GROUP BY
    tips.IDSPOI,
    COALESCE(NULLIF(LTRIM(RTRIM(areas.NMOI)), N''), N'Не указано')
ORDER BY
    MeasurementAreaName;";

        var items = new List<VerificationReportMeasurementAreaRow>();
        using var command = new SqlCommand(sql, connection);
        AddFilterParameters(command, filter);
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new VerificationReportMeasurementAreaRow
            {
                MeasurementAreaId = ReferenceDirectorySqlHelpers.GetNullableInt32(reader, nameof(VerificationReportMeasurementAreaRow.MeasurementAreaId)),
                MeasurementAreaName = ReferenceDirectorySqlHelpers.GetString(reader, nameof(VerificationReportMeasurementAreaRow.MeasurementAreaName)),
                TotalCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportMeasurementAreaRow.TotalCount)),
                GoodCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportMeasurementAreaRow.GoodCount)),
                RejectedCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportMeasurementAreaRow.RejectedCount)),
                WithoutResultCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportMeasurementAreaRow.WithoutResultCount)),
                IssuedCount = ReferenceDirectorySqlHelpers.GetInt32(reader, nameof(VerificationReportMeasurementAreaRow.IssuedCount))
            });
        }

        return items;
    }

    /// <summary>
    /// Returns a new filter and leaves the caller's object unchanged. A null filter becomes an
    /// empty one, which means no restrictions. Both dates are cut to midnight. Equal dates are
    /// allowed and cover one whole day. A start day after the end day throws
    /// InvalidOperationException.
    /// </summary>
    private static VerificationReportFilter NormalizeFilter(VerificationReportFilter? filter)
    {
        var source = filter ?? new VerificationReportFilter();
        var dateFrom = source.DateFrom?.Date;
        var dateTo = source.DateTo?.Date;

        if (dateFrom.HasValue && dateTo.HasValue && dateFrom.Value > dateTo.Value)
        {
            throw new InvalidOperationException("Дата \"с\" не может быть позже даты \"по\".");
        }

        return new VerificationReportFilter
        {
            CustomerId = source.CustomerId,
            MeasurementAreaId = source.MeasurementAreaId,
            DateFrom = dateFrom,
            DateTo = dateTo
        };
    }
}
