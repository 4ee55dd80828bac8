/*
 * Reads and writes instrument rows in dbo.EKZ, finds other open documents that already hold the
 * same instruments, and clears or rewrites the verification data of a dbo.EKZMK card row. Every
 * helper except CreateConnection takes the caller's SqlConnection and SqlTransaction, so all its
 * statements join one unit of work that the caller commits or rolls back. Each statement gets its
 * timeout from the shared SqlServerConnectionFactory options. Most database helpers have a
 * synchronous form and an async form with the same SQL, filters and result rules; the async ones
 * go through SqlAsync and take an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;

namespace ZENTATIX
{
    internal sealed partial class PsvDataService
    {
        /// <summary>
        /// Looks up an instrument by type size, customer and serial number and returns its IDEKZ,
        /// or null when no row matches.
        /// </summary>
        private static int? FindExistingInstrumentId(
    SqlConnection connection,
    SqlTransaction transaction,
    int typeSizeId,
    int customerId,
    string serialNumber)
        {
            // ISNULL makes a NULL IsDeleted count as not deleted. If several live rows share the
            // same type size, customer and trimmed serial, ORDER BY IDEKZ DESC with TOP (1)
            // returns the highest id.
            const string sql = @"
SELECT TOP (1) z.IDEKZ
FROM dbo.EKZ z
WHERE z.IDTPRZ = @TypeSizeId
  AND z.IDFRPDV = @CustomerId
  AND LTRIM(RTRIM(z.NNZV)) = @SerialNumber
  AND ISNULL(z.IsDeleted, 0) = 0
ORDER BY z.IDEKZ DESC;";

            using (var command = new SqlCommand(sql, connection, transaction))
            {
                // Every command in this file reads its timeout from the same shared options, so
                // one setting controls all of them.
                command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                command.Parameters.Add("@TypeSizeId", SqlDbType.Int).Value = typeSizeId;
                command.Parameters.Add("@CustomerId", SqlDbType.Int).Value = customerId;
                command.Parameters.Add("@SerialNumber", SqlDbType.NVarChar, 30).Value = serialNumber;

                object result = command.ExecuteScalar();
                // ExecuteScalar gives null when the query returns no row; DBNull is checked as
                // well so either case maps to null instead of failing in Convert.
                return result == null || result == DBNull.Value ? null : (int?)Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Adds a new live dbo.EKZ row with KLSIPR set to 1 and a fresh GUID, and returns the
        /// identity value the database generated for it.
        /// </summary>
        private static int InsertInstrument(
    SqlConnection connection,
    SqlTransaction transaction,
    int typeSizeId,
    int customerId,
    string serialNumber)
        {
            // SCOPE_IDENTITY runs in the same batch as the INSERT, so it returns the identity from
            // this statement's scope and not one produced in another scope. The CAST makes the
            // scalar an int.
            const string insertSql = @"
INSERT INTO dbo.EKZ
(
    IDTPRZ,
    IDFRPDV,
    KLSIPR,
    NNZV,
    GUIDEKZ,
    IsDeleted
)
VALUES
(
    @TypeSizeId,
    @CustomerId,
    @Klsipr,
    @SerialNumber,
    @GuidEkz,
    0
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

            using (var command = new SqlCommand(insertSql, connection, transaction))
            {
                command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                command.Parameters.Add("@TypeSizeId", SqlDbType.Int).Value = typeSizeId;
                command.Parameters.Add("@CustomerId", SqlDbType.Int).Value = customerId;
                command.Parameters.Add("@Klsipr", SqlDbType.Int).Value = 1;
                command.Parameters.Add("@SerialNumber", SqlDbType.NVarChar, 30).Value = serialNumber;
                command.Parameters.Add("@GuidEkz", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                // The scalar read here is the single value from the trailing SELECT, not a row
                // count.
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Turns a list of conflicts into one Russian message for the user. It names at most five
        /// instrument-to-document pairs and adds a count of the rest.
        /// </summary>
        private static string BuildOpenDocumentConflictMessage(IEnumerable<OpenDocumentConflictInfo> conflicts)
        {
            // A null input becomes an empty list, and null items are dropped. Duplicates are
            // merged on the key "document|typeSize|serial", ignoring case, and the first one is
            // kept. The rest are sorted by serial and then by document number. For example,
            // entries (D1,12,"a7") and (d1,12,"A7") share one key, so only the first remains.
            var normalizedConflicts = conflicts == null
                ? new List<OpenDocumentConflictInfo>()
                : conflicts
                    .Where(delegate (OpenDocumentConflictInfo conflict) { return conflict != null; })
                    .GroupBy(delegate (OpenDocumentConflictInfo conflict)
                    {
                        return string.Format(
                            "{0}|{1}|{2}",
                            conflict.DocumentNumber ?? string.Empty,
                            conflict.TypeSizeId,
                            conflict.SerialNumber ?? string.Empty);
                    }, StringComparer.OrdinalIgnoreCase)
                    .Select(delegate (IGrouping<string, OpenDocumentConflictInfo> group) { return group.First(); })
                    .OrderBy(delegate (OpenDocumentConflictInfo conflict) { return conflict.SerialNumber ?? string.Empty; })
                    .ThenBy(delegate (OpenDocumentConflictInfo conflict) { return conflict.DocumentNumber ?? string.Empty; })
                    .ToList();

            // This branch is taken for null input, an empty list or a list of only nulls. It
            // returns a fixed singular message that names no serial or document.
            if (normalizedConflicts.Count == 0)
            {
                return "Прибор уже находится в другой открытой ПСВ этого заказчика.";
            }

            // Each shown entry reads "зав. № serial -> document", and at most five entries are
            // shown.
            var previewItems = normalizedConflicts
                .Take(5)
                .Select(delegate (OpenDocumentConflictInfo conflict)
                {
                    return string.Format("зав. № {0} -> {1}", conflict.SerialNumber, conflict.DocumentNumber);
                })
                .ToList();

            // With 7 normalized conflicts, 5 are shown and the suffix reads " Еще конфликтов: 2.";
            // with 5 or fewer the suffix is empty.
            string suffix = normalizedConflicts.Count > previewItems.Count
                ? string.Format(" Еще конфликтов: {0}.", normalizedConflicts.Count - previewItems.Count)
                : string.Empty;

            // The shown entries are joined with "; " and followed by a period, and then the
            // suffix, if any, is appended.
            return string.Format(
                "Приборы уже находятся в других открытых ПСВ этого заказчика: {0}.{1}",
                string.Join("; ", previewItems),
                suffix);
        }

        /// <summary>
        /// Finds open documents, other than the current one, that already contain an instrument
        /// with the same customer, type size and serial as any candidate line. It runs one query
        /// per distinct candidate and then merges and sorts all the hits.
        /// </summary>
        private static List<OpenDocumentConflictInfo> LoadOpenDocumentConflicts(
            SqlConnection connection,
            SqlTransaction transaction,
            int customerId,
            string currentDocumentNumber,
            IEnumerable<PsvDocumentLine> candidateLines)
        {
            // Only lines with a positive TypeSizeId and a non-blank SerialNumber are checked.
            // Lines with equal OpenDocumentConflictKey values, compared without case, are queried
            // once, using the first such line.
            var candidates = candidateLines == null
                ? new List<PsvDocumentLine>()
                : candidateLines
                    .Where(delegate (PsvDocumentLine line)
                    {
                        return line != null &&
                               line.TypeSizeId > 0 &&
                               !string.IsNullOrWhiteSpace(line.SerialNumber);
                    })
                    .GroupBy(delegate (PsvDocumentLine line) { return line.OpenDocumentConflictKey; }, StringComparer.OrdinalIgnoreCase)
                    .Select(delegate (IGrouping<string, PsvDocumentLine> group) { return group.First(); })
                    .ToList();

            // Returns without touching the database when there is no valid customer or nothing to
            // check.
            if (customerId <= 0 || candidates.Count == 0)
            {
                return new List<OpenDocumentConflictInfo>();
            }

            var conflicts = new List<OpenDocumentConflictInfo>();

            foreach (PsvDocumentLine candidateLine in candidates)
            {
                // A document number counts as active when it is non-blank after trimming and no
                // EKZMK row carrying it has a DTVDM value, because MAX ignores NULLs and gives
                // NULL only when every value is NULL. An empty @CurrentDocumentNumber turns off
                // the exclusion of the current document. DISTINCT removes repeats when one
                // document has several matching EKZMK rows.
                const string sql = @"
WITH ActiveDocuments AS
(
    SELECT m.NNZVPV
    FROM dbo.EKZMK m
    WHERE NULLIF(LTRIM(RTRIM(m.NNZVPV)), N'') IS NOT NULL
    GROUP BY m.NNZVPV
    HAVING MAX(m.DTVDM) IS NULL
)
SELECT DISTINCT
    m.NNZVPV AS DocumentNumber,
    z.IDTPRZ AS TypeSizeId,
    LTRIM(RTRIM(z.NNZV)) AS SerialNumber
FROM ActiveDocuments activeDocuments
JOIN dbo.EKZMK m ON m.NNZVPV = activeDocuments.NNZVPV
JOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ
WHERE z.IDFRPDV = @CustomerId
  AND z.IDTPRZ = @TypeSizeId
  AND LTRIM(RTRIM(z.NNZV)) = @SerialNumber
  AND (@CurrentDocumentNumber = N'' OR m.NNZVPV <> @CurrentDocumentNumber)
ORDER BY m.NNZVPV;";

                using (var command = new SqlCommand(sql, connection, transaction))
                {
                    command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                    command.Parameters.Add("@CustomerId", SqlDbType.Int).Value = customerId;
                    command.Parameters.Add("@TypeSizeId", SqlDbType.Int).Value = candidateLine.TypeSizeId;
                    // The serial is trimmed because the SQL compares it with the trimmed NNZV.
                    // SerialNumber cannot be null here, since the filter above dropped blank
                    // serials.
                    command.Parameters.Add("@SerialNumber", SqlDbType.NVarChar, 30).Value = candidateLine.SerialNumber.Trim();
                    // A null current document number becomes an empty string, which the SQL reads
                    // as "exclude nothing".
                    command.Parameters.Add("@CurrentDocumentNumber", SqlDbType.NVarChar, 60).Value =
                        currentDocumentNumber ?? string.Empty;

                    // Each row is read into a conflict through the GetString and GetInt32 helpers,
                    // by column alias. Results from all candidates build up in one list.
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            conflicts.Add(new OpenDocumentConflictInfo
                            {
                                DocumentNumber = GetString(reader, "DocumentNumber"),
                                TypeSizeId = GetInt32(reader, "TypeSizeId"),
                                SerialNumber = GetString(reader, "SerialNumber")
                            });
                        }
                    }
                }
            }

            // Hits from separate per-candidate queries are merged on the same
            // document|typeSize|serial key, ignoring case, and sorted by serial and then document,
            // the same way BuildOpenDocumentConflictMessage does.
            return conflicts
                .GroupBy(delegate (OpenDocumentConflictInfo conflict)
                {
                    return string.Format(
                        "{0}|{1}|{2}",
                        conflict.DocumentNumber ?? string.Empty,
                        conflict.TypeSizeId,
                        conflict.SerialNumber ?? string.Empty);
                }, StringComparer.OrdinalIgnoreCase)
                .Select(delegate (IGrouping<string, OpenDocumentConflictInfo> group) { return group.First(); })
                .OrderBy(delegate (OpenDocumentConflictInfo conflict) { return conflict.SerialNumber ?? string.Empty; })
                .ThenBy(delegate (OpenDocumentConflictInfo conflict) { return conflict.DocumentNumber ?? string.Empty; })
                .ToList();
        }

        /// <summary>
        /// Async twin of LoadOpenDocumentConflicts with the same filter, SQL and merge. The
        /// per-candidate queries are awaited one after another, not in parallel, because they share
        /// one connection and transaction. The token is passed to every query.
        /// </summary>
        private static async System.Threading.Tasks.Task<List<OpenDocumentConflictInfo>> LoadOpenDocumentConflictsAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            int customerId,
            string currentDocumentNumber,
            IEnumerable<PsvDocumentLine> candidateLines,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            var normalizedCandidates = candidateLines == null
                ? new List<PsvDocumentLine>()
                : candidateLines
                    .Where(delegate (PsvDocumentLine line)
                    {
                        return line != null &&
                               line.TypeSizeId > 0 &&
                               !string.IsNullOrWhiteSpace(line.SerialNumber);
                    })
                    .GroupBy(delegate (PsvDocumentLine line) { return line.OpenDocumentConflictKey; }, StringComparer.OrdinalIgnoreCase)
                    .Select(delegate (IGrouping<string, PsvDocumentLine> group) { return group.First(); })
                    .ToList();

            // Like the synchronous version, it returns without querying when the customer is
            // invalid or there are no candidates.
            if (customerId <= 0 || normalizedCandidates.Count == 0)
            {
                return new List<OpenDocumentConflictInfo>();
            }

            var conflicts = new List<OpenDocumentConflictInfo>();

            foreach (PsvDocumentLine candidateLine in normalizedCandidates)
            {
                const string sql = @"
WITH ActiveDocuments AS
(
    SELECT m.NNZVPV
    FROM dbo.EKZMK m
    WHERE NULLIF(LTRIM(RTRIM(m.NNZVPV)), N'') IS NOT NULL
    GROUP BY m.NNZVPV
    HAVING MAX(m.DTVDM) IS NULL
)
SELECT DISTINCT
    m.NNZVPV AS DocumentNumber,
    z.IDTPRZ AS TypeSizeId,
    LTRIM(RTRIM(z.NNZV)) AS SerialNumber
FROM ActiveDocuments activeDocuments
JOIN dbo.EKZMK m ON m.NNZVPV = activeDocuments.NNZVPV
JOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ
WHERE z.IDFRPDV = @CustomerId
  AND z.IDTPRZ = @TypeSizeId
  AND LTRIM(RTRIM(z.NNZV)) = @SerialNumber
  AND (@CurrentDocumentNumber = N'' OR m.NNZVPV <> @CurrentDocumentNumber)
ORDER BY m.NNZVPV;";

                // QueryAsync gets a row mapper and a command setup delegate. The setup delegate
                // captures the current loop's candidateLine for its parameters.
                var candidateConflicts = await SqlAsync.QueryAsync(
                    connection,
                    transaction,
                    sql,
                    delegate (SqlDataReader reader)
                    {
                        return new OpenDocumentConflictInfo
                        {
                            DocumentNumber = GetString(reader, "DocumentNumber"),
                            TypeSizeId = GetInt32(reader, "TypeSizeId"),
                            SerialNumber = GetString(reader, "SerialNumber")
                        };
                    },
                    delegate (SqlCommand command)
                    {
                        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                        command.Parameters.Add("@CustomerId", SqlDbType.Int).Value = customerId;
                        command.Parameters.Add("@TypeSizeId", SqlDbType.Int).Value = candidateLine.TypeSizeId;
                        command.Parameters.Add("@SerialNumber", SqlDbType.NVarChar, 30).Value = candidateLine.SerialNumber.Trim();
                        command.Parameters.Add("@CurrentDocumentNumber", SqlDbType.NVarChar, 60).Value =
                            currentDocumentNumber ?? string.Empty;
                    },
                    cancellationToken).ConfigureAwait(false);

                // Each candidate's rows are added only after its query has finished, so a
                // cancellation partway through the loop produces no partial result.
                conflicts.AddRange(candidateConflicts);
            }

            // The final merge and sort are the same as in the synchronous version, so both forms
            // return equal lists for equal data.
            return conflicts
                .GroupBy(delegate (OpenDocumentConflictInfo conflict)
                {
                    return string.Format(
                        "{0}|{1}|{2}",
                        conflict.DocumentNumber ?? string.Empty,
                        conflict.TypeSizeId,
                        conflict.SerialNumber ?? string.Empty);
                }, StringComparer.OrdinalIgnoreCase)
                .Select(delegate (IGrouping<string, OpenDocumentConflictInfo> group) { return group.First(); })
                .OrderBy(delegate (OpenDocumentConflictInfo conflict) { return conflict.SerialNumber ?? string.Empty; })
                .ThenBy(delegate (OpenDocumentConflictInfo conflict) { return conflict.DocumentNumber ?? string.Empty; })
                .ToList();
        }

        /// <summary>
        /// Returns whatever connection the shared SqlServerConnectionFactory creates; this method
        /// adds no settings of its own.
        /// </summary>
        private static SqlConnection CreateConnection()
        {
            return SqlServerConnectionFactory.Current.CreateConnection();
        }

        /// <summary>
        /// Sets IDPRSN, NNNKL, GDN, DTMKFK and PRCHNPGDN to NULL on one EKZMK row, found by
        /// IDEKZMK. It throws when no row has that id and leaves any rollback to the caller.
        /// </summary>
        private static void ClearLineVerificationCore(
    SqlConnection connection,
    SqlTransaction transaction,
    int cardId)
        {
            // @@ROWCOUNT must come right after the UPDATE in the same batch. Another statement
            // placed between them would change the count this method checks.
            const string sql = @"
UPDATE dbo.EKZMK
SET IDPRSN = NULL,
    NNNKL = NULL,
    GDN = NULL,
    DTMKFK = NULL,
    PRCHNPGDN = NULL
WHERE IDEKZMK = @CardId;

SELECT @@ROWCOUNT;";

            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;

                int affectedRowCount = Convert.ToInt32(command.ExecuteScalar());
                // A zero count means the id matched no row; the Russian message says the EKZMK row
                // for changing the verification result was not found. Setting columns that are
                // already NULL still counts the row, so re-clearing does not throw.
                if (affectedRowCount == 0)
                {
                    throw new InvalidOperationException("Строка EKZMK для изменения результата поверки не найдена.");
                }
            }
        }

        /// <summary>
        /// Async twin of ClearLineVerificationCore with the same SQL and the same not-found rule.
        /// It reads the row count through ExecuteScalarAsync&lt;int&gt;.
        /// </summary>
        private static async System.Threading.Tasks.Task ClearLineVerificationCoreAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            int cardId,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            const string sql = @"
UPDATE dbo.EKZMK
SET IDPRSN = NULL,
    NNNKL = NULL,
    GDN = NULL,
    DTMKFK = NULL,
    PRCHNPGDN = NULL
WHERE IDEKZMK = @CardId;

SELECT @@ROWCOUNT;";

            int affectedRowCount = await SqlAsync.ExecuteScalarAsync<int>(
                connection,
                transaction,
                sql,
                delegate (SqlCommand command)
                {
                    command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                    command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
                },
                cancellationToken).ConfigureAwait(false);

            if (affectedRowCount == 0)
            {
                throw new InvalidOperationException("Строка EKZMK для изменения результата поверки не найдена.");
            }
        }

        /// <summary>
        /// Deletes the DMS rows linked to this card whose link type and form pass the fixed id
        /// filters in the joins. It does not check how many rows were removed, so a card with no
        /// such rows is not an error.
        /// </summary>
        private static void DeleteVerificationDocuments(SqlConnection connection, SqlTransaction transaction, int cardId)
        {
            const string sql = @"
DELETE d
FROM dbo.DMS d
JOIN dbo.VDODVDD vdd ON vdd.IDVDODVDD = d.IDVDODVDD
JOIN dbo.FRDMS frdms ON frdms.IDFRDMS = d.IDFRDMS
JOIN dbo.SPVDD spvdd ON spvdd.IDSPVDD = frdms.IDSPVDD
WHERE d.IDOD = @CardId
  AND vdd.IDSPVDOD = 2
  AND spvdd.IDSPVDD IN (2, 6, 8);";

            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Async twin with the same SQL. It returns the SqlAsync task directly without awaiting it,
        /// so the caller awaits it and sees any failure.
        /// </summary>
        private static System.Threading.Tasks.Task DeleteVerificationDocumentsAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            int cardId,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            const string sql = @"
DELETE d
FROM dbo.DMS d
JOIN dbo.VDODVDD vdd ON vdd.IDVDODVDD = d.IDVDODVDD
JOIN dbo.FRDMS frdms ON frdms.IDFRDMS = d.IDFRDMS
JOIN dbo.SPVDD spvdd ON spvdd.IDSPVDD = frdms.IDSPVDD
WHERE d.IDOD = @CardId
  AND vdd.IDSPVDOD = 2
  AND spvdd.IDSPVDD IN (2, 6, 8);";

            return SqlAsync.ExecuteNonQueryAsync(
                connection,
                transaction,
                sql,
                delegate (SqlCommand command)
                {
                    command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                    command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
                },
                cancellationToken);
        }

        /// <summary>
        /// Inserts one DMS row that links a document number and date to the card. PTTXDMS is always
        /// NULL and each row gets a new GUID. The number is trimmed before binding, so a null
        /// documentNumber throws NullReferenceException before any SQL runs. SqlDbType.DateTime
        /// makes SQL Server reject dates earlier than the year 1753.
        /// </summary>
        private static void InsertVerificationDocument(
    SqlConnection connection,
    SqlTransaction transaction,
    int cardId,
    int linkTypeId,
    int formId,
    string documentNumber,
    DateTime documentDate)
        {
            const string sql = @"
INSERT INTO dbo.DMS
(
    IDOD,
    IDVDODVDD,
    IDFRDMS,
    NND,
    DTD,
    PTTXDMS,
    GUIDDMS
)
VALUES
(
    @CardId,
    @LinkTypeId,
    @FormId,
    @DocumentNumber,
    @DocumentDate,
    NULL,
    @Guid
);";

            using (var command = new SqlCommand(sql, connection, transaction))
            {
                command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
                command.Parameters.Add("@LinkTypeId", SqlDbType.Int).Value = linkTypeId;
                command.Parameters.Add("@FormId", SqlDbType.Int).Value = formId;
                command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber.Trim();
                command.Parameters.Add("@DocumentDate", SqlDbType.DateTime).Value = documentDate;
                command.Parameters.Add("@Guid", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Async twin with the same SQL and parameters. Because Trim runs inside the setup
        /// delegate, a null documentNumber fails only when SqlAsync builds the command, not when
        /// this method is called.
        /// </summary>
        private static System.Threading.Tasks.Task InsertVerificationDocumentAsync(
            SqlConnection connection,
            SqlTransaction transaction,
            int cardId,
            int linkTypeId,
            int formId,
            string documentNumber,
            DateTime documentDate,
            System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
        {
            const string sql = @"
INSERT INTO dbo.DMS
(
    IDOD,
    IDVDODVDD,
    IDFRDMS,
    NND,
    DTD,
    PTTXDMS,
    GUIDDMS
)
VALUES
(
    @CardId,
    @LinkTypeId,
    @FormId,
    @DocumentNumber,
    @DocumentDate,
    NULL,
    @Guid
);";

            return SqlAsync.ExecuteNonQueryAsync(
                connection,
                transaction,
                sql,
                delegate (SqlCommand command)
                {
                    command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                    command.Parameters.Add("@CardId", SqlDbType.Int).Value = cardId;
                    command.Parameters.Add("@LinkTypeId", SqlDbType.Int).Value = linkTypeId;
                    command.Parameters.Add("@FormId", SqlDbType.Int).Value = formId;
                    command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber.Trim();
                    command.Parameters.Add("@DocumentDate", SqlDbType.DateTime).Value = documentDate;
                    command.Parameters.Add("@Guid", SqlDbType.UniqueIdentifier).Value = Guid.NewGuid();
                },
                cancellationToken);
        }
    }
}
