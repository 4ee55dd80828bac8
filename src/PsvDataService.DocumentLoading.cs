/*
 * Reads verification-document data from SQL Server in sync and async pairs that run the same SQL.
 * Document summaries come from grouping EKZMK rows by NNZVPV, taking either open documents, where
 * no line has an issue date, or documents whose latest issue date falls in the current calendar
 * year. A second query on the same connection then builds each document's serial numbers into one
 * comma-separated text, which is attached to the matching summary. The line loaders fetch every
 * EKZMK row of one document number, with its instrument, type, verifier and newest linked
 * document. All results are new objects flagged as already stored, not drafts or pending inserts.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using SqlAsync = ZENTATIX.Infrastructure.SqlAsync;
using ZENTATIX.Infrastructure;

namespace ZENTATIX
{
    internal sealed partial class PsvDataService
    {
        /// <summary>
        /// Returns one summary per distinct non-blank NNZVPV value. When
        /// loadClosedDocumentsForCurrentYear is true, it returns documents whose latest issue date
        /// is in this calendar year, newest issue first. Otherwise it returns documents where no
        /// line has an issue date, newest acceptance first. Ties are broken by document number,
        /// descending. The connection is opened here and reused by LoadDocumentSerialNumbers, so
        /// the serial-number filter must keep matching the HAVING clause built below.
        /// </summary>
        public IReadOnlyList<PsvDocumentSummary> LoadDocuments(bool loadClosedDocumentsForCurrentYear)
        {
            // Rows whose NNZVPV is null, empty or only spaces are dropped before grouping, because
            // NULLIF turns the trimmed empty string into NULL. CustomerId and CustomerName are
            // filled only when the lines name exactly one distinct IDFRPDV. For example, owners 5,
            // 5 and 7 give a distinct count of 2, so the result is NULL and N''. Because COUNT
            // DISTINCT ignores NULLs, lines with no owner at all also give NULL and N''.
            // PassedCount and FailedCount only count GDN values of 1 and 0, so a line with NULL
            // GDN is in ItemCount but in neither of them.
            var sql =
                "\nSELECT\n    m.NNZVPV AS DocumentNumber,\n    MAX(m.DTPRM) AS AcceptedOn,\n    MAX(m.DTVDM) AS IssuedOn,\n    MIN(dep.NMFRPD) AS DepartmentName,\n    CASE WHEN COUNT(DISTINCT z.IDFRPDV) = 1 THEN MIN(z.IDFRPDV) ELSE NULL END AS CustomerId,\n    CASE WHEN COUNT(DISTINCT z.IDFRPDV) = 1 THEN MIN(ownerOrg.NMFRPD) ELSE N'' END AS CustomerName,\n    COUNT(*) AS ItemCount,\n    SUM(CASE WHEN m.DTVDM IS NOT NULL THEN 1 ELSE 0 END) AS IssuedCount,\n    SUM(CASE WHEN m.GDN = 1 THEN 1 ELSE 0 END) AS PassedCount,\n    SUM(CASE WHEN m.GDN = 0 THEN 1 ELSE 0 END) AS FailedCount" +
                "\nFROM dbo.EKZMK m\nJOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ\nLEFT JOIN dbo.FRPD dep ON dep.IDFRPD = m.IDFRPD\nLEFT JOIN dbo.FRPD ownerOrg ON ownerOrg.IDFRPD = z.IDFRPDV\nWHERE NULLIF(LTRIM(RTRIM(m.NNZVPV)), N'') IS NOT NULL\nGROUP BY m.NNZVPV\nHAVING " +
                (loadClosedDocumentsForCurrentYear ? "MAX(m.DTVDM) >= @IssuedFrom AND MAX(m.DTVDM) < @IssuedTo" : "MAX(m.DTVDM) IS NULL") +
                "\nORDER BY " +
                (loadClosedDocumentsForCurrentYear ? "MAX(m.DTVDM) DESC" : "MAX(m.DTPRM) DESC") +
                ", m.NNZVPV DESC;";

            var documents = new List<PsvDocumentSummary>();
            // The closed-document window is half-open, from January 1 of today's year up to but
            // not including January 1 of the next year. A document whose latest issue date is at
            // any time on December 31 is still inside it. The same two bounds are passed on to the
            // serial-number query so both queries select the same documents.
            var today = DateTime.Today;
            var currentYearStart = new DateTime(today.Year, 1, 1);
            var nextYearStart = currentYearStart.AddYears(1);

            using var connection = CreateConnection();
            using var command = new SqlCommand(sql, connection);
            // Only the closed-document HAVING clause contains @IssuedFrom and @IssuedTo. The
            // open-document text has no placeholders, so no parameters are added for it.
            if (loadClosedDocumentsForCurrentYear)
            {
                command.Parameters.Add("@IssuedFrom", SqlDbType.DateTime).Value = currentYearStart;
                command.Parameters.Add("@IssuedTo", SqlDbType.DateTime).Value = nextYearStart;
            }

            connection.Open();
            // The timeout is read from the shared connection factory's options and assigned
            // directly here. The async path sets it through ConfigureCommandTimeout instead.
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            // The reader is disposed at the end of this block, before the serial-number command
            // runs on the same connection. ADO.NET permits only one open reader per connection
            // unless multiple active result sets are enabled, so moving the next call inside this
            // block would fail.
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var documentNumber = GetString(reader, "DocumentNumber");
                    // The document number doubles as DocumentKey. Rows read from the database are
                    // marked as not drafts.
                    documents.Add(new PsvDocumentSummary
                    {
                        DocumentKey = documentNumber,
                        DocumentNumber = documentNumber,
                        AcceptedOn = GetNullableDateTime(reader, "AcceptedOn"),
                        IssuedOn = GetNullableDateTime(reader, "IssuedOn"),
                        DepartmentName = GetString(reader, "DepartmentName"),
                        CustomerId = GetNullableInt32(reader, "CustomerId"),
                        CustomerName = GetString(reader, "CustomerName"),
                        ItemCount = GetInt32(reader, "ItemCount"),
                        IssuedCount = GetInt32(reader, "IssuedCount"),
                        PassedCount = GetInt32(reader, "PassedCount"),
                        FailedCount = GetInt32(reader, "FailedCount"),
                        IsDraft = false
                    });
                }
            }

            // A second round trip gathers serial numbers for the same filtered set of documents.
            // Its result maps each document number to text such as "A1, B2".
            var serialNumbersByDocument = LoadDocumentSerialNumbers(connection, loadClosedDocumentsForCurrentYear, currentYearStart, nextYearStart);
            foreach (var document in documents)
            {
                // The lookup ignores case. A document with no non-blank serial numbers gets no
                // entry, and its SerialNumbersText is left unchanged.
                if (serialNumbersByDocument.TryGetValue(document.DocumentNumber, out var serialNumbersText))
                {
                    document.SerialNumbersText = serialNumbersText;
                }
            }

            return documents;
        }

        /// <summary>
        /// Async twin of LoadDocuments with identical SQL, filter, ordering and mapping. The
        /// cancellation token flows into opening, executing, every read and the serial-number
        /// query. ConfigureAwait(false) lets continuations run without the caller's synchronization
        /// context.
        /// </summary>
        public async Task<IReadOnlyList<PsvDocumentSummary>> LoadDocumentsAsync(bool loadClosedDocumentsForCurrentYear, CancellationToken cancellationToken = default)
        {
            var sql =
                "\nSELECT\n    m.NNZVPV AS DocumentNumber,\n    MAX(m.DTPRM) AS AcceptedOn,\n    MAX(m.DTVDM) AS IssuedOn,\n    MIN(dep.NMFRPD) AS DepartmentName,\n    CASE WHEN COUNT(DISTINCT z.IDFRPDV) = 1 THEN MIN(z.IDFRPDV) ELSE NULL END AS CustomerId,\n    CASE WHEN COUNT(DISTINCT z.IDFRPDV) = 1 THEN MIN(ownerOrg.NMFRPD) ELSE N'' END AS CustomerName,\n    COUNT(*) AS ItemCount,\n    SUM(CASE WHEN m.DTVDM IS NOT NULL THEN 1 ELSE 0 END) AS IssuedCount,\n    SUM(CASE WHEN m.GDN = 1 THEN 1 ELSE 0 END) AS PassedCount,\n    SUM(CASE WHEN m.GDN = 0 THEN 1 ELSE 0 END) AS FailedCount" +
                "\nFROM dbo.EKZMK m\nJOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ\nLEFT JOIN dbo.FRPD dep ON dep.IDFRPD = m.IDFRPD\nLEFT JOIN dbo.FRPD ownerOrg ON ownerOrg.IDFRPD = z.IDFRPDV\nWHERE NULLIF(LTRIM(RTRIM(m.NNZVPV)), N'') IS NOT NULL\nGROUP BY m.NNZVPV\nHAVING " +
                (loadClosedDocumentsForCurrentYear ? "MAX(m.DTVDM) >= @IssuedFrom AND MAX(m.DTVDM) < @IssuedTo" : "MAX(m.DTVDM) IS NULL") +
                "\nORDER BY " +
                (loadClosedDocumentsForCurrentYear ? "MAX(m.DTVDM) DESC" : "MAX(m.DTPRM) DESC") +
                ", m.NNZVPV DESC;";

            var today = DateTime.Today;
            var currentYearStart = new DateTime(today.Year, 1, 1);
            var nextYearStart = currentYearStart.AddYears(1);

            var documents = new List<PsvDocumentSummary>();
            // The factory hands back an already opened connection, so there is no explicit Open
            // call here. The connection is shared with the serial-number query below and disposed
            // when the method ends.
            await using var connection = await SqlServerConnectionFactory.Current.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var command = new SqlCommand(sql, connection);
            ConfigureCommandTimeout(command);
            if (loadClosedDocumentsForCurrentYear)
            {
                command.Parameters.Add("@IssuedFrom", SqlDbType.DateTime).Value = currentYearStart;
                command.Parameters.Add("@IssuedTo", SqlDbType.DateTime).Value = nextYearStart;
            }

            // As in the sync path, the reader is disposed at the end of this block, before the
            // second command reuses the connection.
            await using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var documentNumber = GetString(reader, "DocumentNumber");
                    documents.Add(new PsvDocumentSummary
                    {
                        DocumentKey = documentNumber,
                        DocumentNumber = documentNumber,
                        AcceptedOn = GetNullableDateTime(reader, "AcceptedOn"),
                        IssuedOn = GetNullableDateTime(reader, "IssuedOn"),
                        DepartmentName = GetString(reader, "DepartmentName"),
                        CustomerId = GetNullableInt32(reader, "CustomerId"),
                        CustomerName = GetString(reader, "CustomerName"),
                        ItemCount = GetInt32(reader, "ItemCount"),
                        IssuedCount = GetInt32(reader, "IssuedCount"),
                        PassedCount = GetInt32(reader, "PassedCount"),
                        FailedCount = GetInt32(reader, "FailedCount"),
                        IsDraft = false
                    });
                }
            }

            // Serial numbers are merged in the same way as in LoadDocuments, keyed
            // case-insensitively by document number.
            var serialNumbersByDocument = await LoadDocumentSerialNumbersAsync(
                connection,
                loadClosedDocumentsForCurrentYear,
                currentYearStart,
                nextYearStart,
                cancellationToken).ConfigureAwait(false);
            foreach (var document in documents)
            {
                if (serialNumbersByDocument.TryGetValue(document.DocumentNumber, out var serialNumbersText))
                {
                    document.SerialNumbersText = serialNumbersText;
                }
            }

            return documents;
        }

        /// <summary>
        /// Builds a map from document number to the sorted, de-duplicated, comma-joined serial
        /// numbers of its instruments. It runs on a connection the caller has already opened and
        /// that has no other open reader. The date bounds are used only when
        /// loadClosedDocumentsForCurrentYear is true.
        /// </summary>
        private Dictionary<string, string> LoadDocumentSerialNumbers(
            SqlConnection connection,
            bool loadClosedDocumentsForCurrentYear,
            DateTime currentYearStart,
            DateTime nextYearStart)
        {
            // The CTE repeats the document filter and HAVING clause from LoadDocuments, so only
            // serials of the listed documents are returned. Serial numbers that are blank after
            // trimming are excluded in SQL. The returned NNZV value itself is not trimmed.
            var sql =
                "\nWITH filteredDocuments AS\n(\n    SELECT m.NNZVPV\n    FROM dbo.EKZMK m\n    WHERE NULLIF(LTRIM(RTRIM(m.NNZVPV)), N'') IS NOT NULL\n    GROUP BY m.NNZVPV\n    HAVING " +
                (loadClosedDocumentsForCurrentYear ? "MAX(m.DTVDM) >= @IssuedFrom AND MAX(m.DTVDM) < @IssuedTo" : "MAX(m.DTVDM) IS NULL") +
                "\n)\nSELECT\n    m.NNZVPV AS DocumentNumber,\n    z.NNZV AS SerialNumber\nFROM dbo.EKZMK m\nJOIN filteredDocuments documents ON documents.NNZVPV = m.NNZVPV\nJOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ\nWHERE NULLIF(LTRIM(RTRIM(z.NNZV)), N'') IS NOT NULL\nORDER BY m.NNZVPV, z.NNZV;";

            // Keys and set members both compare with OrdinalIgnoreCase. Serials differing only in
            // letter case collapse into one entry, and the set keeps the first spelling it
            // receives.
            var serialNumbersByDocument = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            using (var command = new SqlCommand(sql, connection))
            {
                ConfigureCommandTimeout(command);
                if (loadClosedDocumentsForCurrentYear)
                {
                    command.Parameters.Add("@IssuedFrom", SqlDbType.DateTime).Value = currentYearStart;
                    command.Parameters.Add("@IssuedTo", SqlDbType.DateTime).Value = nextYearStart;
                }

                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var documentNumber = GetString(reader, "DocumentNumber");
                    var serialNumber = GetString(reader, "SerialNumber");
                    // This guards the C# side against null or blank values even though the SQL
                    // already filters them.
                    if (string.IsNullOrWhiteSpace(documentNumber) || string.IsNullOrWhiteSpace(serialNumber))
                    {
                        continue;
                    }

                    if (!serialNumbersByDocument.TryGetValue(documentNumber, out var serialNumbers))
                    {
                        serialNumbers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                        serialNumbersByDocument[documentNumber] = serialNumbers;
                    }

                    // The value is trimmed before it is added, so " X1" and "X1" count as one
                    // serial. SortedSet keeps the values in ordinal, case-insensitive order
                    // regardless of the SQL ORDER BY.
                    serialNumbers.Add(serialNumber.Trim());
                }
            }

            // Each set is flattened to one string. For example, rows "X2", "X1" and "X1 " for one
            // document give "X1, X2". The returned dictionary keeps case-insensitive key lookup.
            return serialNumbersByDocument.ToDictionary(
                pair => pair.Key,
                pair => string.Join(", ", pair.Value),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Async twin of LoadDocumentSerialNumbers with the same SQL, trimming, de-duplication and
        /// joining. It also honours cancellation on execute and on each read.
        /// </summary>
        private async Task<Dictionary<string, string>> LoadDocumentSerialNumbersAsync(
            SqlConnection connection,
            bool loadClosedDocumentsForCurrentYear,
            DateTime currentYearStart,
            DateTime nextYearStart,
            CancellationToken cancellationToken)
        {
            var sql =
                "\nWITH filteredDocuments AS\n(\n    SELECT m.NNZVPV\n    FROM dbo.EKZMK m\n    WHERE NULLIF(LTRIM(RTRIM(m.NNZVPV)), N'') IS NOT NULL\n    GROUP BY m.NNZVPV\n    HAVING " +
                (loadClosedDocumentsForCurrentYear ? "MAX(m.DTVDM) >= @IssuedFrom AND MAX(m.DTVDM) < @IssuedTo" : "MAX(m.DTVDM) IS NULL") +
                "\n)\nSELECT\n    m.NNZVPV AS DocumentNumber,\n    z.NNZV AS SerialNumber\nFROM dbo.EKZMK m\nJOIN filteredDocuments documents ON documents.NNZVPV = m.NNZVPV\nJOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ\nWHERE NULLIF(LTRIM(RTRIM(z.NNZV)), N'') IS NOT NULL\nORDER BY m.NNZVPV, z.NNZV;";

            var serialNumbersByDocument = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            // The command is disposed before returning, so the caller's connection is left free
            // for further commands.
            await using (var command = new SqlCommand(sql, connection))
            {
                ConfigureCommandTimeout(command);
                if (loadClosedDocumentsForCurrentYear)
                {
                    command.Parameters.Add("@IssuedFrom", SqlDbType.DateTime).Value = currentYearStart;
                    command.Parameters.Add("@IssuedTo", SqlDbType.DateTime).Value = nextYearStart;
                }

                await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var documentNumber = GetString(reader, "DocumentNumber");
                    var serialNumber = GetString(reader, "SerialNumber");
                    if (string.IsNullOrWhiteSpace(documentNumber) || string.IsNullOrWhiteSpace(serialNumber))
                    {
                        continue;
                    }

                    if (!serialNumbersByDocument.TryGetValue(documentNumber, out var serialNumbers))
                    {
                        serialNumbers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                        serialNumbersByDocument[documentNumber] = serialNumbers;
                    }

                    serialNumbers.Add(serialNumber.Trim());
                }
            }

            return serialNumbersByDocument.ToDictionary(
                pair => pair.Key,
                pair => string.Join(", ", pair.Value),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns every EKZMK line whose NNZVPV equals documentNumber exactly as passed, with no
        /// trimming. It uses its own connection, so it does not depend on the document-list
        /// methods. An unknown number yields an empty list.
        /// </summary>
        public IReadOnlyList<PsvDocumentLine> LoadDocumentLines(string documentNumber)
        {
            var lines = new List<PsvDocumentLine>();
            // The LEFT JOINs keep a line even when its owner, type size, type, name, area,
            // verification type or verifier is missing; those columns then come back NULL. OUTER
            // APPLY picks at most one DMS row linked to the line through IDOD, filtered by the
            // fixed IDSPVDOD and IDSPVDD ids and taken newest by DTD. When none matches, all four
            // verification-document columns are NULL. Rows are ordered by area, name, type and
            // serial number.
            var sql =
                "\nSELECT\n    m.IDEKZMK AS CardId,\r\n    z.IDEKZ AS InstrumentId,\r\n    z.IDTPRZ AS TypeSizeId,\r\n    z.NNZV AS SerialNumber,\r\n    z.NNIN AS InventoryNumber,\r\n    ownerOrg.NMFRPD AS CustomerName,\r\n    tips.TP AS InstrumentType,\r\n    names.NMTP AS InstrumentName,\r\n    areas.NMOI AS MeasurementArea,\r\n    sizeInfo.DPZN AS RangeText,\r\n    sizeInfo.NNGSRS AS RegistryNumber,\r\n    sizeInfo.HRTC AS AccuracyText,\r\n    verificationType.NMVDMK AS VerificationType,\r\n    m.PRMK AS PeriodMonths,\r\n    m.DTPRM AS AcceptedOn,\r\n    m.DTVDM AS IssuedOn,\r\n    m.GDN AS IsPassed,\r\n    m.DTMKFK AS VerificationPerformedOn,\r\n    m.IDPRSN AS VerifierId,\r\n    verifier.PRFIO AS VerifierName,\r\n    m.NNNKL AS StickerNumber,\r\n    verificationDocument.IDFRDMS AS VerificationDocumentFormId,\r\n    verificationDocument.IDVDODVDD AS VerificationDocumentLinkTypeId,\r\n    verificationDocument.NNDMS AS VerificationDocumentNumber,\r\n    verificationDocument.DTDMS AS VerificationDocumentDate,\r\n    m.PRCHNPGDN AS RejectionReason,\r\n    m.DSEKZMK AS Notes\r\n" +
                "FROM dbo.EKZMK m\r\nJOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ\r\nLEFT JOIN dbo.FRPD ownerOrg ON ownerOrg.IDFRPD = z.IDFRPDV\r\nLEFT JOIN dbo.TPRZ sizeInfo ON sizeInfo.IDTPRZ = z.IDTPRZ\r\nLEFT JOIN dbo.TIPS tips ON tips.IDTIPS = sizeInfo.IDTIPS\r\nLEFT JOIN dbo.SPNMTP names ON names.IDSPNMTP = tips.IDSPNMTP\r\nLEFT JOIN dbo.SPOI areas ON areas.IDSPOI = tips.IDSPOI\r\nLEFT JOIN dbo.SPVDMK verificationType ON verificationType.IDSPVDMK = m.IDSPVDMK\r\nLEFT JOIN dbo.PRSN verifier ON verifier.IDPRSN = m.IDPRSN\r\n" +
                "OUTER APPLY\r\n(\r\n    SELECT TOP (1)\r\n        d.IDFRDMS,\r\n        d.IDVDODVDD,\r\n        d.NND AS NNDMS,\r\n        d.DTD AS DTDMS\r\n    FROM dbo.DMS d\r\n    JOIN dbo.VDODVDD vdd ON vdd.IDVDODVDD = d.IDVDODVDD\r\n    JOIN dbo.FRDMS frdms ON frdms.IDFRDMS = d.IDFRDMS\r\n    JOIN dbo.SPVDD spvdd ON spvdd.IDSPVDD = frdms.IDSPVDD\r\n    WHERE d.IDOD = m.IDEKZMK\r\n      AND vdd.IDSPVDOD = 2\r\n      AND spvdd.IDSPVDD IN (2, 6, 8)\r\n    ORDER BY d.DTD DESC\r\n) verificationDocument\r\n" +
                "WHERE m.NNZVPV = @DocumentNumber\r\nORDER BY areas.NMOI, names.NMTP, tips.TP, z.NNZV;";

            using var connection = CreateConnection();
            using var command = new SqlCommand(sql, connection);
            connection.Open();
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            // The number is sent as an nvarchar(60) parameter rather than concatenated into the
            // SQL text.
            command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each row becomes a line marked as not pending insert, meaning it already exists
                // in EKZMK. Nullable getters are used for dates, the pass flag and ids that may be
                // absent, such as those coming from the OUTER APPLY when no document matched.
                lines.Add(new PsvDocumentLine
                {
                    CardId = GetInt32(reader, "CardId"),
                    InstrumentId = GetInt32(reader, "InstrumentId"),
                    TypeSizeId = GetInt32(reader, "TypeSizeId"),
                    SerialNumber = GetString(reader, "SerialNumber"),
                    InventoryNumber = GetString(reader, "InventoryNumber"),
                    CustomerName = GetString(reader, "CustomerName"),
                    InstrumentType = GetString(reader, "InstrumentType"),
                    InstrumentName = GetString(reader, "InstrumentName"),
                    MeasurementArea = GetString(reader, "MeasurementArea"),
                    RangeText = GetString(reader, "RangeText"),
                    RegistryNumber = GetString(reader, "RegistryNumber"),
                    AccuracyText = GetString(reader, "AccuracyText"),
                    VerificationType = GetString(reader, "VerificationType"),
                    PeriodMonths = GetInt32(reader, "PeriodMonths"),
                    AcceptedOn = GetNullableDateTime(reader, "AcceptedOn"),
                    IssuedOn = GetNullableDateTime(reader, "IssuedOn"),
                    IsPassed = GetNullableBoolean(reader, "IsPassed"),
                    VerificationPerformedOn = GetNullableDateTime(reader, "VerificationPerformedOn"),
                    VerifierId = GetNullableInt32(reader, "VerifierId"),
                    VerifierName = GetString(reader, "VerifierName"),
                    StickerNumber = GetString(reader, "StickerNumber"),
                    VerificationDocumentFormId = GetNullableInt32(reader, "VerificationDocumentFormId"),
                    VerificationDocumentLinkTypeId = GetNullableInt32(reader, "VerificationDocumentLinkTypeId"),
                    VerificationDocumentNumber = GetString(reader, "VerificationDocumentNumber"),
                    VerificationDocumentDate = GetNullableDateTime(reader, "VerificationDocumentDate"),
                    RejectionReason = GetString(reader, "RejectionReason"),
                    Notes = GetString(reader, "Notes"),
                    IsPendingInsert = false
                });
            }

            return lines;
        }

        /// <summary>
        /// Async twin of LoadDocumentLines with the same SQL text, using LF instead of CRLF line
        /// breaks, and the same row mapping. Instead of managing its own connection, it hands the
        /// query, a per-row mapper and a command-setup callback to
        /// SqlAsync.QueryOpenConnectionAsync with the shared connection factory.
        /// </summary>
        public async Task<IReadOnlyList<PsvDocumentLine>> LoadDocumentLinesAsync(string documentNumber, CancellationToken cancellationToken = default)
        {
            var lines = await SqlAsync.QueryOpenConnectionAsync(
                SqlServerConnectionFactory.Current,
                "\nSELECT\n    m.IDEKZMK AS CardId,\n    z.IDEKZ AS InstrumentId,\n    z.IDTPRZ AS TypeSizeId,\n    z.NNZV AS SerialNumber,\n    z.NNIN AS InventoryNumber,\n    ownerOrg.NMFRPD AS CustomerName,\n    tips.TP AS InstrumentType,\n    names.NMTP AS InstrumentName,\n    areas.NMOI AS MeasurementArea,\n    sizeInfo.DPZN AS RangeText,\n    sizeInfo.NNGSRS AS RegistryNumber,\n    sizeInfo.HRTC AS AccuracyText,\n    verificationType.NMVDMK AS VerificationType,\n    m.PRMK AS PeriodMonths,\n    m.DTPRM AS AcceptedOn,\n    m.DTVDM AS IssuedOn,\n    m.GDN AS IsPassed,\n    m.DTMKFK AS VerificationPerformedOn,\n    m.IDPRSN AS VerifierId,\n    verifier.PRFIO AS VerifierName,\n    m.NNNKL AS StickerNumber,\n    verificationDocument.IDFRDMS AS VerificationDocumentFormId,\n    verificationDocument.IDVDODVDD AS VerificationDocumentLinkTypeId,\n    verificationDocument.NNDMS AS VerificationDocumentNumber,\n    verificationDocument.DTDMS AS VerificationDocumentDate,\n    m.PRCHNPGDN AS RejectionReason,\n    m.DSEKZMK AS Notes\nFROM dbo.EKZMK m\nJOIN dbo.EKZ z ON z.IDEKZ = m.IDEKZ\nLEFT JOIN dbo.FRPD ownerOrg ON ownerOrg.IDFRPD = z.IDFRPDV\nLEFT JOIN dbo.TPRZ sizeInfo ON sizeInfo.IDTPRZ = z.IDTPRZ\nLEFT JOIN dbo.TIPS tips ON tips.IDTIPS = sizeInfo.IDTIPS\nLEFT JOIN dbo.SPNMTP names ON names.IDSPNMTP = tips.IDSPNMTP\nLEFT JOIN dbo.SPOI areas ON areas.IDSPOI = tips.IDSPOI\nLEFT JOIN dbo.SPVDMK verificationType ON verificationType.IDSPVDMK = m.IDSPVDMK\nLEFT JOIN dbo.PRSN verifier ON verifier.IDPRSN = m.IDPRSN\nOUTER APPLY\n(\n    SELECT TOP (1)\n        d.IDFRDMS,\n        d.IDVDODVDD,\n        d.NND AS NNDMS,\n        d.DTD AS DTDMS\n    FROM dbo.DMS d\n    JOIN dbo.VDODVDD vdd ON vdd.IDVDODVDD = d.IDVDODVDD\n    JOIN dbo.FRDMS frdms ON frdms.IDFRDMS = d.IDFRDMS\n    JOIN dbo.SPVDD spvdd ON spvdd.IDSPVDD = frdms.IDSPVDD\n    WHERE d.IDOD = m.IDEKZMK\n      AND vdd.IDSPVDOD = 2\n      AND spvdd.IDSPVDD IN (2, 6, 8)\n    ORDER BY d.DTD DESC\n) verificationDocument\nWHERE m.NNZVPV = @DocumentNumber\nORDER BY areas.NMOI, names.NMTP, tips.TP, z.NNZV;",
                reader => new PsvDocumentLine
                {
                    CardId = GetInt32(reader, "CardId"),
                    InstrumentId = GetInt32(reader, "InstrumentId"),
                    TypeSizeId = GetInt32(reader, "TypeSizeId"),
                    SerialNumber = GetString(reader, "SerialNumber"),
                    InventoryNumber = GetString(reader, "InventoryNumber"),
                    CustomerName = GetString(reader, "CustomerName"),
                    InstrumentType = GetString(reader, "InstrumentType"),
                    InstrumentName = GetString(reader, "InstrumentName"),
                    MeasurementArea = GetString(reader, "MeasurementArea"),
                    RangeText = GetString(reader, "RangeText"),
                    RegistryNumber = GetString(reader, "RegistryNumber"),
                    AccuracyText = GetString(reader, "AccuracyText"),
                    VerificationType = GetString(reader, "VerificationType"),
                    PeriodMonths = GetInt32(reader, "PeriodMonths"),
                    AcceptedOn = GetNullableDateTime(reader, "AcceptedOn"),
                    IssuedOn = GetNullableDateTime(reader, "IssuedOn"),
                    IsPassed = GetNullableBoolean(reader, "IsPassed"),
                    VerificationPerformedOn = GetNullableDateTime(reader, "VerificationPerformedOn"),
                    VerifierId = GetNullableInt32(reader, "VerifierId"),
                    VerifierName = GetString(reader, "VerifierName"),
                    StickerNumber = GetString(reader, "StickerNumber"),
                    VerificationDocumentFormId = GetNullableInt32(reader, "VerificationDocumentFormId"),
                    VerificationDocumentLinkTypeId = GetNullableInt32(reader, "VerificationDocumentLinkTypeId"),
                    VerificationDocumentNumber = GetString(reader, "VerificationDocumentNumber"),
                    VerificationDocumentDate = GetNullableDateTime(reader, "VerificationDocumentDate"),
                    RejectionReason = GetString(reader, "RejectionReason"),
                    Notes = GetString(reader, "Notes"),
                    IsPendingInsert = false
                },
                command =>
                {
                    // The callback is where the timeout and the @DocumentNumber parameter are set
                    // on the helper's command. The SQL's placeholder must stay in step with this
                    // parameter name.
                    ConfigureCommandTimeout(command);
                    command.Parameters.Add("@DocumentNumber", SqlDbType.NVarChar, 60).Value = documentNumber;
                },
                cancellationToken).ConfigureAwait(false);

            return lines;
        }
    }
}
