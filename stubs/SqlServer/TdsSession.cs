/*
 * Each client gets its own thread, which reads whole messages and answers each with one response
 * built in memory. Unlike SQL Server, every failure comes back as error number 50000 with severity
 * 16, whatever its cause, and result columns come back only as nullable nvarchar or int.
 */
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace ZENTATIX.Stubs;

/// <summary>
/// One client connection: PRELOGIN, LOGIN7, then SQL batches and sp_executesql calls, each run on
/// this connection's own PostgreSQL connection.
/// </summary>
internal sealed class TdsSession
{
    private const byte SqlBatchMessage = 0x01;
    private const byte RpcMessage = 0x03;
    private const byte Login7Message = 0x10;
    private const byte PreLoginMessage = 0x12;

    private const byte ColMetadataToken = 0x81;
    private const byte RowToken = 0xD1;
    private const byte EnvChangeToken = 0xE3;
    private const byte LoginAckToken = 0xAD;
    private const byte DoneToken = 0xFD;
    private const byte DoneProcToken = 0xFE;
    private const byte DoneInProcToken = 0xFF;

    private const byte IntNType = 0x26;
    private const byte BitNType = 0x68;
    private const byte DateTimeNType = 0x6F;
    private const byte NVarCharType = 0xE7;

    private const int DoneMore = 0x01;
    private const int DoneError = 0x02;
    private const int DoneCount = 0x10;
    private const int SelectCommand = 0xC1;
    private const ushort SpExecuteSqlProcId = 10;

    /// <summary>
    /// SQL_Latin1_General_CP1_CI_AS. The client needs a default collation to send nvarchar values.
    /// </summary>
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    private readonly TcpClient _client;
    private readonly string _postgresConnectionString;
    private NpgsqlConnection? _postgres;

    public TdsSession(TcpClient client, string postgresConnectionString)
    {
        _client = client;
        _postgresConnectionString = postgresConnectionString;
    }

    public void Run()
    {
        using var client = _client;
        using var stream = client.GetStream();
        try
        {
            while (true)
            {
                var (type, payload) = ReadMessage(stream);
                var response = new TdsWriter();
                try
                {
                    Respond(type, payload, response);
                }
                catch (Exception ex) when (ex is NpgsqlException or NotSupportedException or OverflowException)
                {
                    // What was written before the error is dropped, so the client never gets half a row.
                    response = new TdsWriter();
                    response.Error(ex is PostgresException postgresException ? postgresException.MessageText : ex.Message);
                    response.Done(DoneToken, DoneError, 0, 0);
                }

                response.Send(stream);
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException)
        {
            // The client has closed the connection.
        }
        finally
        {
            _postgres?.Dispose();
        }
    }

    private void Respond(byte type, byte[] payload, TdsWriter response)
    {
        switch (type)
        {
            case PreLoginMessage:
                // VERSION at offset 11 (6 bytes) and ENCRYPTION at 17 (1 byte: not supported).
                response.Bytes([0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02]);
                break;
            case Login7Message:
                Login(response);
                break;
            case SqlBatchMessage:
                // The SQL text follows ALL_HEADERS, whose first DWORD is its own total length.
                var headersLength = BitConverter.ToInt32(payload, 0);
                var sql = Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength);
                Execute(sql, [], response, DoneToken, DoneToken);
                break;
            case RpcMessage:
                ExecuteSql(payload, response);
                break;
            default:
                throw new NotSupportedException($"TDS message type 0x{type:X2} is not supported by the stand-in.");
        }
    }

    private static (byte Type, byte[] Payload) ReadMessage(Stream stream)
    {
        var payload = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[((header[2] << 8) | header[3]) - header.Length];
            stream.ReadExactly(body);
            payload.Write(body);
        }
        while ((header[1] & 0x01) == 0);

