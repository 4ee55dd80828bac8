/*
 * Reads and writes two SQL Server tables: FRPD rows, which can point to a parent FRPD row and
 * carry an optional unique GUID, and FRPDVD link rows, which pair an FRPD id with an SPVDDO
 * activity id. Every public method opens and disposes its own connection from
 * ReferenceDirectorySqlHelpers. Each insert or update first normalizes and validates the item. It
 * then opens the connection, runs a uniqueness pre-check on that same connection, binds parameters
 * and executes. A unique-index violation at execute time becomes the same exception the pre-check
 * throws. Each delete looks up referencing rows before deleting and turns a later constraint
 * conflict into a warning result instead of an exception.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace ZENTATIX;

/// <summary>
/// Has no fields, so calls share no state and can be made in any order.
/// </summary>
internal sealed class FrpdDirectoryService
{
    public int AddFrpdItem(FrpdDirectoryItem item)
    {
        // Normalizing first means validation errors (null item, empty or over-long name, over-long
        // GUID or code, self-parent) are thrown before any connection is opened.
        FrpdDirectoryItem normalizedItem = NormalizeFrpdItem(item);
        // A blank GUID was already turned into null by NormalizeNullable, so here every new row
        // gets a GUID: a generated upper-case one when none was given, otherwise the trimmed value
        // as supplied, with its case unchanged.
        string guid = string.IsNullOrWhiteSpace(normalizedItem.Guid)
            ? Guid.NewGuid().ToString().ToUpperInvariant()
            : normalizedItem.Guid!;

        using SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection();
        using SqlCommand command = new(
            """
            INSERT INTO dbo.FRPD
            (
                IDFRPDR,
                NMFRPD,
                KDFRPDLC,
                FRPDGUID,
                DTSZFRPD,
                DTLKFRPD
            )
            VALUES
            (
                @ParentId,
                @Name,
                @LocalCode,
                @Guid,
                @CreatedOn,
                @LiquidatedOn
            );

            SELECT CAST(SCOPE_IDENTITY() AS int);
            """,
            connection);

        // The connection must be open before EnsureFrpdGuidIsUnique, which runs its own command on
        // it.
        connection.Open();
        // A null exclude id means every existing row with this GUID counts as a conflict. The
        // check and the insert are separate statements outside a transaction, so the catch below
        // handles a matching row inserted in between.
        EnsureFrpdGuidIsUnique(connection, guid, null);
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ParentId", normalizedItem.ParentId);
        // Name is non-null and at most 80 characters after NormalizeRequired, which matches the
        // parameter size.
        command.Parameters.Add("@Name", SqlDbType.VarChar, 80).Value = normalizedItem.Name;
        ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@LocalCode", SqlDbType.VarChar, 20, normalizedItem.LocalCode);
        ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Guid", SqlDbType.VarChar, 50, guid);
        ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@CreatedOn", normalizedItem.CreatedOn);
        ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@LiquidatedOn", normalizedItem.LiquidatedOn);

        try
        {
            // The batch's second statement returns SCOPE_IDENTITY() as int, which is the identity
            // value generated by this insert.
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException ex) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(ex, "IX_FRPD_FRPDGUID"))
        {
            // Reports the index violation with the same message as the pre-check, so callers see
            // one error for a duplicate GUID whichever step catches it.
            throw CreateFrpdDuplicateGuidException(guid);
        }
    }

    public int AddFrpdvdItem(FrpdvdDirectoryItem item)
    {
        // Normalization rejects a non-positive FrpdId or ActivityId and keeps only the ids.
        FrpdvdDirectoryItem normalizedItem = NormalizeFrpdvdItem(item);

        using SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection();
        using SqlCommand command = new(
            """
            INSERT INTO dbo.FRPDVD
            (
                IDFRPD,
                IDSPVDDO
            )
            VALUES
            (
                @FrpdId,
                @ActivityId
            );

            SELECT CAST(SCOPE_IDENTITY() AS int);
            """,
            connection);

        connection.Open();
        // The pair (FrpdId, ActivityId) must not already exist. With a null exclude id, any
        // existing link with this pair counts as a conflict.
        EnsureFrpdvdIsUnique(connection, normalizedItem.FrpdId, normalizedItem.ActivityId, null);
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        command.Parameters.Add("@FrpdId", SqlDbType.Int).Value = normalizedItem.FrpdId;
        command.Parameters.Add("@ActivityId", SqlDbType.Int).Value = normalizedItem.ActivityId;

        try
        {
            return Convert.ToInt32(command.ExecuteScalar());
        }
        catch (SqlException ex) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(ex, "XAK1FRPDVD"))
        {
            // A race past the pre-check is caught here by the XAK1FRPDVD index name and gets the
            // same message.
            throw CreateFrpdvdDuplicateException();
        }
    }

    /// <summary>
    /// A delete blocked by references returns IsDeleted = false with a warning. A non-positive id
    /// or a missing row throws InvalidOperationException.
    /// </summary>
    public DirectoryDeleteResult DeleteFrpdItem(int id)
    {
        // The id is checked before any connection is opened.
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись FRPD для удаления.");
        }

        try
        {
            using SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection();
            connection.Open();

            // Collects rows that still reference this id through foreign keys. This turns a
            // blocked delete into a readable warning instead of a raw constraint error.
            List<DeleteBlockerInfo> blockers = ReferenceDirectorySqlHelpers.LoadDeleteBlockersFromForeignKeys(
                connection,
                entityTableName: "FRPD",
                entityId: id);

            // Any blocker stops the method here, and no DELETE is sent.
            if (blockers.Count > 0)
            {
                return new DirectoryDeleteResult
                {
                    IsDeleted = false,
                    WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("FRPD", blockers)
                };
            }

            using SqlCommand command = new(
                """
                DELETE FROM dbo.FRPD
                WHERE IDFRPD = @Id;

                SELECT @@ROWCOUNT;
                """,
                connection);

            command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
            command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

            // @@ROWCOUNT is 0 when no row has this id, for example when it was already deleted.
            // That case throws. The surrounding catch matches only SqlException number 547, so
            // this exception passes through to the caller.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Запись FRPD для удаления не найдена.");
            }

            return new DirectoryDeleteResult
            {
                IsDeleted = true
            };
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            // 547 is SQL Server's constraint-conflict error. It covers a reference added after the
            // blocker lookup and builds the warning from the exception overload of
            // CreateDeleteBlockedMessage.
            return new DirectoryDeleteResult
            {
                IsDeleted = false,
                WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("FRPD", ex)
            };
        }
    }

    /// <summary>
    /// Same flow as DeleteFrpdItem, applied to link rows keyed by IDFRPDVD.
    /// </summary>
    public DirectoryDeleteResult DeleteFrpdvdItem(int id)
    {
        if (id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись FRPDVD для удаления.");
        }

        try
        {
            using SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection();
            connection.Open();

            List<DeleteBlockerInfo> blockers = ReferenceDirectorySqlHelpers.LoadDeleteBlockersFromForeignKeys(
                connection,
                entityTableName: "FRPDVD",
                entityId: id);

            if (blockers.Count > 0)
            {
                return new DirectoryDeleteResult
                {
                    IsDeleted = false,
                    WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("FRPDVD", blockers)
                };
            }

            using SqlCommand command = new(
                """
                DELETE FROM dbo.FRPDVD
                WHERE IDFRPDVD = @Id;

                SELECT @@ROWCOUNT;
                """,
                connection);

            command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
            command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

            // Zero affected rows means the link id does not exist. This throws rather than
            // returning a warning.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Запись FRPDVD для удаления не найдена.");
            }

            return new DirectoryDeleteResult
            {
                IsDeleted = true
            };
        }
        catch (SqlException ex) when (ex.Number == 547)
        {
            // A constraint conflict while deleting a link is returned as a warning, matching the
            // FRPD path.
            return new DirectoryDeleteResult
            {
                IsDeleted = false,
                WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("FRPDVD", ex)
            };
        }
    }

    /// <summary>
    /// Returns every FRPD row, with its parent's name and a comma-separated list of its activity
    /// names.
    /// </summary>
    public IReadOnlyList<FrpdDirectoryItem> LoadFrpdItems()
    {
        // The LEFT JOIN keeps rows with no parent, and their ParentName is NULL. ActivityNames
        // joins the distinct linked names in alphabetical order through FOR XML PATH, and STUFF
        // drops the first two characters. For example, links to B and A give ", A, B" and then "A,
        // B". ISNULL makes a row with no links return an empty string. Rows are sorted by name and
        // then by id, so rows with equal names keep a stable order.
        var items = new List<FrpdDirectoryItem>();

        using SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection();
        using SqlCommand command = new(
            """
            SELECT
                fr.IDFRPD AS Id,
                fr.IDFRPDR AS ParentId,
                parent.NMFRPD AS ParentName,
                fr.NMFRPD AS Name,
                fr.KDFRPDLC AS LocalCode,
                fr.FRPDGUID AS Guid,
                fr.DTSZFRPD AS CreatedOn,
                fr.DTLKFRPD AS LiquidatedOn,
                ISNULL(
                    STUFF((
                        SELECT ', ' + activity.ActivityName
                        FROM
                        (
                            SELECT DISTINCT sp.NMVDDO AS ActivityName
                            FROM dbo.FRPDVD link
                            JOIN dbo.SPVDDO sp ON sp.IDSPVDDO = link.IDSPVDDO
                            WHERE link.IDFRPD = fr.IDFRPD
                        ) activity
                        ORDER BY activity.ActivityName
                        FOR XML PATH(''), TYPE
                    ).value('.', 'nvarchar(max)'), 1, 2, ''),
                    ''
                ) AS ActivityNames
            FROM dbo.FRPD fr
            LEFT JOIN dbo.FRPD parent ON parent.IDFRPD = fr.IDFRPDR
            ORDER BY fr.NMFRPD, fr.IDFRPD;
            """,
            connection);

        // The timeout only needs to be set before ExecuteReader runs.
        connection.Open();
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        using SqlDataReader reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Fills every property the query selects. GUIDs come back as stored, without case
            // changes.
            items.Add(new FrpdDirectoryItem
            {
                ActivityNames = ReferenceDirectorySqlHelpers.GetString(reader, "ActivityNames"),
                CreatedOn = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "CreatedOn"),
                Guid = ReferenceDirectorySqlHelpers.GetString(reader, "Guid"),
                Id = ReferenceDirectorySqlHelpers.GetInt32(reader, "Id"),
                LiquidatedOn = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "LiquidatedOn"),
                LocalCode = ReferenceDirectorySqlHelpers.GetString(reader, "LocalCode"),
                Name = ReferenceDirectorySqlHelpers.GetString(reader, "Name"),
                ParentId = ReferenceDirectorySqlHelpers.GetNullableInt32(reader, "ParentId"),
                ParentName = ReferenceDirectorySqlHelpers.GetString(reader, "ParentName")
            });
        }

        return items;
    }

    /// <summary>
    /// Returns id and name pairs for every FRPD row, in the same name-then-id order as
    /// LoadFrpdItems. The helper runs the query on its own connection.
    /// </summary>
    public IReadOnlyList<DirectoryLookupItem> LoadFrpdReferences()
    {
        return ReferenceDirectorySqlHelpers.LoadLookupItems(
            """
            SELECT
                fr.IDFRPD AS Id,
                fr.NMFRPD AS Name
            FROM dbo.FRPD fr
            ORDER BY fr.NMFRPD, fr.IDFRPD;
            """);
    }

    /// <summary>
    /// An FRPD id with no links, including one that does not exist, gives an empty list. The inner
    /// JOIN leaves out any link whose SPVDDO row is missing.
    /// </summary>
    public IReadOnlyList<FrpdvdDirectoryItem> LoadFrpdvdItems(int frpdId)
    {
        var items = new List<FrpdvdDirectoryItem>();

        using SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection();
        using SqlCommand command = new(
            """
            SELECT
                link.IDFRPDVD AS Id,
                link.IDFRPD AS FrpdId,
                link.IDSPVDDO AS ActivityId,
                sp.NMVDDO AS ActivityName
            FROM dbo.FRPDVD link
            JOIN dbo.SPVDDO sp ON sp.IDSPVDDO = link.IDSPVDDO
            WHERE link.IDFRPD = @FrpdId
            ORDER BY sp.NMVDDO, link.IDFRPDVD;
            """,
            connection);

        connection.Open();
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        // The parameter is bound after Open but before ExecuteReader, which is the only point
        // where it must exist.
        command.Parameters.Add("@FrpdId", SqlDbType.Int).Value = frpdId;
        using SqlDataReader reader = command.ExecuteReader();

        while (reader.Read())
        {
            items.Add(new FrpdvdDirectoryItem
            {
                ActivityId = ReferenceDirectorySqlHelpers.GetInt32(reader, "ActivityId"),
                ActivityName = ReferenceDirectorySqlHelpers.GetString(reader, "ActivityName"),
                FrpdId = ReferenceDirectorySqlHelpers.GetInt32(reader, "FrpdId"),
                Id = ReferenceDirectorySqlHelpers.GetInt32(reader, "Id")
            });
        }

        return items;
    }

    /// <summary>
    /// Same lookup shape as LoadFrpdReferences, but over SPVDDO.
    /// </summary>
    public IReadOnlyList<DirectoryLookupItem> LoadSpvddoReferences()
    {
        return ReferenceDirectorySqlHelpers.LoadLookupItems(
            """
            SELECT
                sp.IDSPVDDO AS Id,
                sp.NMVDDO AS Name
            FROM dbo.SPVDDO sp
            ORDER BY sp.NMVDDO, sp.IDSPVDDO;
            """);
    }

    public void UpdateFrpdItem(FrpdDirectoryItem item)
    {
        // Unlike the insert path, a blank GUID stays null and is bound as the new FRPDGUID value.
        // No replacement GUID is generated on update.
        FrpdDirectoryItem normalizedItem = NormalizeFrpdItem(item);

        // Checked after normalization, so a null item reports its own error first.
        if (normalizedItem.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись FRPD для изменения.");
        }

        using SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection();
        using SqlCommand command = new(
            """
            UPDATE dbo.FRPD
            SET IDFRPDR = @ParentId,
                NMFRPD = @Name,
                KDFRPDLC = @LocalCode,
                FRPDGUID = @Guid,
                DTSZFRPD = @CreatedOn,
                DTLKFRPD = @LiquidatedOn
            WHERE IDFRPD = @Id;

            SELECT @@ROWCOUNT;
            """,
            connection);

        connection.Open();
        // Excluding the row's own id lets an unchanged GUID pass. When the GUID is null, the check
        // is skipped.
        EnsureFrpdGuidIsUnique(connection, normalizedItem.Guid, normalizedItem.Id);
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        command.Parameters.Add("@Id", SqlDbType.Int).Value = normalizedItem.Id;
        ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ParentId", normalizedItem.ParentId);
        command.Parameters.Add("@Name", SqlDbType.VarChar, 80).Value = normalizedItem.Name;
        ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@LocalCode", SqlDbType.VarChar, 20, normalizedItem.LocalCode);
        ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Guid", SqlDbType.VarChar, 50, normalizedItem.Guid);
        ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@CreatedOn", normalizedItem.CreatedOn);
        ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@LiquidatedOn", normalizedItem.LiquidatedOn);

        try
        {
            // Zero affected rows means the id was not found. This exception is thrown inside the
            // try, but the catch filter matches only a SqlException, so it propagates unchanged.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Запись FRPD для изменения не найдена.");
            }
        }
        catch (SqlException ex) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(ex, "IX_FRPD_FRPDGUID"))
        {
            // A concurrent writer that took the same GUID between the check and the UPDATE is
            // reported with the pre-check's message.
            throw CreateFrpdDuplicateGuidException(normalizedItem.Guid);
        }
    }

    /// <summary>
    /// The UPDATE writes only IDSPVDDO. The item's FrpdId is used in the uniqueness check but is
    /// not written to the row.
    /// </summary>
    public void UpdateFrpdvdItem(FrpdvdDirectoryItem item)
    {
        FrpdvdDirectoryItem normalizedItem = NormalizeFrpdvdItem(item);

        if (normalizedItem.Id <= 0)
        {
            throw new InvalidOperationException("Не выбрана запись FRPDVD для изменения.");
        }

        using SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection();
        using SqlCommand command = new(
            """
            UPDATE dbo.FRPDVD
            SET IDSPVDDO = @ActivityId
            WHERE IDFRPDVD = @Id;

            SELECT @@ROWCOUNT;
            """,
            connection);

        connection.Open();
        // The check uses the caller's FrpdId and ActivityId and excludes this link's own id. For
        // example, relinking link 5 to the activity it already has counts zero matches.
        EnsureFrpdvdIsUnique(connection, normalizedItem.FrpdId, normalizedItem.ActivityId, normalizedItem.Id);
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        command.Parameters.Add("@Id", SqlDbType.Int).Value = normalizedItem.Id;
        command.Parameters.Add("@ActivityId", SqlDbType.Int).Value = normalizedItem.ActivityId;

        try
        {
            // A missing link id throws here. The catch below does not intercept it.
            if (Convert.ToInt32(command.ExecuteScalar()) == 0)
            {
                throw new InvalidOperationException("Запись FRPDVD для изменения не найдена.");
            }
        }
        catch (SqlException ex) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(ex, "XAK1FRPDVD"))
        {
            throw CreateFrpdvdDuplicateException();
        }
    }

    /// <summary>
    /// The GUID is interpolated into the message. Every caller passes a non-null GUID by the point
    /// where this can be reached.
    /// </summary>
    private static InvalidOperationException CreateFrpdDuplicateGuidException(string? guid)
    {
        return new InvalidOperationException($"GUID подразделения \"{guid}\" уже существует в справочнике.");
    }

    /// <summary>
    /// Shared by the pre-check and the index-violation catch, so both report the same text.
    /// </summary>
    private static InvalidOperationException CreateFrpdvdDuplicateException()
    {
        return new InvalidOperationException("Выбранный вид деятельности уже существует у этой организации/подразделения.");
    }

    private static void EnsureFrpdGuidIsUnique(
        SqlConnection connection,
        string? guid,
        int? excludeId)
    {
        // A null or blank GUID is never checked for uniqueness.
        if (string.IsNullOrWhiteSpace(guid))
        {
            return;
        }

        using SqlCommand command = new(
            """
            SELECT COUNT(1)
            FROM dbo.FRPD
            WHERE FRPDGUID = @Guid
              AND (@ExcludeId IS NULL OR IDFRPD <> @ExcludeId);
            """,
            connection);
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        command.Parameters.Add("@Guid", SqlDbType.VarChar, 50).Value = guid;
        ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ExcludeId", excludeId);

        // Any count above zero means another row already holds the GUID.
        if (Convert.ToInt32(command.ExecuteScalar()) > 0)
        {
            throw CreateFrpdDuplicateGuidException(guid);
        }
    }

    /// <summary>
    /// Has no blank short-circuit, because both ids were already validated as positive by
    /// NormalizeFrpdvdItem.
    /// </summary>
    private static void EnsureFrpdvdIsUnique(
        SqlConnection connection,
        int frpdId,
        int activityId,
        int? excludeId)
    {
        using SqlCommand command = new(
            """
            SELECT COUNT(1)
            FROM dbo.FRPDVD
            WHERE IDFRPD = @FrpdId
              AND IDSPVDDO = @ActivityId
              AND (@ExcludeId IS NULL OR IDFRPDVD <> @ExcludeId);
            """,
            connection);
        // Sets the timeout the same way as every other command in this class, through the helper.
        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
        command.Parameters.Add("@FrpdId", SqlDbType.Int).Value = frpdId;
        command.Parameters.Add("@ActivityId", SqlDbType.Int).Value = activityId;
        ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ExcludeId", excludeId);

        // Any matching link other than the excluded one counts as a duplicate pair.
        if (Convert.ToInt32(command.ExecuteScalar()) > 0)
        {
            throw CreateFrpdvdDuplicateException();
        }
    }

    /// <summary>
    /// Trims the value and rejects null, empty or whitespace-only input. Length is measured after
    /// trimming, so "  ab  " becomes "ab", with length 2, which is checked against maxLength.
    /// </summary>
    private static string NormalizeRequired(string? value, int maxLength, string fieldDisplayName)
    {
        string normalized = string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim();

        if (normalized.Length == 0)
        {
            throw new InvalidOperationException($"Укажите {fieldDisplayName}.");
        }

        if (normalized.Length > maxLength)
        {
            throw new InvalidOperationException($"{fieldDisplayName} не должно превышать {maxLength} символов.");
        }

        return normalized;
    }

    /// <summary>
    /// Whitespace-only input becomes null, so optional fields are never stored as empty strings.
    /// Only non-null values are checked against maxLength.
    /// </summary>
    private static string? NormalizeNullable(string? value, int maxLength, string fieldDisplayName)
    {
        string? normalized = string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();

        if (normalized is not null && normalized.Length > maxLength)
        {
            throw new InvalidOperationException($"{fieldDisplayName} не должно превышать {maxLength} символов.");
        }

        return normalized;
    }

    /// <summary>
    /// Builds a new item instead of changing the caller's. ParentName and ActivityNames are not
    /// copied, so the write paths never use them.
    /// </summary>
    private static FrpdDirectoryItem NormalizeFrpdItem(FrpdDirectoryItem item)
    {
        if (item is null)
        {
            throw new InvalidOperationException("Не передана запись FRPD.");
        }

        // A ParentId of zero or less becomes null, which is written as no parent.
        FrpdDirectoryItem normalized = new()
        {
            CreatedOn = item.CreatedOn,
            Guid = NormalizeNullable(item.Guid, 50, "GUID подразделения"),
            Id = item.Id,
            LiquidatedOn = item.LiquidatedOn,
            LocalCode = NormalizeNullable(item.LocalCode, 20, "Локальный код организации/подразделения"),
            Name = NormalizeRequired(item.Name, 80, "организацию/подразделение"),
            ParentId = item.ParentId is > 0 ? item.ParentId : null
        };

        // Runs only for existing rows (Id > 0) and compares the parent only with the row's own id.
        if (normalized.Id > 0 && normalized.ParentId == normalized.Id)
        {
            throw new InvalidOperationException("Организация/подразделение не может ссылаться на себя как на родительскую запись.");
        }

        return normalized;
    }

    /// <summary>
    /// Validates both foreign ids here. Id is copied without a check, and the update path checks it
    /// afterwards.
    /// </summary>
    private static FrpdvdDirectoryItem NormalizeFrpdvdItem(FrpdvdDirectoryItem item)
    {
        if (item is null)
        {
            throw new InvalidOperationException("Не передана запись FRPDVD.");
        }

        if (item.FrpdId <= 0)
        {
            throw new InvalidOperationException("Не выбрана организация/подразделение для вида деятельности.");
        }

        if (item.ActivityId <= 0)
        {
            throw new InvalidOperationException("Укажите вид деятельности организации.");
        }

        // The copy keeps only the three ids, so ActivityName never reaches a write.
        return new FrpdvdDirectoryItem
        {
            ActivityId = item.ActivityId,
            FrpdId = item.FrpdId,
            Id = item.Id
        };
    }
}
