// Stand-in for SQL Server, not SQL Server. It speaks as much TDS as Microsoft.Data.SqlClient uses
// for this program and its tests, and hands the SQL on to PostgreSQL.
// Arguments: the PostgreSQL connection string (Npgsql), the T-SQL schema file, and the port
// (1433 when left out).
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Npgsql;

namespace ZENTATIX.Stubs;

internal static class Program
{
    private static void Main(string[] args)
    {
        var postgresConnectionString = args[0];
        RecreateSchema(postgresConnectionString, File.ReadAllText(args[1]));

        var listener = new TcpListener(IPAddress.Loopback, args.Length > 2 ? int.Parse(args[2]) : 1433);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on {listener.LocalEndpoint}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            var session = new TdsSession(client, postgresConnectionString);
            new Thread(session.Run) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Every run begins with an empty schema dbo, made from the T-SQL file batch by batch.
    /// </summary>
    private static void RecreateSchema(string postgresConnectionString, string schemaSql)
    {
        using var connection = new NpgsqlConnection(postgresConnectionString);
        connection.Open();
        using (var command = new NpgsqlCommand("DROP SCHEMA IF EXISTS dbo CASCADE; CREATE SCHEMA dbo;", connection))
        {
            command.ExecuteNonQuery();
        }

        foreach (var batch in Regex.Split(schemaSql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            if (!string.IsNullOrWhiteSpace(batch))
            {
                using var command = new NpgsqlCommand(SqlTranslator.Translate(batch), connection);
                command.ExecuteNonQuery();
            }
        }
    }
}
