/*
 * Loads the pick lists of instruments and type sizes, and changes the stored verification result
 * for one or more EKZMK lines. Each loader runs one SQL query that finds, for every row, where a
 * template can come from: an instrument's own EKZMK history, the history of other instruments of
 * the same type size, a TPRMCP period, or a TIPS period. The loader then maps each row into an
 * AvailableInstrumentItem. The synchronous and asynchronous pairs send the same SQL and differ
 * only in how the connection is opened and run. Each verification update runs all its steps in one
 * transaction, so a failed step leaves nothing half written. The command timeout and the async
 * connection both come from the shared SqlServerConnectionFactory.Current.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;

namespace ZENTATIX
{
    internal sealed partial class PsvDataService
    {
        #region Customer and type selection lists

        /// <summary>
        /// Returns every EKZ instrument whose IDFRPDV equals customerId, ordered for display, with
        /// its template facts worked out in SQL. A customer with no instruments gives an empty
        /// list, not null.
        /// </summary>
        public IReadOnlyList<AvailableInstrumentItem> LoadCustomerInstruments(int customerId)
        {
            var items = new List<AvailableInstrumentItem>();

            // The connection and command are both disposed when the block ends, even if reading
            // throws midway.
            using (SqlConnection connection = CreateConnection())
            {
                // Every join is a LEFT JOIN or OUTER APPLY, so an instrument stays in the result
                // even without a type size, type, name or area row; those columns just come back
                // NULL. Each OUTER APPLY picks one row with TOP (1). For the history applies,
                // ORDER BY ISNULL(DTPRM, ...) DESC puts the newest acceptance first and treats a
                // missing date as the oldest; ties fall to the higher IDEKZMK. So a line with a
                // date beats a line without one even if the undated line's IDEKZMK is higher.
                // HasTemplate is 1 when any of the five sources gives a value. TemplateSource
                // names the first source that does, in the CASE order, or is an empty string when
                // none does.
                using (SqlCommand command = new SqlCommand(@"
SELECT
    z.IDEKZ AS InstrumentId,
    z.IDTPRZ AS TypeSizeId,
    z.NNZV AS SerialNumber,
    z.NNIN AS InventoryNumber,
    ownerOrg.NMFRPD AS CustomerName,
    tips.TP AS InstrumentType,
    names.NMTP AS InstrumentName,
    areas.NMOI AS MeasurementArea,
    sizeInfo.NNGSRS AS RegistryNumber,
    sizeInfo.DPZN AS RangeText,
    sizeInfo.HRTC AS AccuracyText,
    CASE
        WHEN instrumentTemplate.LastDocumentNumber IS NOT NULL
             OR typeTemplate.LastDocumentNumber IS NOT NULL
             OR COALESCE(periodByInstrument.PRMK, periodByType.PRMK, tips.PRMKGR) IS NOT NULL
            THEN CAST(1 AS bit)
        ELSE CAST(0 AS bit)
    END AS HasTemplate,
    COALESCE(instrumentTemplate.LastDocumentNumber, typeTemplate.LastDocumentNumber) AS LastDocumentNumber,
    COALESCE(instrumentTemplate.LastAcceptedOn, typeTemplate.LastAcceptedOn) AS LastAcceptedOn,
    CASE
        WHEN instrumentTemplate.LastDocumentNumber IS NOT NULL THEN N'История прибора'
        WHEN typeTemplate.LastDocumentNumber IS NOT NULL THEN N'Шаблон по типоразмеру'
        WHEN COALESCE(periodByInstrument.PRMK, periodByType.PRMK) IS NOT NULL THEN N'Период из TPRMCP'
        WHEN tips.PRMKGR IS NOT NULL THEN N'Регистрационный период из TIPS'
        ELSE N''
    END AS TemplateSource
FROM dbo.EKZ z
LEFT JOIN dbo.FRPD ownerOrg ON ownerOrg.IDFRPD = z.IDFRPDV
LEFT JOIN dbo.TPRZ sizeInfo ON sizeInfo.IDTPRZ = z.IDTPRZ
LEFT JOIN dbo.TIPS tips ON tips.IDTIPS = sizeInfo.IDTIPS
LEFT JOIN dbo.SPNMTP names ON names.IDSPNMTP = tips.IDSPNMTP
LEFT JOIN dbo.SPOI areas ON areas.IDSPOI = tips.IDSPOI
OUTER APPLY
(
    SELECT TOP (1)
        history.NNZVPV AS LastDocumentNumber,
        history.DTPRM AS LastAcceptedOn
    FROM dbo.EKZMK history
    WHERE history.IDEKZ = z.IDEKZ
    ORDER BY ISNULL(history.DTPRM, CONVERT(datetime, '19000101', 112)) DESC, history.IDEKZMK DESC
) instrumentTemplate
OUTER APPLY
(
    SELECT TOP (1)
        history.NNZVPV AS LastDocumentNumber,
        history.DTPRM AS LastAcceptedOn
    FROM dbo.EKZMK history
    JOIN dbo.EKZ instrumentOfSameType ON instrumentOfSameType.IDEKZ = history.IDEKZ
    WHERE instrumentOfSameType.IDTPRZ = z.IDTPRZ
    ORDER BY ISNULL(history.DTPRM, CONVERT(datetime, '19000101', 112)) DESC, history.IDEKZMK DESC
) typeTemplate
OUTER APPLY
(
    SELECT TOP (1)
        t.PRMK
    FROM dbo.EKZMCP e
    JOIN dbo.TPRMCP t ON t.IDTPRMCP = e.IDTPRMCP
    WHERE e.IDEKZ = z.IDEKZ
    ORDER BY e.IDEKZMCP DESC, t.IDTPRMCP DESC
) periodByInstrument
OUTER APPLY
(
    SELECT TOP (1)
        t.PRMK
    FROM dbo.TPRMCP t
    WHERE t.IDTPRZ = z.IDTPRZ
    ORDER BY t.IDTPRMCP DESC
) periodByType
WHERE z.IDFRPDV = @CustomerId
ORDER BY names.NMTP, tips.TP, sizeInfo.DPZN, z.NNZV;",
                    connection))
                {
                    // The connection is opened only after the command is built; it must be open
                    // before ExecuteReader.
                    connection.Open();
                    // The timeout is read from the shared factory options on each call, so a
                    // change to those options affects later calls.
                    command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                    // The parameter is typed as Int so the value is not sent as text, and the
                    // WHERE compares it directly with IDFRPDV.
                    command.Parameters.Add("@CustomerId", SqlDbType.Int).Value = customerId;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        // Rows are added in the query's ORDER BY order: name, type, range text,
                        // then serial number.
                        while (reader.Read())
                        {
                            // Column names passed to the getters must match the SELECT aliases
                            // exactly. Renaming an alias in the SQL without changing it here
                            // breaks the mapping.
                            items.Add(new AvailableInstrumentItem
                            {
                                InstrumentId = GetInt32(reader, "InstrumentId"),
                                TypeSizeId = GetInt32(reader, "TypeSizeId"),
                                SerialNumber = GetString(reader, "SerialNumber"),
                                InventoryNumber = GetString(reader, "InventoryNumber"),
                                CustomerName = GetString(reader, "CustomerName"),
                                InstrumentType = GetString(reader, "InstrumentType"),
                                InstrumentName = GetString(reader, "InstrumentName"),
                                MeasurementArea = GetString(reader, "MeasurementArea"),
                                RegistryNumber = GetString(reader, "RegistryNumber"),
                                RangeText = GetString(reader, "RangeText"),
                                AccuracyText = GetString(reader, "AccuracyText"),
                                HasTemplate = GetBoolean(reader, "HasTemplate"),
                                LastDocumentNumber = GetString(reader, "LastDocumentNumber"),
                                LastAcceptedOn = GetNullableDateTime(reader, "LastAcceptedOn"),
                                TemplateSource = GetString(reader, "TemplateSource")
                            });
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Async form of LoadCustomerInstruments with the same SQL and the same mapping, and it can
        /// also be cancelled. Both copies of the query must be edited together or the two methods
        /// will return different rows.
        /// </summary>
        public async Task<IReadOnlyList<AvailableInstrumentItem>> LoadCustomerInstrumentsAsync(
            int customerId,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Text identical to the synchronous query: the same template priority, the same
            // NULL-date ordering and the same sort order.
            const string commandText = @"
SELECT
    z.IDEKZ AS InstrumentId,
    z.IDTPRZ AS TypeSizeId,
    z.NNZV AS SerialNumber,
    z.NNIN AS InventoryNumber,
    ownerOrg.NMFRPD AS CustomerName,
    tips.TP AS InstrumentType,
    names.NMTP AS InstrumentName,
    areas.NMOI AS MeasurementArea,
    sizeInfo.NNGSRS AS RegistryNumber,
    sizeInfo.DPZN AS RangeText,
    sizeInfo.HRTC AS AccuracyText,
    CASE
        WHEN instrumentTemplate.LastDocumentNumber IS NOT NULL
             OR typeTemplate.LastDocumentNumber IS NOT NULL
             OR COALESCE(periodByInstrument.PRMK, periodByType.PRMK, tips.PRMKGR) IS NOT NULL
            THEN CAST(1 AS bit)
        ELSE CAST(0 AS bit)
    END AS HasTemplate,
    COALESCE(instrumentTemplate.LastDocumentNumber, typeTemplate.LastDocumentNumber) AS LastDocumentNumber,
    COALESCE(instrumentTemplate.LastAcceptedOn, typeTemplate.LastAcceptedOn) AS LastAcceptedOn,
    CASE
        WHEN instrumentTemplate.LastDocumentNumber IS NOT NULL THEN N'История прибора'
        WHEN typeTemplate.LastDocumentNumber IS NOT NULL THEN N'Шаблон по типоразмеру'
        WHEN COALESCE(periodByInstrument.PRMK, periodByType.PRMK) IS NOT NULL THEN N'Период из TPRMCP'
        WHEN tips.PRMKGR IS NOT NULL THEN N'Регистрационный период из TIPS'
        ELSE N''
    END AS TemplateSource
FROM dbo.EKZ z
LEFT JOIN dbo.FRPD ownerOrg ON ownerOrg.IDFRPD = z.IDFRPDV
LEFT JOIN dbo.TPRZ sizeInfo ON sizeInfo.IDTPRZ = z.IDTPRZ
LEFT JOIN dbo.TIPS tips ON tips.IDTIPS = sizeInfo.IDTIPS
LEFT JOIN dbo.SPNMTP names ON names.IDSPNMTP = tips.IDSPNMTP
LEFT JOIN dbo.SPOI areas ON areas.IDSPOI = tips.IDSPOI
OUTER APPLY
(
    SELECT TOP (1)
        history.NNZVPV AS LastDocumentNumber,
        history.DTPRM AS LastAcceptedOn
    FROM dbo.EKZMK history
    WHERE history.IDEKZ = z.IDEKZ
    ORDER BY ISNULL(history.DTPRM, CONVERT(datetime, '19000101', 112)) DESC, history.IDEKZMK DESC
) instrumentTemplate
OUTER APPLY
(
    SELECT TOP (1)
        history.NNZVPV AS LastDocumentNumber,
        history.DTPRM AS LastAcceptedOn
    FROM dbo.EKZMK history
    JOIN dbo.EKZ instrumentOfSameType ON instrumentOfSameType.IDEKZ = history.IDEKZ
    WHERE instrumentOfSameType.IDTPRZ = z.IDTPRZ
    ORDER BY ISNULL(history.DTPRM, CONVERT(datetime, '19000101', 112)) DESC, history.IDEKZMK DESC
) typeTemplate
OUTER APPLY
(
    SELECT TOP (1)
        t.PRMK
    FROM dbo.EKZMCP e
    JOIN dbo.TPRMCP t ON t.IDTPRMCP = e.IDTPRMCP
    WHERE e.IDEKZ = z.IDEKZ
    ORDER BY e.IDEKZMCP DESC, t.IDTPRMCP DESC
) periodByInstrument
OUTER APPLY
(
    SELECT TOP (1)
        t.PRMK
    FROM dbo.TPRMCP t
    WHERE t.IDTPRZ = z.IDTPRZ
    ORDER BY t.IDTPRMCP DESC
) periodByType
WHERE z.IDFRPDV = @CustomerId
ORDER BY names.NMTP, tips.TP, sizeInfo.DPZN, z.NNZV;";
            // SqlAsync.QueryOpenConnectionAsync gets the factory, the SQL, a per-row mapper and a
            // callback that sets up the command. The list it returns is passed through unchanged.
            return await SqlAsync.QueryOpenConnectionAsync(
                SqlServerConnectionFactory.Current,
                commandText,
                reader => new AvailableInstrumentItem
                {
                    InstrumentId = GetInt32(reader, "InstrumentId"),
                    TypeSizeId = GetInt32(reader, "TypeSizeId"),
                    SerialNumber = GetString(reader, "SerialNumber"),
                    InventoryNumber = GetString(reader, "InventoryNumber"),
                    CustomerName = GetString(reader, "CustomerName"),
                    InstrumentType = GetString(reader, "InstrumentType"),
                    InstrumentName = GetString(reader, "InstrumentName"),
                    MeasurementArea = GetString(reader, "MeasurementArea"),
                    RegistryNumber = GetString(reader, "RegistryNumber"),
                    RangeText = GetString(reader, "RangeText"),
                    AccuracyText = GetString(reader, "AccuracyText"),
                    HasTemplate = GetBoolean(reader, "HasTemplate"),
                    LastDocumentNumber = GetString(reader, "LastDocumentNumber"),
                    LastAcceptedOn = GetNullableDateTime(reader, "LastAcceptedOn"),
                    TemplateSource = GetString(reader, "TemplateSource")
                },
                (SqlCommand command) =>
                {
                    // The timeout comes from ConfigureCommandTimeout here, whereas the synchronous
                    // method sets CommandTimeout directly from the factory options.
                    ConfigureCommandTimeout(command);
                    command.Parameters.Add("@CustomerId", SqlDbType.Int).Value = customerId;
                },
                cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns one row per TPRZ type size for the whole table, with no filter, so it can be
        /// offered when no concrete instrument is chosen. InstrumentId is always 0, and serial,
        /// inventory and customer are empty strings.
        /// </summary>
        public IReadOnlyList<AvailableInstrumentItem> LoadInstrumentTypes()
        {
            var items = new List<AvailableInstrumentItem>();

            using (SqlConnection connection = CreateConnection())
            {
                // With no instrument row, only three template sources are possible: type-size
                // history, the newest TPRMCP period for the type size, and TIPS.PRMKGR. For
                // example, a type size with no EKZMK history but one TPRMCP row gives HasTemplate
                // 1, the TPRMCP label in TemplateSource, and NULL LastDocumentNumber and
                // LastAcceptedOn. The empty strings are cast to nvarchar so the columns have a
                // string type, like the customer query. Rows sort by name, type, range text, then
                // registry number instead of serial number.
                using (SqlCommand command = new SqlCommand(@"
SELECT
    0 AS InstrumentId,
    sizeInfo.IDTPRZ AS TypeSizeId,
    CAST(N'' AS nvarchar(30)) AS SerialNumber,
    CAST(N'' AS nvarchar(30)) AS InventoryNumber,
    CAST(N'' AS nvarchar(255)) AS CustomerName,
    tips.TP AS InstrumentType,
    names.NMTP AS InstrumentName,
    areas.NMOI AS MeasurementArea,
    sizeInfo.NNGSRS AS RegistryNumber,
    sizeInfo.DPZN AS RangeText,
    sizeInfo.HRTC AS AccuracyText,
    CASE
        WHEN typeTemplate.LastDocumentNumber IS NOT NULL
             OR periodByType.PRMK IS NOT NULL
             OR tips.PRMKGR IS NOT NULL
            THEN CAST(1 AS bit)
        ELSE CAST(0 AS bit)
    END AS HasTemplate,
    typeTemplate.LastDocumentNumber AS LastDocumentNumber,
    typeTemplate.LastAcceptedOn AS LastAcceptedOn,
    CASE
        WHEN typeTemplate.LastDocumentNumber IS NOT NULL THEN N'Шаблон по типоразмеру'
        WHEN periodByType.PRMK IS NOT NULL THEN N'Период из TPRMCP'
        WHEN tips.PRMKGR IS NOT NULL THEN N'Регистрационный период из TIPS'
        ELSE N''
    END AS TemplateSource
FROM dbo.TPRZ sizeInfo
LEFT JOIN dbo.TIPS tips ON tips.IDTIPS = sizeInfo.IDTIPS
LEFT JOIN dbo.SPNMTP names ON names.IDSPNMTP = tips.IDSPNMTP
LEFT JOIN dbo.SPOI areas ON areas.IDSPOI = tips.IDSPOI
OUTER APPLY
(
    SELECT TOP (1)
        history.NNZVPV AS LastDocumentNumber,
        history.DTPRM AS LastAcceptedOn
    FROM dbo.EKZMK history
    JOIN dbo.EKZ instrumentOfSameType ON instrumentOfSameType.IDEKZ = history.IDEKZ
    WHERE instrumentOfSameType.IDTPRZ = sizeInfo.IDTPRZ
    ORDER BY ISNULL(history.DTPRM, CONVERT(datetime, '19000101', 112)) DESC, history.IDEKZMK DESC
) typeTemplate
OUTER APPLY
(
    SELECT TOP (1)
        t.PRMK
    FROM dbo.TPRMCP t
    WHERE t.IDTPRZ = sizeInfo.IDTPRZ
    ORDER BY t.IDTPRMCP DESC
) periodByType
ORDER BY names.NMTP, tips.TP, sizeInfo.DPZN, sizeInfo.NNGSRS;",
                    connection))
                {
                    // Opened after building the command, as in LoadCustomerInstruments; no
                    // parameters are needed because the query has no filter.
                    connection.Open();
                    command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
                    using (SqlDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The mapping is the same as in the customer loader. InstrumentId
                            // reads as 0, so callers can tell a type-size row from a real
                            // instrument.
                            items.Add(new AvailableInstrumentItem
                            {
                                InstrumentId = GetInt32(reader, "InstrumentId"),
                                TypeSizeId = GetInt32(reader, "TypeSizeId"),
                                SerialNumber = GetString(reader, "SerialNumber"),
                                InventoryNumber = GetString(reader, "InventoryNumber"),
                                CustomerName = GetString(reader, "CustomerName"),
                                InstrumentType = GetString(reader, "InstrumentType"),
                                InstrumentName = GetString(reader, "InstrumentName"),
                                MeasurementArea = GetString(reader, "MeasurementArea"),
                                RegistryNumber = GetString(reader, "RegistryNumber"),
                                RangeText = GetString(reader, "RangeText"),
                                AccuracyText = GetString(reader, "AccuracyText"),
                                HasTemplate = GetBoolean(reader, "HasTemplate"),
                                LastDocumentNumber = GetString(reader, "LastDocumentNumber"),
                                LastAcceptedOn = GetNullableDateTime(reader, "LastAcceptedOn"),
                                TemplateSource = GetString(reader, "TemplateSource")
                            });
                        }
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Async form of LoadInstrumentTypes, with the same SQL and mapping, plus cancellation.
        /// </summary>
        public async Task<IReadOnlyList<AvailableInstrumentItem>> LoadInstrumentTypesAsync(
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Must stay identical to the synchronous LoadInstrumentTypes query, including the sort
            // order.
            const string commandText = @"
SELECT
    0 AS InstrumentId,
    sizeInfo.IDTPRZ AS TypeSizeId,
    CAST(N'' AS nvarchar(30)) AS SerialNumber,
    CAST(N'' AS nvarchar(30)) AS InventoryNumber,
    CAST(N'' AS nvarchar(255)) AS CustomerName,
    tips.TP AS InstrumentType,
    names.NMTP AS InstrumentName,
    areas.NMOI AS MeasurementArea,
    sizeInfo.NNGSRS AS RegistryNumber,
    sizeInfo.DPZN AS RangeText,
    sizeInfo.HRTC AS AccuracyText,
    CASE
        WHEN typeTemplate.LastDocumentNumber IS NOT NULL
             OR periodByType.PRMK IS NOT NULL
             OR tips.PRMKGR IS NOT NULL
            THEN CAST(1 AS bit)
        ELSE CAST(0 AS bit)
    END AS HasTemplate,
    typeTemplate.LastDocumentNumber AS LastDocumentNumber,
    typeTemplate.LastAcceptedOn AS LastAcceptedOn,
    CASE
        WHEN typeTemplate.LastDocumentNumber IS NOT NULL THEN N'Шаблон по типоразмеру'
        WHEN periodByType.PRMK IS NOT NULL THEN N'Период из TPRMCP'
        WHEN tips.PRMKGR IS NOT NULL THEN N'Регистрационный период из TIPS'
        ELSE N''
    END AS TemplateSource
FROM dbo.TPRZ sizeInfo
LEFT JOIN dbo.TIPS tips ON tips.IDTIPS = sizeInfo.IDTIPS
LEFT JOIN dbo.SPNMTP names ON names.IDSPNMTP = tips.IDSPNMTP
LEFT JOIN dbo.SPOI areas ON areas.IDSPOI = tips.IDSPOI
OUTER APPLY
(
    SELECT TOP (1)
        history.NNZVPV AS LastDocumentNumber,
        history.DTPRM AS LastAcceptedOn
    FROM dbo.EKZMK history
    JOIN dbo.EKZ instrumentOfSameType ON instrumentOfSameType.IDEKZ = history.IDEKZ
    WHERE instrumentOfSameType.IDTPRZ = sizeInfo.IDTPRZ
    ORDER BY ISNULL(history.DTPRM, CONVERT(datetime, '19000101', 112)) DESC, history.IDEKZMK DESC
) typeTemplate
OUTER APPLY
(
    SELECT TOP (1)
        t.PRMK
    FROM dbo.TPRMCP t
    WHERE t.IDTPRZ = sizeInfo.IDTPRZ
    ORDER BY t.IDTPRMCP DESC
) periodByType
ORDER BY names.NMTP, tips.TP, sizeInfo.DPZN, sizeInfo.NNGSRS;";
            // Nothing needs binding here, so the setup step is only ConfigureCommandTimeout. The
            // cast gives the method group an explicit delegate type.
            return await SqlAsync.QueryOpenConnectionAsync(
                SqlServerConnectionFactory.Current,
                commandText,
                reader => new AvailableInstrumentItem
                {
                    InstrumentId = GetInt32(reader, "InstrumentId"),
                    TypeSizeId = GetInt32(reader, "TypeSizeId"),
                    SerialNumber = GetString(reader, "SerialNumber"),
                    InventoryNumber = GetString(reader, "InventoryNumber"),
                    CustomerName = GetString(reader, "CustomerName"),
                    InstrumentType = GetString(reader, "InstrumentType"),
                    InstrumentName = GetString(reader, "InstrumentName"),
                    MeasurementArea = GetString(reader, "MeasurementArea"),
                    RegistryNumber = GetString(reader, "RegistryNumber"),
                    RangeText = GetString(reader, "RangeText"),
                    AccuracyText = GetString(reader, "AccuracyText"),
                    HasTemplate = GetBoolean(reader, "HasTemplate"),
                    LastDocumentNumber = GetString(reader, "LastDocumentNumber"),
                    LastAcceptedOn = GetNullableDateTime(reader, "LastAcceptedOn"),
                    TemplateSource = GetString(reader, "TemplateSource")
                },
                (Action<SqlCommand>)ConfigureCommandTimeout,
                cancellationToken).ConfigureAwait(false);
        }
        #endregion

        #region Conflict checking and verification updates

        /// <summary>
        /// Looks for open documents that clash with candidateLines for the given customer. The
        /// check itself is in LoadOpenDocumentConflicts; this method only guards the input and owns
        /// the connection.
        /// </summary>
        public IReadOnlyList<OpenDocumentConflictInfo> FindOpenDocumentConflicts(
            int customerId,
            string currentDocumentNumber,
            IEnumerable<PsvDocumentLine> candidateLines)
        {
            // A non-positive customerId or null lines returns an empty list without opening a
            // connection, so callers never get null. An empty but non-null sequence still goes to
            // the query.
            if (customerId <= 0 || candidateLines == null)
            {
                return new List<OpenDocumentConflictInfo>();
            }

            using (SqlConnection connection = CreateConnection())
            {
                connection.Open();
                // A null transaction is passed because this is a read on its own connection. The
                // connection is disposed when the result is returned.
                return LoadOpenDocumentConflicts(connection, null, customerId, currentDocumentNumber, candidateLines);
            }
        }

        /// <summary>
        /// Clears the verification result of one EKZMK line and removes its verification documents
        /// as a single atomic change.
        /// </summary>
        public void ResetLineVerification(int cardId)
        {
            // Ids of zero or below mean no line was selected. This throws
            // InvalidOperationException rather than ArgumentException, carrying the user-facing
            // message.
            if (cardId <= 0)
            {
                throw new InvalidOperationException("Не выбрана строка EKZMK для отмены поверки.");
            }

            using (SqlConnection connection = CreateConnection())
            {
                connection.Open();
                // If either step throws, Commit is never reached. Disposing the uncommitted
                // SqlTransaction then rolls back, so the result is never cleared while its
                // documents stay, or the other way round.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // Both helpers get the same connection and transaction. Running them with
                    // another connection would put them outside this transaction.
                    ClearLineVerificationCore(connection, transaction, cardId);
                    DeleteVerificationDocuments(connection, transaction, cardId);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Async form of the single-line reset. It does the same validation, runs the same two
        /// steps in the same order in one transaction, and can be cancelled.
        /// </summary>
        public async System.Threading.Tasks.Task ResetLineVerificationAsync(
            int cardId,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (cardId <= 0)
            {
                throw new InvalidOperationException("Не выбрана строка EKZMK для отмены поверки.");
            }

            // The connection comes from the shared factory already open, so there is no separate
            // Open call, and disposing it is left to the finally block.
            SqlConnection connection = await SqlServerConnectionFactory.Current.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // BeginTransactionAsync returns a DbTransaction; the cast is needed because the
                // async helpers take SqlTransaction.
                using (SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    await ClearLineVerificationCoreAsync(connection, transaction, cardId, cancellationToken).ConfigureAwait(false);
                    await DeleteVerificationDocumentsAsync(connection, transaction, cardId, cancellationToken).ConfigureAwait(false);
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // The transaction's using block has already ended here, so a rollback of an
                // uncommitted change happens before the connection is released. Cancelling the
                // token partway means Commit is never reached, so nothing is kept.
                if (connection != null) await connection.DisposeAsync();
            }
        }

        /// <summary>
        /// Writes a new verification result for one EKZMK line and replaces its verification
        /// documents, all in one transaction.
        /// </summary>
        public void SaveLineVerification(int cardId, VerificationEditResult result)
        {
            if (cardId <= 0)
            {
                throw new InvalidOperationException("Не выбрана строка EKZMK для сохранения результата поверки.");
            }

            // The line id is checked before result, so a call with both invalid reports the
            // missing line.
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            using (SqlConnection connection = CreateConnection())
            {
                connection.Open();
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // The result fields are saved first, and the old documents are deleted after
                    // that. Because the deletion runs before the insert, the document inserted
                    // below is not removed by it in the same call.
                    SaveLineVerificationCore(connection, transaction, cardId, result);
                    DeleteVerificationDocuments(connection, transaction, cardId);

                    // A null, empty or whitespace document number skips the insert. For example, a
                    // number of "  " leaves the line saved with its previous documents deleted and
                    // no new one added.
                    if (!string.IsNullOrWhiteSpace(result.VerificationDocumentNumber))
                    {
                        // A document needs both a form id and a link type id above zero. Anything
                        // not above zero throws inside the open transaction, so the save and the
                        // delete above are rolled back as well.
                        if (result.DocumentFormId <= 0 || !(result.DocumentLinkTypeId > 0))
                        {
                            throw new InvalidOperationException("Для документа поверки не определена форма или связь с объектом.");
                        }

                        // The date is passed as given in result; nothing here checks it against
                        // the saved line data.
                        InsertVerificationDocument(
                            connection,
                            transaction,
                            cardId,
                            result.DocumentLinkTypeId,
                            result.DocumentFormId,
                            result.VerificationDocumentNumber,
                            result.VerificationDate);
                    }

                    // Commit happens only after the optional insert, so the saved result and the
                    // document change become visible together.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Async form of SaveLineVerification, with the same checks, the same order of save, delete
        /// and optional insert, and the same all-or-nothing commit.
        /// </summary>
        public async System.Threading.Tasks.Task SaveLineVerificationAsync(
            int cardId,
            VerificationEditResult result,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (cardId <= 0)
            {
                throw new InvalidOperationException("Не выбрана строка EKZMK для сохранения результата поверки.");
            }

            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            // Opened by the shared factory and disposed in finally, as in
            // ResetLineVerificationAsync.
            SqlConnection connection = await SqlServerConnectionFactory.Current.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                using (SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    await SaveLineVerificationCoreAsync(connection, transaction, cardId, result, cancellationToken).ConfigureAwait(false);
                    await DeleteVerificationDocumentsAsync(connection, transaction, cardId, cancellationToken).ConfigureAwait(false);

                    if (!string.IsNullOrWhiteSpace(result.VerificationDocumentNumber))
                    {
                        // As in the synchronous form, throwing here before CommitAsync discards
                        // the save and the delete.
                        if (result.DocumentFormId <= 0 || !(result.DocumentLinkTypeId > 0))
                        {
                            throw new InvalidOperationException("Для документа поверки не определена форма или связь с объектом.");
                        }

                        await InsertVerificationDocumentAsync(
                            connection,
                            transaction,
                            cardId,
                            result.DocumentLinkTypeId,
                            result.DocumentFormId,
                            result.VerificationDocumentNumber,
                            result.VerificationDate,
                            cancellationToken).ConfigureAwait(false);
                    }

                    // Passing the token to CommitAsync means a cancellation up to this point still
                    // leaves the database unchanged.
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // The same disposal as the other async methods; the transaction is already
                // disposed before this runs.
                if (connection != null) await connection.DisposeAsync();
            }
        }
        #endregion

        #region Batch verification updates

        /// <summary>
        /// Batch reset: clears the verification of several EKZMK lines and deletes their documents
        /// in a single transaction.
        /// </summary>
        public void ResetLineVerification(IEnumerable<int> cardIds)
        {
            // NormalizeCardIds gets two messages, one for a line that is not selected and one for
            // when no line is selected. It runs before any connection is opened, so bad input
            // never touches the database. The loop below works on the list it returns, not on the
            // caller's sequence.
            List<int> normalizedCardIds = NormalizeCardIds(
                cardIds,
                "Не выбрана строка EKZMK для отмены поверки.",
                "Не выбрано ни одной строки EKZMK для отмены поверки.");

            using (SqlConnection connection = CreateConnection())
            {
                connection.Open();
                // One transaction covers every card. If the third of five cards fails, the changes
                // to the first two are rolled back too.
                using (SqlTransaction transaction = connection.BeginTransaction())
                {
                    // Each card is cleared before its documents are deleted, the same order as the
                    // single-line reset, and cards are handled in the order of the normalized
                    // list.
                    foreach (int cardId in normalizedCardIds)
                    {
                        ClearLineVerificationCore(connection, transaction, cardId);
                        DeleteVerificationDocuments(connection, transaction, cardId);
                    }

                    // Commit runs only after every card has succeeded.
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Async batch reset with the same normalization, per-card order and single transaction as
        /// the synchronous batch form.
        /// </summary>
        public async Task ResetLineVerificationAsync(
            IEnumerable<int> cardIds,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // The ids are checked before any await, so invalid input throws without opening a
            // connection.
            List<int> normalizedCardIds = NormalizeCardIds(
                cardIds,
                "Не выбрана строка EKZMK для отмены поверки.",
                "Не выбрано ни одной строки EKZMK для отмены поверки.");

            SqlConnection connection = await SqlServerConnectionFactory.Current.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Every card's steps share this one transaction; a failure or a cancellation on
                // any card rolls back the whole batch.
                using (SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false))
                {
                    foreach (int cardId in normalizedCardIds)
                    {
                        await ClearLineVerificationCoreAsync(connection, transaction, cardId, cancellationToken).ConfigureAwait(false);
                        await DeleteVerificationDocumentsAsync(connection, transaction, cardId, cancellationToken).ConfigureAwait(false);
                    }

                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // The connection is released whether the batch committed or not.
                if (connection != null) await connection.DisposeAsync();
            }
        }
        #endregion
    }
}
