/*
 * These tests fill the customer, area, type, type size, item and verification tables with plain
 * SQL through the program's own connection helper, then call the service and compare its results
 * as space-joined strings. Each test writes only the rows it needs, offsetting all times from one
 * fixed day.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Xunit;

namespace ZENTATIX.Tests;

/// <summary>
/// Runs the service as the program joins it: appsettings.json, the SQL Server stand-in and
/// PostgreSQL behind it. The tests of this one class run one at a time on the shared database.
/// </summary>
public sealed class VerificationReportsServiceTests
{
    /// <summary>
    /// Every completion and issue time is offset from this one day, so filter boundaries can be
    /// traced in hours and days.
    /// </summary>
    private static readonly DateTime Day = new(2024, 3, 10);

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a fresh service and a freshly
    /// emptied database.
    /// </summary>
    private readonly VerificationReportsService _service = new();

    public VerificationReportsServiceTests()
    {
        // Verifications go first and customers last, the reverse of the order the helpers insert
        // in, so each table is emptied before the tables whose ids its rows name.
        Execute("DELETE FROM dbo.EKZMK; DELETE FROM dbo.EKZ; DELETE FROM dbo.TPRZ; DELETE FROM dbo.TIPS; DELETE FROM dbo.SPOI; DELETE FROM dbo.FRPD;");
    }

    [Fact]
    public void LoadReport_CountsCompletedVerificationsInSummaryAndBothBreakdowns()
    {
        AddCustomer(1, "Альфа");
        AddCustomer(2, "Бета");
        AddArea(10, "Давление");
        AddArea(20, "Температура");
        AddVerification(1, 1, 10, Day, good: true, issued: Day);
        AddVerification(2, 1, 20, Day, good: false);
        AddVerification(3, 2, 10, Day, good: null, issued: Day);
        AddVerification(4, 2, 10, Day, good: true);
        // Not completed: no DTMKFK, so counted nowhere, although it has a result and a certificate.
        AddVerification(5, 2, 20, done: null, good: true, issued: Day);

        var report = _service.LoadReport(new VerificationReportFilter());

        var summary = report.Summary;
        // Verifications 1 to 4 count: good are 1 and 4, rejected is 2, without result is 3, issued
        // are 1 and 3.
        Assert.Equal("4 2 1 1 2", $"{summary.TotalCount} {summary.GoodCount} {summary.RejectedCount} {summary.WithoutResultCount} {summary.IssuedCount}");
        // Customer 1 has verification 1 (good, issued) and 2 (rejected); customer 2 has 3 (no
        // result, issued) and 4 (good).
        Assert.Equal(
            ["1 Альфа 2 1 1 0 1", "2 Бета 2 1 0 1 1"],
            report.CustomerRows.Select(r => $"{r.CustomerId} {r.CustomerName} {r.TotalCount} {r.GoodCount} {r.RejectedCount} {r.WithoutResultCount} {r.IssuedCount}"));
        // Area 10 holds verifications 1, 3 and 4; area 20 holds only 2, because 5 is not
        // completed.
        Assert.Equal(
            ["10 Давление 3 2 0 1 2", "20 Температура 1 0 1 0 0"],
            report.MeasurementAreaRows.Select(r => $"{r.MeasurementAreaId} {r.MeasurementAreaName} {r.TotalCount} {r.GoodCount} {r.RejectedCount} {r.WithoutResultCount} {r.IssuedCount}"));
    }

    [Fact]
    public void LoadCustomerItems_ListsCustomersByName()
    {
        AddCustomer(1, "Бета");
        AddCustomer(2, "Альфа");
        AddArea(10, "Давление");
        AddVerification(1, 1, 10, Day);
        AddVerification(2, 2, 10, Day);

        // The names are added in reverse, so the expected order shows the lists are sorted by name
        // and not by id.
        Assert.Equal(["2 Альфа", "1 Бета"], _service.LoadCustomerItems().Select(i => $"{i.Id} {i.Name}"));
    }

    [Fact]
    public void LoadMeasurementAreaItems_ListsAreasByName()
    {
        AddCustomer(1, "Альфа");
        AddArea(10, "Температура");
        AddArea(20, "Давление");
        AddVerification(1, 1, 10, Day);
        AddVerification(2, 1, 20, Day);

        Assert.Equal(["20 Давление", "10 Температура"], _service.LoadMeasurementAreaItems().Select(i => $"{i.Id} {i.Name}"));
    }

    [Fact]
    public void Lookups_LeaveOutBlankNamesAndThoseWithoutCompletedVerification()
    {
        AddCustomer(1, "Альфа");
        AddCustomer(2, "  ");
        AddCustomer(3, "Без поверки");
        AddCustomer(4, "Незавершённая");
        AddArea(10, "Давление");
        AddArea(20, " ");
        AddArea(30, "Без поверки");
        AddArea(40, "Незавершённая");
        // Customer 2 and area 20 have blank names, customer 3 and area 30 have no verification at
        // all, and customer 4 and area 40 have only an uncompleted one, so each of these is left
        // out of the lists.
        AddVerification(1, 1, 10, Day);
        AddVerification(2, 2, 20, Day);
        AddVerification(3, 4, 40, done: null);
        // An item whose type chain has no area.
        AddVerification(4, 1, null, Day);

        // Verification 4 still lists customer 1 once, although its item has no area.
        Assert.Equal(["1 Альфа"], _service.LoadCustomerItems().Select(i => $"{i.Id} {i.Name}"));
        Assert.Equal(["10 Давление"], _service.LoadMeasurementAreaItems().Select(i => $"{i.Id} {i.Name}"));
    }

    [Fact]
    public void LoadReport_AppliesEachFilter()
    {
        AddCustomer(1, "Альфа");
        AddCustomer(2, "Бета");
        AddArea(10, "Давление");
        AddArea(20, "Температура");
        // The four completions fall at 23:00 the day before, midnight of the day, 23:59 the day
        // after, and midnight two days after.
        AddVerification(1, 1, 10, Day.AddDays(-1).AddHours(23));
        AddVerification(2, 1, 20, Day);
        AddVerification(3, 2, 10, Day.AddDays(1).AddHours(23).AddMinutes(59));
        AddVerification(4, 2, 20, Day.AddDays(2));

        Assert.Equal(2, TotalCount(new VerificationReportFilter { CustomerId = 1 }));
        Assert.Equal([1], _service.LoadReport(new VerificationReportFilter { CustomerId = 1 }).CustomerRows.Select(r => r.CustomerId));
        Assert.Equal(2, TotalCount(new VerificationReportFilter { MeasurementAreaId = 20 }));
        Assert.Equal([20], _service.LoadReport(new VerificationReportFilter { MeasurementAreaId = 20 }).MeasurementAreaRows.Select(r => r.MeasurementAreaId));
        // DateFrom is taken by its day as well: verification 2, at midnight, counts although the
        // filter says noon, giving 2, 3 and 4.
        Assert.Equal(3, TotalCount(new VerificationReportFilter { DateFrom = Day.AddHours(12) }));
        // DateTo takes its whole day, whatever its time: 23:59 of it counts, midnight after it does not.
        Assert.Equal(3, TotalCount(new VerificationReportFilter { DateTo = Day.AddDays(1).AddHours(8) }));
        // Verifications 2 and 3 fall within these two whole days; 1 falls before them and 4 after.
        Assert.Equal(2, TotalCount(new VerificationReportFilter { DateFrom = Day, DateTo = Day.AddDays(1) }));
        // Only verification 3 belongs to customer 2, lies in area 10 and falls on or after the
        // day.
        Assert.Equal(1, TotalCount(new VerificationReportFilter { CustomerId = 2, MeasurementAreaId = 10, DateFrom = Day }));
    }

    [Fact]
    public void LoadReport_RejectsDateFromLaterThanDateToByDay()
    {
        var error = Assert.Throws<InvalidOperationException>(
            () => _service.LoadReport(new VerificationReportFilter { DateFrom = Day.AddDays(1), DateTo = Day }));
        Assert.Equal("Дата \"с\" не может быть позже даты \"по\".", error.Message);

        // Only days are compared, so a later time on the same day is no error.
        Assert.Equal(0, TotalCount(new VerificationReportFilter { DateFrom = Day.AddHours(18), DateTo = Day.AddHours(9) }));
    }

    [Fact]
    public void LoadReport_CountsMissingOrBlankCustomerAndAreaUnderPlaceholder()
    {
        AddCustomer(1, "Альфа");
        AddCustomer(2, " ");
        AddArea(10, "Давление");
        AddArea(20, "");
        AddVerification(1, 1, 10, Day);
        AddVerification(2, null, 20, Day);
        AddVerification(3, 2, null, Day);

        // A null filter gives the same rows as an empty one: all three verifications are counted.
        var report = _service.LoadReport(null!);

        // Grouped by id as well: the missing and the blank customer stay two rows.
        Assert.Equal(
            [" Не указано 1", "1 Альфа 1", "2 Не указано 1"],
            report.CustomerRows.Select(r => $"{r.CustomerId} {r.CustomerName} {r.TotalCount}").Order(StringComparer.Ordinal));
        // Area 20 has an empty name, and verification 3's item has no type size, so it has no
        // area.
        Assert.Equal(
            [" Не указано 1", "10 Давление 1", "20 Не указано 1"],
            report.MeasurementAreaRows.Select(r => $"{r.MeasurementAreaId} {r.MeasurementAreaName} {r.TotalCount}").Order(StringComparer.Ordinal));
    }

    private int TotalCount(VerificationReportFilter filter)
    {
        return _service.LoadReport(filter).Summary.TotalCount;
    }

    private static void AddCustomer(int id, string name)
    {
        Execute("INSERT INTO dbo.FRPD (IDFRPD, NMFRPD) VALUES (@Id, @Name);", ("@Id", SqlDbType.Int, id), ("@Name", SqlDbType.NVarChar, name));
    }

    /// <summary>
    /// One area with one type and one type size, all three under the same id.
    /// </summary>
    private static void AddArea(int id, string name)
    {
        // The type and the type size reuse the area's id, which lets AddVerification pass an area
        // id as the type size id.
        Execute(
            "INSERT INTO dbo.SPOI (IDSPOI, NMOI) VALUES (@Id, @Name); INSERT INTO dbo.TIPS (IDTIPS, IDSPOI) VALUES (@Id, @Id); INSERT INTO dbo.TPRZ (IDTPRZ, IDTIPS) VALUES (@Id, @Id);",
            ("@Id", SqlDbType.Int, id),
            ("@Name", SqlDbType.NVarChar, name));
    }

    /// <summary>
    /// One item of the customer and the area's type size, with one verification under the same id.
    /// </summary>
    private static void AddVerification(int id, int? customerId, int? areaId, DateTime? done, bool? good = null, DateTime? issued = null)
    {
        Execute(
            "INSERT INTO dbo.EKZ (IDEKZ, IDTPRZ, IDFRPDV) VALUES (@Id, @TypeSizeId, @CustomerId); INSERT INTO dbo.EKZMK (IDEKZMK, IDEKZ, DTMKFK, GDN, DTVDM) VALUES (@Id, @Id, @Done, @Good, @Issued);",
            ("@Id", SqlDbType.Int, id),
            ("@TypeSizeId", SqlDbType.Int, areaId),
            ("@CustomerId", SqlDbType.Int, customerId),
            ("@Done", SqlDbType.DateTime, done),
            ("@Good", SqlDbType.Bit, good),
            ("@Issued", SqlDbType.DateTime, issued));
    }

    /// <summary>
    /// SqlClient sends a command that has parameters through sp_executesql and one without
    /// parameters as a plain batch, so the tests use both kinds of request.
    /// </summary>
    private static void Execute(string sql, params (string Name, SqlDbType Type, object? Value)[] parameters)
    {
        using var connection = ReferenceDirectorySqlHelpers.CreateConnection();
        using var command = new SqlCommand(sql, connection);
        foreach (var (name, type, value) in parameters)
        {
            // A null becomes DBNull, and the type is set explicitly, so the parameter keeps its
            // type even when its value is missing.
            command.Parameters.Add(name, type).Value = value ?? DBNull.Value;
        }

        connection.Open();
        command.ExecuteNonQuery();
    }
}