        return (header[0], payload.ToArray());
    }

    /// <summary>
    /// Any login is accepted: sign-in is not rebuilt.
    /// </summary>
    private void Login(TdsWriter response)
    {
        _postgres = new NpgsqlConnection(_postgresConnectionString);
        _postgres.Open();

        response.Byte(EnvChangeToken);
        response.LengthPrefixed(() =>
        {
            response.Byte(7);
            response.Byte((byte)Collation.Length);
            response.Bytes(Collation);
            response.Byte(0);
        });
        response.Byte(LoginAckToken);
        response.LengthPrefixed(() =>
        {
            response.Byte(1);
            // TDS 7.4, high byte first.
            response.Bytes([0x74, 0x00, 0x00, 0x04]);
            response.BVarChar("SQL Server stand-in");
            response.Bytes([16, 0, 0, 0]);
        });
        response.Done(DoneToken, 0, 0, 0);
    }

    /// <summary>
    /// sp_executesql: the statement, its parameter declarations (unused: each value carries its
    /// type), then the values by name.
    /// </summary>
    private void ExecuteSql(byte[] payload, TdsWriter response)
    {
        using var reader = new BinaryReader(new MemoryStream(payload));
        reader.BaseStream.Position = reader.ReadInt32();
        if (reader.ReadUInt16() != 0xFFFF || reader.ReadUInt16() != SpExecuteSqlProcId)
        {
            throw new NotSupportedException("Only sp_executesql is supported by the stand-in.");
        }

        reader.ReadUInt16();
        var sql = (string)ReadParameter(reader).Value!;
        ReadParameter(reader);
        var parameters = new List<NpgsqlParameter>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            parameters.Add(ReadParameter(reader));
        }

        Execute(sql, parameters.ToArray(), response, DoneInProcToken, DoneProcToken);
    }

    private static NpgsqlParameter ReadParameter(BinaryReader reader)
    {
        var parameter = new NpgsqlParameter { ParameterName = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2)) };
        reader.ReadByte();
        var type = reader.ReadByte();
        var isText = type == NVarCharType;
        int length;
        if (isText)
        {
            var maxLength = reader.ReadUInt16();
            reader.ReadBytes(Collation.Length);
            if (maxLength == 0xFFFF)
            {
                throw new NotSupportedException("nvarchar(max) parameters are not supported by the stand-in.");
            }

            length = reader.ReadUInt16();
        }
        else
        {
            reader.ReadByte();
            length = reader.ReadByte();
        }

        var isNull = length == (isText ? 0xFFFF : 0);
        parameter.NpgsqlDbType = type switch
        {
            IntNType => NpgsqlDbType.Integer,
            // T-SQL's bit is a number; the schema has it as smallint.
            BitNType => NpgsqlDbType.Smallint,
            DateTimeNType => NpgsqlDbType.Timestamp,
            NVarCharType => NpgsqlDbType.Text,
            _ => throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the stand-in.")
        };
        parameter.Value = isNull ? DBNull.Value : type switch
        {
            IntNType when length == 4 => (object)reader.ReadInt32(),
            BitNType => (short)reader.ReadByte(),
            // Days since 1900-01-01, then three-hundredths of a second since midnight.
            DateTimeNType when length == 8 => new DateTime(1900, 1, 1)
                .AddDays(reader.ReadInt32())
                .AddTicks(reader.ReadUInt32() * TimeSpan.TicksPerSecond / 300),
            NVarCharType => Encoding.Unicode.GetString(reader.ReadBytes(length)),
            _ => throw new NotSupportedException($"Parameter type 0x{type:X2} of length {length} is not supported by the stand-in.")
        };
        return parameter;
    }

    /// <summary>
    /// Each statement's rows come back as a result set with its row count; the final DONE carries
    /// the rows that INSERT, UPDATE and DELETE changed.
    /// </summary>
    private void Execute(string sql, NpgsqlParameter[] parameters, TdsWriter response, byte resultDoneToken, byte finalDoneToken)
    {
        using var command = new NpgsqlCommand(SqlTranslator.Translate(sql), _postgres);
        command.Parameters.AddRange(parameters);
        using var reader = command.ExecuteReader();
        var names = SqlTranslator.GetNamesAsWritten(sql);
        do
        {
            if (reader.FieldCount > 0)
            {
                WriteResultSet(reader, names, response, resultDoneToken);
            }
        }
        while (reader.NextResult());

        var changed = reader.RecordsAffected;
        response.Done(finalDoneToken, changed >= 0 ? DoneCount : 0, 0, Math.Max(changed, 0));
    }

    private static void WriteResultSet(NpgsqlDataReader reader, Dictionary<string, string> names, TdsWriter response, byte doneToken)
    {
        var isText = new bool[reader.FieldCount];
        response.Byte(ColMetadataToken);
        response.UShort(reader.FieldCount);
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var type = reader.GetFieldType(i);
            isText[i] = type == typeof(string);
            response.Int(0);
            // Every column is flagged nullable whatever it really allows, whereas SQL Server
            // reports each column's own nullability.
            response.UShort(0x0001);
            if (isText[i])
            {
                response.Byte(NVarCharType);
                // Text columns are always declared with 8000 bytes as their maximum, whereas SQL
                // Server reports each column's declared length.
                response.UShort(8000);
                response.Bytes(Collation);
            }
            else if (type == typeof(int) || type == typeof(long) || type == typeof(short))
            {
                // COUNT and SUM give bigint in PostgreSQL and int in T-SQL.
                response.Byte(IntNType);
                response.Byte(4);
            }
            else
            {
                throw new NotSupportedException($"Column type {reader.GetDataTypeName(i)} is not supported by the stand-in.");
            }

            response.BVarChar(names.GetValueOrDefault(reader.GetName(i), reader.GetName(i)));
        }

        var rowCount = 0;
        while (reader.Read())
        {
            response.Byte(RowToken);
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (isText[i] && reader.IsDBNull(i))
                {
                    response.UShort(0xFFFF);
                }
                else if (isText[i])
                {
                    var text = Encoding.Unicode.GetBytes(reader.GetString(i));
                    response.UShort(text.Length);
                    response.Bytes(text);
                }
                else if (reader.IsDBNull(i))
                {
                    response.Byte(0);
                }
                else
                {
                    response.Byte(4);
                    response.Int(Convert.ToInt32(reader.GetValue(i)));
                }
            }

            rowCount++;
        }

        response.Done(doneToken, DoneMore | DoneCount, SelectCommand, rowCount);
    }
}
