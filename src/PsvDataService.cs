/*
 * Reads and edits reference data in a SQL Server database through SqlClient: it checks whether a
 * document number is already taken, lists customers, verifiers and verification document forms,
 * and adds, updates and deletes rows of the SPOI and SPNMTP lookup tables. Each list loader comes
 * in two forms. The blocking form opens its own connection and fills a list row by row. The async
 * form hands the same SQL text, a row mapper and a command setup callback to
 * SqlAsync.QueryOpenConnectionAsync, so both copies of a query must be changed together. Add and
 * update normalize the item first, then run uniqueness checks and the write on one open
 * connection. Delete reports a blocked removal as a result object carrying a warning rather than
 * as an exception.
 */
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;

namespace ZENTATIX;

internal sealed partial class PsvDataService
{
    private const int EkzMkCompletenessMaxLength = 600;

    /// <summary>
    /// Counts EKZMK rows whose NNZVPV equals the normalized number and returns true when there is
    /// at least one.
    /// </summary>
    public bool DocumentNumberExists(string documentNumber, string excludeDocumentNumber)
    {
        // A number that normalizes to null is reported as not taken, and no connection is opened.
        var normalizedNumber = NormalizeDocumentNumber(documentNumber);
        if (normalizedNumber is null)
        {
            return false;
        }

        using var connection = CreateConnection();
        // When @ExcludeDocumentNumber is the empty string, the OR is true for every row and
        // nothing is excluded; otherwise rows equal to it are skipped. Example: number "A1" with
        // exclusion "A1" can never match, so the method returns false even if "A1" is stored.
        const string query = """
SELECT COUNT(1)
FROM dbo.EKZMK
WHERE NNZVPV = @DocumentNumber
  AND (@ExcludeDocumentNumber = N'' OR NNZVPV <> @ExcludeDocumentNumber);
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        // Only the searched value is normalized. The exclusion goes to the server as given, and
        // null becomes the empty string that the query treats as "no exclusion". Both parameters
        // are NVarChar with size 60.
        command.Parameters.Add("@DocumentNumber", System.Data.SqlDbType.NVarChar, 60).Value = normalizedNumber;
        command.Parameters.Add("@ExcludeDocumentNumber", System.Data.SqlDbType.NVarChar, 60).Value = excludeDocumentNumber ?? string.Empty;
        // COUNT(1) always yields exactly one row, so ExecuteScalar returns a number even when
        // nothing matches.
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    public async Task<bool> DocumentNumberExistsAsync(string documentNumber, string excludeDocumentNumber, CancellationToken cancellationToken = default)
    {
        var normalizedNumber = NormalizeDocumentNumber(documentNumber);
        if (normalizedNumber is null)
        {
            return false;
        }

        // The factory returns a connection that is already open, and await using disposes it
        // asynchronously when the method leaves.
        await using var connection = await SqlServerConnectionFactory.Current.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Passes the already-normalized number to the overload that works on an open connection,
        // so normalization runs once here.
        return await DocumentNumberExistsAsync(connection, null, normalizedNumber, excludeDocumentNumber, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists each customer referenced from EKZ.IDFRPDV, with its name taken from FRPD, ordered by
    /// name.
    /// </summary>
    public IReadOnlyList<CustomerReference> LoadCustomers()
    {
        var items = new List<CustomerReference>();

        using var connection = CreateConnection();
        // The inner join drops EKZ rows whose IDFRPDV has no FRPD match. GROUP BY folds many EKZ
        // rows with the same customer into one entry, but two different ids that share a name
        // still give two entries.
        const string query = """
SELECT
    z.IDFRPDV AS CustomerId,
    fr.NMFRPD AS CustomerName
FROM dbo.EKZ z
JOIN dbo.FRPD fr ON fr.IDFRPD = z.IDFRPDV
WHERE z.IDFRPDV IS NOT NULL
GROUP BY z.IDFRPDV, fr.NMFRPD
ORDER BY fr.NMFRPD;
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new CustomerReference
            {
                CustomerId = GetInt32(reader, "CustomerId"),
                CustomerName = GetString(reader, "CustomerName")
            });
        }

        return items;
    }

    /// <summary>
    /// Same query and mapping as LoadCustomers. ConfigureCommandTimeout is the command setup
    /// callback, because the query has no parameters.
    /// </summary>
    public async Task<IReadOnlyList<CustomerReference>> LoadCustomersAsync(CancellationToken cancellationToken = default)
    {
        return await SqlAsync.QueryOpenConnectionAsync(
            SqlServerConnectionFactory.Current,
            """
SELECT
    z.IDFRPDV AS CustomerId,
    fr.NMFRPD AS CustomerName
FROM dbo.EKZ z
JOIN dbo.FRPD fr ON fr.IDFRPD = z.IDFRPDV
WHERE z.IDFRPDV IS NOT NULL
GROUP BY z.IDFRPDV, fr.NMFRPD
ORDER BY fr.NMFRPD;
""",
            reader => new CustomerReference
            {
                CustomerId = GetInt32(reader, "CustomerId"),
                CustomerName = GetString(reader, "CustomerName")
            },
            ConfigureCommandTimeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists PRSN people that have a usable full name, ordered by PRFIO.
    /// </summary>
    public IReadOnlyList<PersonReference> LoadVerifiers()
    {
        var items = new List<PersonReference>();

        using var connection = CreateConnection();
        // NULLIF(LTRIM(RTRIM(...)), N'') turns names that are empty or only spaces into NULL, so
        // those people are left out. A name of " A " passes the filter and is returned untrimmed,
        // since trimming happens only inside the WHERE clause.
        const string query = """
SELECT
    p.IDPRSN AS PersonId,
    p.PRFIO AS FullName
FROM dbo.PRSN p
WHERE NULLIF(LTRIM(RTRIM(p.PRFIO)), N'') IS NOT NULL
ORDER BY p.PRFIO;
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new PersonReference
            {
                PersonId = GetInt32(reader, "PersonId"),
                FullName = GetString(reader, "FullName")
            });
        }

        return items;
    }

    /// <summary>
    /// Async counterpart of LoadVerifiers, with the identical filter and ordering.
    /// </summary>
    public async Task<IReadOnlyList<PersonReference>> LoadVerifiersAsync(CancellationToken cancellationToken = default)
    {
        return await SqlAsync.QueryOpenConnectionAsync(
            SqlServerConnectionFactory.Current,
            """
SELECT
    p.IDPRSN AS PersonId,
    p.PRFIO AS FullName
FROM dbo.PRSN p
WHERE NULLIF(LTRIM(RTRIM(p.PRFIO)), N'') IS NOT NULL
ORDER BY p.PRFIO;
""",
            reader => new PersonReference
            {
                PersonId = GetInt32(reader, "PersonId"),
                FullName = GetString(reader, "FullName")
            },
            ConfigureCommandTimeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the document forms of one document type, together with their link type ids, for the
    /// isPassed flag.
    /// </summary>
    public IReadOnlyList<DocumentFormReference> LoadVerificationDocumentForms(bool isPassed)
    {
        var items = new List<DocumentFormReference>();

        using var connection = CreateConnection();
        // DISTINCT removes only exact duplicate rows. A form linked to several VDODVDD rows with
        // IDSPVDOD = 2 still yields one row per LinkTypeId: a form with link types 4 and 7 appears
        // twice, ordered by link type under the same form name.
        const string query = """
SELECT DISTINCT
    fr.IDFRDMS AS DocumentFormId,
    v.IDVDODVDD AS LinkTypeId,
    sp.NMVDD AS DocumentKindName,
    fr.NMFRD AS DocumentFormName
FROM dbo.FRDMS fr
JOIN dbo.SPVDD sp ON sp.IDSPVDD = fr.IDSPVDD
JOIN dbo.VDODVDD v ON v.IDSPVDD = fr.IDSPVDD
WHERE v.IDSPVDOD = 2
  AND fr.IDSPVDD = @DocumentTypeId
ORDER BY fr.NMFRD, v.IDVDODVDD;
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        // The flag picks the document type id: 6 when isPassed is true, 2 when it is false.
        command.Parameters.Add("@DocumentTypeId", System.Data.SqlDbType.Int).Value = isPassed ? 6 : 2;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new DocumentFormReference
            {
                DocumentFormId = GetInt32(reader, "DocumentFormId"),
                LinkTypeId = GetInt32(reader, "LinkTypeId"),
                DocumentKindName = GetString(reader, "DocumentKindName"),
                DocumentFormName = GetString(reader, "DocumentFormName")
            });
        }

        return items;
    }

    /// <summary>
    /// Async counterpart of LoadVerificationDocumentForms, with the same query, mapping and
    /// flag-to-id rule.
    /// </summary>
    public async Task<IReadOnlyList<DocumentFormReference>> LoadVerificationDocumentFormsAsync(bool isPassed, CancellationToken cancellationToken = default)
    {
        return await SqlAsync.QueryOpenConnectionAsync(
            SqlServerConnectionFactory.Current,
            """
SELECT DISTINCT
    fr.IDFRDMS AS DocumentFormId,
    v.IDVDODVDD AS LinkTypeId,
    sp.NMVDD AS DocumentKindName,
    fr.NMFRD AS DocumentFormName
FROM dbo.FRDMS fr
JOIN dbo.SPVDD sp ON sp.IDSPVDD = fr.IDSPVDD
JOIN dbo.VDODVDD v ON v.IDSPVDD = fr.IDSPVDD
WHERE v.IDSPVDOD = 2
  AND fr.IDSPVDD = @DocumentTypeId
ORDER BY fr.NMFRD, v.IDVDODVDD;
""",
            reader => new DocumentFormReference
            {
                DocumentFormId = GetInt32(reader, "DocumentFormId"),
                LinkTypeId = GetInt32(reader, "LinkTypeId"),
                DocumentKindName = GetString(reader, "DocumentKindName"),
                DocumentFormName = GetString(reader, "DocumentFormName")
            },
            command =>
            {
                // The setup callback is the only place to add parameters here, so it applies the
                // shared timeout setup and then adds @DocumentTypeId before the command runs.
                ConfigureCommandTimeout(command);
                command.Parameters.Add("@DocumentTypeId", System.Data.SqlDbType.Int).Value = isPassed ? 6 : 2;
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads every SPOI row, sorted by name, then code, then id, so rows with equal names keep a
    /// fixed order.
    /// </summary>
    public IReadOnlyList<SpoiDirectoryItem> LoadSpoiItems()
    {
        var items = new List<SpoiDirectoryItem>();

        using var connection = CreateConnection();
        const string query = """
SELECT
    s.IDSPOI AS Id,
    s.KDOI AS Code,
    s.NMOI AS Name
FROM dbo.SPOI s
ORDER BY s.NMOI, s.KDOI, s.IDSPOI;
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new SpoiDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                Code = GetString(reader, "Code"),
                Name = GetString(reader, "Name")
            });
        }

        return items;
    }

    public async Task<IReadOnlyList<SpoiDirectoryItem>> LoadSpoiItemsAsync(CancellationToken cancellationToken = default)
    {
        return await SqlAsync.QueryOpenConnectionAsync(
            SqlServerConnectionFactory.Current,
            """
SELECT
    s.IDSPOI AS Id,
    s.KDOI AS Code,
    s.NMOI AS Name
FROM dbo.SPOI s
ORDER BY s.NMOI, s.KDOI, s.IDSPOI;
""",
            reader => new SpoiDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                Code = GetString(reader, "Code"),
                Name = GetString(reader, "Name")
            },
            ConfigureCommandTimeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts one SPOI row from the normalized item and returns the identity value the server
    /// generated for it.
    /// </summary>
    public int AddSpoiItem(SpoiDirectoryItem item)
    {
        // Normalizing first means the uniqueness checks, the parameters and any duplicate messages
        // all use the same code and name.
        var normalized = NormalizeSpoiItem(item);
        using var connection = CreateConnection();
        const string query = """
INSERT INTO dbo.SPOI
(
    KDOI,
    NMOI
)
VALUES
(
    @Code,
    @Name
);

SELECT CAST(SCOPE_IDENTITY() AS int);
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        // The pre-checks take the open connection, so they must come after Open. They run as
        // separate statements before the insert, with no row id because no row exists yet.
        EnsureSpoiCodeIsUnique(connection, normalized.Code);
        EnsureSpoiNameIsUnique(connection, normalized.Name);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        // Code and name are sent as non-Unicode VarChar parameters with sizes 3 and 80.
        command.Parameters.Add("@Code", System.Data.SqlDbType.VarChar, 3).Value = normalized.Code;
        command.Parameters.Add("@Name", System.Data.SqlDbType.VarChar, 80).Value = normalized.Name;
        try
        {
            // The batch ends with SELECT CAST(SCOPE_IDENTITY() AS int), so ExecuteScalar returns
            // the id created by this insert rather than one created by triggers in other scopes.
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException exception) when (IsSpoiDuplicateCodeViolation(exception))
        {
            // A violation still raised by the server, for example when another session stores the
            // same code between the pre-check and the insert, is routed to the helper that builds
            // the duplicate-code exception.
            throw CreateSpoiDuplicateCodeException(normalized.Code, exception);
        }
        catch (SqlException exception) when (IsSpoiDuplicateNameViolation(exception))
        {
            throw CreateSpoiDuplicateNameException(normalized.Name, exception);
        }
    }

    /// <summary>
    /// Overwrites the code and name of the SPOI row identified by the item's Id.
    /// </summary>
    public void UpdateSpoiItem(SpoiDirectoryItem item)
    {
        var normalized = NormalizeSpoiItem(item);
        // Ids of zero or below mean no record was chosen, and this throws before any connection is
        // opened.
        if (normalized.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись SPOI для изменения.");
        }

        using var connection = CreateConnection();
        const string query = """
UPDATE dbo.SPOI
SET KDOI = @Code,
    NMOI = @Name
WHERE IDSPOI = @Id;

SELECT @@ROWCOUNT;
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        // Here the checks also receive the row's Id, unlike the add path.
        EnsureSpoiCodeIsUnique(connection, normalized.Code, normalized.Id);
        EnsureSpoiNameIsUnique(connection, normalized.Name, normalized.Id);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = normalized.Id;
        command.Parameters.Add("@Code", System.Data.SqlDbType.VarChar, 3).Value = normalized.Code;
        command.Parameters.Add("@Name", System.Data.SqlDbType.VarChar, 80).Value = normalized.Name;
        try
        {
            // A @@ROWCOUNT of zero means no row has this Id. The resulting
            // InvalidOperationException is not a SqlException, so the catch filters below let it
            // through unchanged.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Запись SPOI для изменения не найдена.");
            }
        }
        catch (SqlException exception) when (IsSpoiDuplicateCodeViolation(exception))
        {
            throw CreateSpoiDuplicateCodeException(normalized.Code, exception);
        }
        catch (SqlException exception) when (IsSpoiDuplicateNameViolation(exception))
        {
            throw CreateSpoiDuplicateNameException(normalized.Name, exception);
        }
    }

    /// <summary>
    /// Removes one SPOI row unless something references it, and returns whether it was deleted and,
    /// if not, why.
    /// </summary>
    public SpoiDeleteResult DeleteSpoiItem(int id)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись SPOI для удаления.");
        }

        try
        {
            using var connection = CreateConnection();
            connection.Open();

            // Blockers are looked up on the same connection before deleting. If any are found, the
            // method returns a warning result and sends no DELETE.
            var blockers = LoadSpoiDeleteBlockers(connection, id);
            if (blockers.Count > 0)
            {
                return new SpoiDeleteResult
                {
                    IsDeleted = false,
                    WarningMessage = CreateSpoiDeleteBlockedMessage(blockers)
                };
            }

            const string query = """
DELETE FROM dbo.SPOI
WHERE IDSPOI = @Id;

SELECT @@ROWCOUNT;
""";

            using var command = new SqlCommand(query, connection);
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;
            // Zero affected rows means the id does not exist; this throws instead of returning a
            // result, and the exception escapes because the catch handles only SqlException.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Запись SPOI для удаления не найдена.");
            }

            return new SpoiDeleteResult
            {
                IsDeleted = true
            };
        }
        catch (SqlException exception) when (exception.Number == 547)
        {
            // Error 547 is the SQL Server constraint-conflict error, so a reference the blocker
            // lookup did not report still ends as a not-deleted result with a warning built from
            // the exception. Other SqlExceptions, including ones raised by Open inside the try,
            // propagate.
            return new SpoiDeleteResult
            {
                IsDeleted = false,
                WarningMessage = CreateSpoiDeleteBlockedMessage(exception)
            };
        }
    }

    /// <summary>
    /// Reads every SPNMTP row, sorted by name and then by id so rows with equal names keep a fixed
    /// order.
    /// </summary>
    public IReadOnlyList<SpnmtpDirectoryItem> LoadSpnmtpItems()
    {
        var items = new List<SpnmtpDirectoryItem>();

        using var connection = CreateConnection();
        const string query = """
SELECT
    s.IDSPNMTP AS Id,
    s.NMTP AS Name,
    s.NMTPSP AS SpecialName
FROM dbo.SPNMTP s
ORDER BY s.NMTP, s.IDSPNMTP;
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            items.Add(new SpnmtpDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                Name = GetString(reader, "Name"),
                SpecialName = GetString(reader, "SpecialName")
            });
        }

        return items;
    }

    public async Task<IReadOnlyList<SpnmtpDirectoryItem>> LoadSpnmtpItemsAsync(CancellationToken cancellationToken = default)
    {
        return await SqlAsync.QueryOpenConnectionAsync(
            SqlServerConnectionFactory.Current,
            """
SELECT
    s.IDSPNMTP AS Id,
    s.NMTP AS Name,
    s.NMTPSP AS SpecialName
FROM dbo.SPNMTP s
ORDER BY s.NMTP, s.IDSPNMTP;
""",
            reader => new SpnmtpDirectoryItem
            {
                Id = GetInt32(reader, "Id"),
                Name = GetString(reader, "Name"),
                SpecialName = GetString(reader, "SpecialName")
            },
            ConfigureCommandTimeout,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts one SPNMTP row and returns its new identity. Only Name is checked for uniqueness, so
    /// SpecialName values may repeat.
    /// </summary>
    public int AddSpnmtpItem(SpnmtpDirectoryItem item)
    {
        var normalized = NormalizeSpnmtpItem(item);
        using var connection = CreateConnection();
        const string query = """
INSERT INTO dbo.SPNMTP
(
    NMTP,
    NMTPSP
)
VALUES
(
    @Name,
    @SpecialName
);

SELECT CAST(SCOPE_IDENTITY() AS int);
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        EnsureSpnmtpNameIsUnique(connection, normalized.Name);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        // Name is sent as Unicode NVarChar and SpecialName as non-Unicode VarChar, both with size
        // 150.
        command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 150).Value = normalized.Name;
        // A null SpecialName is sent as DBNull.Value so the column gets SQL NULL, because
        // SqlClient treats a parameter whose Value is null as not supplied.
        command.Parameters.Add("@SpecialName", System.Data.SqlDbType.VarChar, 150).Value = normalized.SpecialName as object ?? DBNull.Value;
        try
        {
            // As with SPOI, the trailing SCOPE_IDENTITY select supplies the returned id.
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException exception) when (IsSpnmtpDuplicateNameViolation(exception))
        {
            // A duplicate-name violation raised by the server after the pre-check passed is turned
            // into the same kind of duplicate-name exception.
            throw CreateSpnmtpDuplicateNameException(normalized.Name, exception);
        }
    }

    /// <summary>
    /// Overwrites the name and special name of the SPNMTP row with the item's Id. A null special
    /// name clears the column through DBNull.Value.
    /// </summary>
    public void UpdateSpnmtpItem(SpnmtpDirectoryItem item)
    {
        var normalized = NormalizeSpnmtpItem(item);
        // Rejects Ids of zero or below before opening a connection.
        if (normalized.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись SPNMTP для изменения.");
        }

        using var connection = CreateConnection();
        const string query = """
UPDATE dbo.SPNMTP
SET NMTP = @Name,
    NMTPSP = @SpecialName
WHERE IDSPNMTP = @Id;

SELECT @@ROWCOUNT;
""";

        using var command = new SqlCommand(query, connection);
        connection.Open();
        // The uniqueness check receives the row's Id, as in the SPOI update.
        EnsureSpnmtpNameIsUnique(connection, normalized.Name, normalized.Id);
        command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
        command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = normalized.Id;
        command.Parameters.Add("@Name", System.Data.SqlDbType.NVarChar, 150).Value = normalized.Name;
        command.Parameters.Add("@SpecialName", System.Data.SqlDbType.VarChar, 150).Value = normalized.SpecialName as object ?? DBNull.Value;
        try
        {
            // Zero affected rows means the Id was not found. That InvalidOperationException is not
            // caught by the SqlException filter.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Запись SPNMTP для изменения не найдена.");
            }
        }
        catch (SqlException exception) when (IsSpnmtpDuplicateNameViolation(exception))
        {
            throw CreateSpnmtpDuplicateNameException(normalized.Name, exception);
        }
    }

    /// <summary>
    /// Same flow as DeleteSpoiItem, applied to SPNMTP: validate the id, look for blockers, delete,
    /// and report a constraint conflict as a warning.
    /// </summary>
    public SpnmtpDeleteResult DeleteSpnmtpItem(int id)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись SPNMTP для удаления.");
        }

        try
        {
            using var connection = CreateConnection();
            connection.Open();

            // Any blocker found here stops the delete and becomes the warning text of the result.
            var blockers = LoadSpnmtpDeleteBlockers(connection, id);
            if (blockers.Count > 0)
            {
                return new SpnmtpDeleteResult
                {
                    IsDeleted = false,
                    WarningMessage = CreateSpnmtpDeleteBlockedMessage(blockers)
                };
            }

            const string query = """
DELETE FROM dbo.SPNMTP
WHERE IDSPNMTP = @Id;

SELECT @@ROWCOUNT;
""";

            using var command = new SqlCommand(query, connection);
            command.CommandTimeout = SqlServerConnectionFactory.Current.Options.CommandTimeoutSeconds;
            command.Parameters.Add("@Id", System.Data.SqlDbType.Int).Value = id;
            // Zero affected rows throws, because the id no longer exists.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Запись SPNMTP для удаления не найдена.");
            }

            return new SpnmtpDeleteResult
            {
                IsDeleted = true
            };
        }
        catch (SqlException exception) when (exception.Number == 547)
        {
            // Error 547 from the DELETE is reported as not deleted, with a warning built from the
            // exception, instead of being rethrown.
            return new SpnmtpDeleteResult
            {
                IsDeleted = false,
                WarningMessage = CreateSpnmtpDeleteBlockedMessage(exception)
            };
        }
    }
}
