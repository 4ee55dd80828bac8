using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace ZENTATIX;

/// <summary>
/// Connection, parameter and reader helpers shared by the directory and report services.
/// </summary>
internal static class ReferenceDirectorySqlHelpers
{
    // Read once: the settings file beside the program does not change while it runs.
    private static readonly IConfiguration Settings = new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json")
        .Build();

    public static SqlConnection CreateConnection()
    {
        return new SqlConnection(Settings.GetConnectionString("Main"));
    }

    public static int GetCommandTimeoutSeconds()
    {
        return int.Parse(Settings["CommandTimeoutSeconds"]!, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The query must return the columns Id and Name.
    /// </summary>
    public static IReadOnlyList<DirectoryLookupItem> LoadLookupItems(string sql)
    {
        using var connection = CreateConnection();
        using var command = new SqlCommand(sql, connection);
        command.CommandTimeout = GetCommandTimeoutSeconds();
        connection.Open();

        var items = new List<DirectoryLookupItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new DirectoryLookupItem
            {
                Id = GetInt32(reader, nameof(DirectoryLookupItem.Id)),
                Name = GetString(reader, nameof(DirectoryLookupItem.Name))
            });
        }

        return items;
    }

    /// <summary>
    /// The parameter is typed even when null, so the server compares it as the column's type.
    /// </summary>
    public static void AddNullableIntParameter(SqlCommand command, string name, int? value)
    {
        command.Parameters.Add(name, SqlDbType.Int).Value = (object?)value ?? DBNull.Value;
    }

    public static void AddNullableDateTimeParameter(SqlCommand command, string name, DateTime? value)
    {
        command.Parameters.Add(name, SqlDbType.DateTime).Value = (object?)value ?? DBNull.Value;
    }

    public static int GetInt32(SqlDataReader reader, string columnName)
    {
        return reader.GetInt32(reader.GetOrdinal(columnName));
    }

    public static int? GetNullableInt32(SqlDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? null : reader.GetInt32(ordinal);
    }

    public static string? GetString(SqlDataReader reader, string columnName)
    {
        var ordinal = reader.GetOrdinal(columnName);
        return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
    }
}
