/*
 * Reads and edits four linked kinds of rows: person cards (PRSN), each person's links to
 * organizations (PRFR), and the activity rows (PRFRVD) and stamp rows (PRDSPV) attached to each
 * link. It also loads four plain Id/Name lists for pickers. Every public method opens its own
 * connection through ReferenceDirectorySqlHelpers, runs parameterized SQL and disposes the
 * connection, so calls share no state and can come in any order. A write first normalizes and
 * validates the item, then runs uniqueness pre-checks on the same open connection, fills
 * parameters and executes, and turns duplicate-index exceptions into the same messages the
 * pre-checks give. A delete looks for rows that still refer to the record, returns a result object
 * instead of deleting when any are found, and also maps error 547 into that result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace ZENTATIX
{
    /// <summary>
    /// Сервис, который объединяет все справочники, связанные с таблицами: PRSN, PRFR, PRFRVD, PRDSPV.
    /// </summary>
    internal sealed class PrsnDirectoryService
    {
        /// <summary>
        /// Загружает карточки PRSN вместе с агрегированными списками организаций, видов деятельности и клейм.
        /// </summary>
        public IReadOnlyList<PrsnDirectoryItem> LoadPrsnItems()
        {
            // Each of the three aggregate columns uses the T-SQL string-joining idiom. The inner
            // DISTINCT removes repeated names across several PRFR rows of the person. FOR XML
            // PATH('') glues ', ' + name for every row in name order. .value('.', 'nvarchar(max)')
            // turns the XML back into plain text, and STUFF(..., 1, 2, '') cuts the leading ", ".
            // For names Alpha and Beta this gives ", Alpha, Beta" and then "Alpha, Beta". When the
            // person has no matching rows the subquery yields NULL, and ISNULL turns that into an
            // empty string.
            const string sql = @"
SELECT
    person.IDPRSN AS Id,
    person.PRFIO AS FullName,
    person.PRFM AS LastName,
    person.PRNM AS FirstName,
    person.PROT AS Patronymic,
    person.TEL AS Phone,
    person.EMAIL AS Email,
    person.DSPRSN AS Notes,
    person.GUIDPRSN AS Guid,
    person.PRDPID AS ExternalId,
    ISNULL(
        STUFF((
            SELECT ', ' + org.OrganizationName
            FROM
            (
                SELECT DISTINCT ref.NMFRPD AS OrganizationName
                FROM dbo.PRFR employment
                JOIN dbo.FRPD ref ON ref.IDFRPD = employment.IDFRPD
                WHERE employment.IDPRSN = person.IDPRSN
            ) org
            ORDER BY org.OrganizationName
            FOR XML PATH(''), TYPE
        ).value('.', 'nvarchar(max)'), 1, 2, ''),
        ''
    ) AS OrganizationNames,
    ISNULL(
        STUFF((
            SELECT ', ' + activity.ActivityName
            FROM
            (
                SELECT DISTINCT ref.NMVDPR AS ActivityName
                FROM dbo.PRFR employment
                JOIN dbo.PRFRVD link ON link.IDPRFR = employment.IDPRFR
                JOIN dbo.SPVDPR ref ON ref.IDSPVDPR = link.IDSPVDPR
                WHERE employment.IDPRSN = person.IDPRSN
            ) activity
            ORDER BY activity.ActivityName
            FOR XML PATH(''), TYPE
        ).value('.', 'nvarchar(max)'), 1, 2, ''),
        ''
    ) AS ActivityNames,
    ISNULL(
        STUFF((
            SELECT ', ' + stamp.StampName
            FROM
            (
                SELECT DISTINCT ref.NMVDMK + ' [' + stampLink.SHFKL + ']' AS StampName
                FROM dbo.PRFR employment
                JOIN dbo.PRDSPV stampLink ON stampLink.IDPRFR = employment.IDPRFR
                JOIN dbo.SPVDMK ref ON ref.IDSPVDMK = stampLink.IDSPVDMK
                WHERE employment.IDPRSN = person.IDPRSN
            ) stamp
            ORDER BY stamp.StampName
            FOR XML PATH(''), TYPE
        ).value('.', 'nvarchar(max)'), 1, 2, ''),
        ''
    ) AS StampNames
FROM dbo.PRSN person
ORDER BY person.PRFIO, person.IDPRSN;";

            // Rows are appended in the order the SQL returns them: by full name, then by IDPRSN.
            // Persons with equal names therefore keep a stable order between loads.
            List<PrsnDirectoryItem> items = new List<PrsnDirectoryItem>();

            // A new connection is made for this call alone, and the using blocks dispose the
            // command and the connection even when the query or the mapping throws.
            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // CommandTimeout is read when the command executes, so setting it after Open still
                // applies to ExecuteReader below.
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    // An empty PRSN table gives zero iterations and an empty list, not null.
                    while (reader.Read())
                    {
                        // Columns are read by their AS aliases in the SQL above, so renaming an
                        // alias there requires changing the matching string here.
                        items.Add(new PrsnDirectoryItem
                        {
                            ActivityNames = ReferenceDirectorySqlHelpers.GetString(reader, "ActivityNames"),
                            Email = ReferenceDirectorySqlHelpers.GetString(reader, "Email"),
                            ExternalId = ReferenceDirectorySqlHelpers.GetString(reader, "ExternalId"),
                            FirstName = ReferenceDirectorySqlHelpers.GetString(reader, "FirstName"),
                            FullName = ReferenceDirectorySqlHelpers.GetString(reader, "FullName"),
                            Guid = ReferenceDirectorySqlHelpers.GetString(reader, "Guid"),
                            Id = ReferenceDirectorySqlHelpers.GetInt32(reader, "Id"),
                            LastName = ReferenceDirectorySqlHelpers.GetString(reader, "LastName"),
                            Notes = ReferenceDirectorySqlHelpers.GetString(reader, "Notes"),
                            OrganizationNames = ReferenceDirectorySqlHelpers.GetString(reader, "OrganizationNames"),
                            Patronymic = ReferenceDirectorySqlHelpers.GetString(reader, "Patronymic"),
                            Phone = ReferenceDirectorySqlHelpers.GetString(reader, "Phone"),
                            StampNames = ReferenceDirectorySqlHelpers.GetString(reader, "StampNames")
                        });
                    }
                }
            }

            // The concrete List is handed out typed as IReadOnlyList.
            return items;
        }

        /// <summary>
        /// Загружает связки PRFR для выбранной записи PRSN вместе со списками видов деятельности и клейм.
        /// </summary>
        public IReadOnlyList<PrfrDirectoryItem> LoadPrfrItems(int personId)
        {
            // Unlike the person query, the aggregates here look only at rows linked to this one
            // PRFR row. The inner JOIN to FRPD drops employment rows whose organization row is
            // missing. The LEFT JOIN to SPDL keeps rows without a position, and for those
            // PositionName comes back NULL. Results are ordered by organization name, then by
            // IDPRFR.
            const string sql = @"
SELECT
    employment.IDPRFR AS EmploymentId,
    employment.IDPRSN AS PersonId,
    employment.IDFRPD AS OrganizationId,
    org.NMFRPD AS OrganizationName,
    employment.IDSPDL AS PositionId,
    post.NMDL AS PositionName,
    employment.DTPRM AS HireDate,
    employment.DTYVL AS DismissalDate,
    employment.DTDLJ AS PositionStartDate,
    employment.DTPLP AS QualificationPlanDate,
    employment.DTPOT AS LastVacationStartDate,
    employment.DTOPOT AS LastVacationEndDate,
    employment.DTBOT AS NextVacationStartDate,
    employment.DTOBOT AS NextVacationEndDate,
    employment.TABNN AS PersonnelNumber,
    employment.PRFRGUID AS Guid,
    employment.PRFRPIN AS PinHash,
    employment.DTPIN AS PinChangedAt,
    employment.ISAUTHPIN AS IsPinAuth,
    ISNULL(
        STUFF((
            SELECT ', ' + activity.ActivityName
            FROM
            (
                SELECT DISTINCT ref.NMVDPR AS ActivityName
                FROM dbo.PRFRVD link
                JOIN dbo.SPVDPR ref ON ref.IDSPVDPR = link.IDSPVDPR
                WHERE link.IDPRFR = employment.IDPRFR
            ) activity
            ORDER BY activity.ActivityName
            FOR XML PATH(''), TYPE
        ).value('.', 'nvarchar(max)'), 1, 2, ''),
        ''
    ) AS ActivityNames,
    ISNULL(
        STUFF((
            SELECT ', ' + stamp.StampName
            FROM
            (
                SELECT DISTINCT ref.NMVDMK + ' [' + stampLink.SHFKL + ']' AS StampName
                FROM dbo.PRDSPV stampLink
                JOIN dbo.SPVDMK ref ON ref.IDSPVDMK = stampLink.IDSPVDMK
                WHERE stampLink.IDPRFR = employment.IDPRFR
            ) stamp
            ORDER BY stamp.StampName
            FOR XML PATH(''), TYPE
        ).value('.', 'nvarchar(max)'), 1, 2, ''),
        ''
    ) AS StampNames
FROM dbo.PRFR employment
JOIN dbo.FRPD org ON org.IDFRPD = employment.IDFRPD
LEFT JOIN dbo.SPDL post ON post.IDSPDL = employment.IDSPDL
WHERE employment.IDPRSN = @PersonId
ORDER BY org.NMFRPD, employment.IDPRFR;";

            List<PrfrDirectoryItem> items = new List<PrfrDirectoryItem>();

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                // The person id goes in as a typed int parameter. A non-positive id isn't rejected
                // here; the query only matches rows whose IDPRSN equals it.
                command.Parameters.Add("@PersonId", SqlDbType.Int).Value = personId;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Position id, dates and the PIN flag are read with the nullable getters
                        // because the columns can hold NULL, and PositionId can also be NULL
                        // through the LEFT JOIN. Ids from FRPD and PRFR are read as plain ints.
                        items.Add(new PrfrDirectoryItem
                        {
                            ActivityNames = ReferenceDirectorySqlHelpers.GetString(reader, "ActivityNames"),
                            DismissalDate = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "DismissalDate"),
                            EmploymentId = ReferenceDirectorySqlHelpers.GetInt32(reader, "EmploymentId"),
                            Guid = ReferenceDirectorySqlHelpers.GetString(reader, "Guid"),
                            HireDate = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "HireDate"),
                            IsPinAuth = ReferenceDirectorySqlHelpers.GetNullableBoolean(reader, "IsPinAuth"),
                            LastVacationEndDate = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "LastVacationEndDate"),
                            LastVacationStartDate = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "LastVacationStartDate"),
                            NextVacationEndDate = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "NextVacationEndDate"),
                            NextVacationStartDate = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "NextVacationStartDate"),
                            OrganizationId = ReferenceDirectorySqlHelpers.GetInt32(reader, "OrganizationId"),
                            OrganizationName = ReferenceDirectorySqlHelpers.GetString(reader, "OrganizationName"),
                            PersonId = ReferenceDirectorySqlHelpers.GetInt32(reader, "PersonId"),
                            PersonnelNumber = ReferenceDirectorySqlHelpers.GetString(reader, "PersonnelNumber"),
                            PinChangedAt = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "PinChangedAt"),
                            PinHash = ReferenceDirectorySqlHelpers.GetString(reader, "PinHash"),
                            PositionId = ReferenceDirectorySqlHelpers.GetNullableInt32(reader, "PositionId"),
                            PositionName = ReferenceDirectorySqlHelpers.GetString(reader, "PositionName"),
                            PositionStartDate = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "PositionStartDate"),
                            QualificationPlanDate = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "QualificationPlanDate"),
                            StampNames = ReferenceDirectorySqlHelpers.GetString(reader, "StampNames")
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Загружает связанные с выбранной записью PRFR выбранные PRFRVD.
        /// </summary>
        public IReadOnlyList<PrfrvdDirectoryItem> LoadPrfrvdItems(int employmentId)
        {
            // Lists every activity link of one PRFR row with its name from SPVDPR. Ordering by
            // name and then by IDPRFRVD keeps equal names in a fixed order.
            const string sql = @"
SELECT
    link.IDPRFRVD AS Id,
    link.IDPRFR AS EmploymentId,
    link.IDSPVDPR AS ActivityId,
    ref.NMVDPR AS ActivityName
FROM dbo.PRFRVD link
JOIN dbo.SPVDPR ref ON ref.IDSPVDPR = link.IDSPVDPR
WHERE link.IDPRFR = @EmploymentId
ORDER BY ref.NMVDPR, link.IDPRFRVD;";

            List<PrfrvdDirectoryItem> items = new List<PrfrvdDirectoryItem>();

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                // The employment id isn't validated here. A value that matches no row returns an
                // empty list.
                command.Parameters.Add("@EmploymentId", SqlDbType.Int).Value = employmentId;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        items.Add(new PrfrvdDirectoryItem
                        {
                            ActivityId = ReferenceDirectorySqlHelpers.GetInt32(reader, "ActivityId"),
                            ActivityName = ReferenceDirectorySqlHelpers.GetString(reader, "ActivityName"),
                            EmploymentId = ReferenceDirectorySqlHelpers.GetInt32(reader, "EmploymentId"),
                            Id = ReferenceDirectorySqlHelpers.GetInt32(reader, "Id")
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Загружает связанные с выбранной записью PRFR записи PRDSPV.
        /// </summary>
        public IReadOnlyList<PrdspvDirectoryItem> LoadPrdspvItems(int employmentId)
        {
            // Lists the stamp rows of one PRFR row with the stamp type name. They are sorted by
            // type name, then stamp code, then id, so rows that tie on name and code still keep a
            // fixed order.
            const string sql = @"
SELECT
    stamp.IDPRDSPV AS Id,
    stamp.IDPRFR AS EmploymentId,
    stamp.IDSPVDMK AS StampTypeId,
    kind.NMVDMK AS StampTypeName,
    stamp.SHFKL AS StampCode,
    stamp.DTPLKL AS ReceivedOn,
    stamp.DISV AS Notes
FROM dbo.PRDSPV stamp
JOIN dbo.SPVDMK kind ON kind.IDSPVDMK = stamp.IDSPVDMK
WHERE stamp.IDPRFR = @EmploymentId
ORDER BY kind.NMVDMK, stamp.SHFKL, stamp.IDPRDSPV;";

            List<PrdspvDirectoryItem> items = new List<PrdspvDirectoryItem>();

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@EmploymentId", SqlDbType.Int).Value = employmentId;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // ReceivedOn is read as a nullable date because DTPLKL may be NULL. The
                        // normalizer never requires it when saving.
                        items.Add(new PrdspvDirectoryItem
                        {
                            EmploymentId = ReferenceDirectorySqlHelpers.GetInt32(reader, "EmploymentId"),
                            Id = ReferenceDirectorySqlHelpers.GetInt32(reader, "Id"),
                            Notes = ReferenceDirectorySqlHelpers.GetString(reader, "Notes"),
                            ReceivedOn = ReferenceDirectorySqlHelpers.GetNullableDateTime(reader, "ReceivedOn"),
                            StampCode = ReferenceDirectorySqlHelpers.GetString(reader, "StampCode"),
                            StampTypeId = ReferenceDirectorySqlHelpers.GetInt32(reader, "StampTypeId"),
                            StampTypeName = ReferenceDirectorySqlHelpers.GetString(reader, "StampTypeName")
                        });
                    }
                }
            }

            return items;
        }

        /// <summary>
        /// Загружает справочник организаций из таблицы FRPD для комбобокса.
        /// </summary>
        public IReadOnlyList<DirectoryLookupItem> LoadFrpdReferences()
        {
            // Each lookup query exposes the same two aliases, Id and Name, and is sorted by name
            // and then id. The shared loader can then map all four lists in the same way.
            const string sql = @"
SELECT
    fr.IDFRPD AS Id,
    fr.NMFRPD AS Name
FROM dbo.FRPD fr
ORDER BY fr.NMFRPD, fr.IDFRPD;";

            // The SQL text is passed to the shared helper, which opens its own connection for this
            // single query.
            return ReferenceDirectorySqlHelpers.LoadLookupItems(sql);
        }

        /// <summary>
        /// Загружает справочник должностей из таблицы SPDL для комбобокса.
        /// </summary>
        public IReadOnlyList<DirectoryLookupItem> LoadSpdlReferences()
        {
            // Positions for the PRFR editor. PRFR rows may leave the position empty, which is
            // stored as NULL.
            const string sql = @"
SELECT
    ref.IDSPDL AS Id,
    ref.NMDL AS Name
FROM dbo.SPDL ref
ORDER BY ref.NMDL, ref.IDSPDL;";

            return ReferenceDirectorySqlHelpers.LoadLookupItems(sql);
        }

        /// <summary>
        /// Загружает справочник видов деятельности персонала из таблицы SPVDPR для комбобокса.
        /// </summary>
        public IReadOnlyList<DirectoryLookupItem> LoadSpvdprReferences()
        {
            // Activity types. A chosen Id becomes PRFRVD.IDSPVDPR through AddPrfrvdItem or
            // UpdatePrfrvdItem.
            const string sql = @"
SELECT
    ref.IDSPVDPR AS Id,
    ref.NMVDPR AS Name
FROM dbo.SPVDPR ref
ORDER BY ref.NMVDPR, ref.IDSPVDPR;";

            return ReferenceDirectorySqlHelpers.LoadLookupItems(sql);
        }

        /// <summary>
        /// Загружает справочник видов клеймов из таблицы SPVDMK для комбобокса.
        /// </summary>
        public IReadOnlyList<DirectoryLookupItem> LoadSpvdmkReferences()
        {
            // Stamp types. A chosen Id becomes PRDSPV.IDSPVDMK, and each PRFR row may hold each
            // type only once.
            const string sql = @"
SELECT
    ref.IDSPVDMK AS Id,
    ref.NMVDMK AS Name
FROM dbo.SPVDMK ref
ORDER BY ref.NMVDMK, ref.IDSPVDMK;";

            return ReferenceDirectorySqlHelpers.LoadLookupItems(sql);
        }

        /// <summary>
        /// Обновляет карточку выбранной записи PRSN.
        /// </summary>
        public void UpdatePrsnItem(PrsnDirectoryItem item)
        {
            // Normalization runs first. A null item or an invalid field therefore throws before
            // the id check and before any connection is opened.
            PrsnDirectoryItem normalizedItem = NormalizePrsnItem(item);

            // An Id of zero or less means no existing row was chosen. Updating needs a real key.
            if (normalizedItem.Id <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись PRSN для изменения.");
            }

            // The UPDATE and SELECT @@ROWCOUNT run as one batch. ExecuteScalar returns the number
            // of rows the UPDATE changed: 1 for an existing id, 0 for an unknown one.
            const string sql = @"
UPDATE dbo.PRSN
SET PRFIO = @FullName,
    PRFM = @LastName,
    PRNM = @FirstName,
    PROT = @Patronymic,
    TEL = @Phone,
    EMAIL = @Email,
    DSPRSN = @Notes,
    GUIDPRSN = @Guid,
    PRDPID = @ExternalId
WHERE IDPRSN = @Id;

SELECT @@ROWCOUNT;";

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // Both pre-checks run on this already-open connection before the update and pass
                // the record's own Id. The record being saved is therefore not counted as its own
                // duplicate.
                EnsurePrsnFullNameAndExternalIdUnique(connection, normalizedItem.FullName, normalizedItem.ExternalId, normalizedItem.Id);
                EnsurePrsnGuidIsUnique(connection, normalizedItem.Guid, normalizedItem.Id);

                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                // Only the update needs @Id. PopulatePrsnCommand adds the field parameters that
                // the insert and the update share.
                command.Parameters.Add("@Id", SqlDbType.Int).Value = normalizedItem.Id;
                PopulatePrsnCommand(command, normalizedItem);

                try
                {
                    // A count of 0 means no row has this Id. The InvalidOperationException thrown
                    // here isn't a SqlException, so the catch filters below don't intercept it.
                    if (System.Convert.ToInt32(command.ExecuteScalar()) == 0)
                    {
                        throw new InvalidOperationException("Запись PRSN для изменения не найдена.");
                    }
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRSN_PRFIO_PRDPID"))
                {
                    // If the helper identifies the SqlException as a violation of
                    // IX_PRSN_PRFIO_PRDPID even though the pre-check passed, the same message as
                    // the pre-check is raised, so the caller sees one wording either way.
                    throw CreatePrsnDuplicateFullNameException(normalizedItem.FullName, normalizedItem.ExternalId);
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRSN_GUIDPRSN"))
                {
                    // The same mapping for the GUID index. This catch is reached only for a
                    // non-blank GUID, because the pre-check skips blank ones.
                    throw CreatePrsnDuplicateGuidException(normalizedItem.Guid);
                }
            }
        }

        /// <summary>
        /// Добавляет новую карточку PRSN и возвращает созданный идентификатор.
        /// </summary>
        public int AddPrsnItem(PrsnDirectoryItem item)
        {
            // The insert ignores item.Id. The key comes from the identity column and is returned
            // to the caller.
            PrsnDirectoryItem normalizedItem = NormalizePrsnItem(item);

            // SCOPE_IDENTITY() returns the identity created by this batch's INSERT. Identities
            // created in other scopes, such as triggers, don't change it. The CAST makes the
            // scalar an int for Convert.ToInt32.
            const string sql = @"
INSERT INTO dbo.PRSN
(
    PRFIO,
    PRFM,
    PRNM,
    PROT,
    TEL,
    EMAIL,
    DSPRSN,
    GUIDPRSN,
    PRDPID
)
VALUES
(
    @FullName,
    @LastName,
    @FirstName,
    @Patronymic,
    @Phone,
    @Email,
    @Notes,
    @Guid,
    @ExternalId
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // A null exclude id lets the pre-checks compare against every existing row,
                // because there is no saved row of our own yet.
                EnsurePrsnFullNameAndExternalIdUnique(connection, normalizedItem.FullName, normalizedItem.ExternalId, null);
                EnsurePrsnGuidIsUnique(connection, normalizedItem.Guid, null);

                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                PopulatePrsnCommand(command, normalizedItem);

                try
                {
                    // The returned number is the new IDPRSN, which callers can use to select the
                    // new card.
                    return System.Convert.ToInt32(command.ExecuteScalar());
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRSN_PRFIO_PRDPID"))
                {
                    throw CreatePrsnDuplicateFullNameException(normalizedItem.FullName, normalizedItem.ExternalId);
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRSN_GUIDPRSN"))
                {
                    throw CreatePrsnDuplicateGuidException(normalizedItem.Guid);
                }
            }
        }

        /// <summary>
        /// Обновляет выбранную запись PRFR.
        /// </summary>
        public void UpdatePrfrItem(PrfrDirectoryItem item)
        {
            PrfrDirectoryItem normalizedItem = NormalizePrfrItem(item);

            // Checked after normalization, so a null item fails with the missing-record message
            // rather than this one.
            if (normalizedItem.EmploymentId <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись PRFR для изменения.");
            }

            // The UPDATE rewrites IDPRSN and IDFRPD too, so it can move the link to another person
            // or organization. Both uniqueness checks below are run against those new values.
            const string sql = @"
UPDATE dbo.PRFR
SET IDFRPD = @OrganizationId,
    IDPRSN = @PersonId,
    IDSPDL = @PositionId,
    DTPRM = @HireDate,
    DTYVL = @DismissalDate,
    DTDLJ = @PositionStartDate,
    DTPLP = @QualificationPlanDate,
    DTPOT = @LastVacationStartDate,
    DTOPOT = @LastVacationEndDate,
    DTBOT = @NextVacationStartDate,
    DTOBOT = @NextVacationEndDate,
    TABNN = @PersonnelNumber,
    PRFRGUID = @Guid,
    PRFRPIN = @PinHash,
    DTPIN = @PinChangedAt,
    ISAUTHPIN = @IsPinAuth
WHERE IDPRFR = @Id;

SELECT @@ROWCOUNT;";

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // The person/organization pair must not already be used by another PRFR row. The
                // row's own IDPRFR is excluded so that saving it unchanged passes.
                EnsurePrfrPairIsUnique(connection, normalizedItem.PersonId, normalizedItem.OrganizationId, normalizedItem.EmploymentId);
                // GUID uniqueness is checked only when a GUID is set. The helper returns at once
                // for a null GUID.
                EnsurePrfrGuidIsUnique(connection, normalizedItem.Guid, normalizedItem.EmploymentId);

                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                // @Id binds the WHERE clause. PopulatePrfrCommand adds all the SET parameters.
                command.Parameters.Add("@Id", SqlDbType.Int).Value = normalizedItem.EmploymentId;
                PopulatePrfrCommand(command, normalizedItem);

                try
                {
                    // A row count of 0 means the IDPRFR no longer exists. This is reported as not
                    // found rather than as success.
                    if (System.Convert.ToInt32(command.ExecuteScalar()) == 0)
                    {
                        throw new InvalidOperationException("Запись PRFR для изменения не найдена.");
                    }
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRFR_IDFRPD_IDPRSN"))
                {
                    // A pair-index violation gets the same fixed message the pre-check uses, with
                    // no values in it.
                    throw CreatePrfrDuplicatePairException();
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRFR_PRFRGUID"))
                {
                    throw CreatePrfrDuplicateGuidException(normalizedItem.Guid);
                }
            }
        }

        /// <summary>
        /// Добавляет новую запись PRFR и возвращает созданный идентификатор.
        /// </summary>
        public int AddPrfrItem(PrfrDirectoryItem item)
        {
            // Normalization also checks that PersonId and OrganizationId are positive. The insert
            // therefore never runs without both foreign keys.
            PrfrDirectoryItem normalizedItem = NormalizePrfrItem(item);

            const string sql = @"
INSERT INTO dbo.PRFR
(
    IDFRPD,
    IDPRSN,
    IDSPDL,
    DTPRM,
    DTYVL,
    DTDLJ,
    DTPLP,
    DTPOT,
    DTOPOT,
    DTBOT,
    DTOBOT,
    TABNN,
    PRFRGUID,
    PRFRPIN,
    DTPIN,
    ISAUTHPIN
)
VALUES
(
    @OrganizationId,
    @PersonId,
    @PositionId,
    @HireDate,
    @DismissalDate,
    @PositionStartDate,
    @QualificationPlanDate,
    @LastVacationStartDate,
    @LastVacationEndDate,
    @NextVacationStartDate,
    @NextVacationEndDate,
    @PersonnelNumber,
    @Guid,
    @PinHash,
    @PinChangedAt,
    @IsPinAuth
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // With no exclude id the pair check counts every PRFR row, so any existing link of
                // this person to this organization blocks the insert.
                EnsurePrfrPairIsUnique(connection, normalizedItem.PersonId, normalizedItem.OrganizationId, null);
                EnsurePrfrGuidIsUnique(connection, normalizedItem.Guid, null);

                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                PopulatePrfrCommand(command, normalizedItem);

                try
                {
                    // Returns the new IDPRFR from SCOPE_IDENTITY. Activities and stamps are then
                    // added against this id.
                    return System.Convert.ToInt32(command.ExecuteScalar());
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRFR_IDFRPD_IDPRSN"))
                {
                    throw CreatePrfrDuplicatePairException();
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRFR_PRFRGUID"))
                {
                    throw CreatePrfrDuplicateGuidException(normalizedItem.Guid);
                }
            }
        }

        /// <summary>
        /// Обновляет выбранную запись PRFRVD.
        /// </summary>
        public void UpdatePrfrvdItem(PrfrvdDirectoryItem item)
        {
            // Both EmploymentId and ActivityId must be positive here, even though only ActivityId
            // is written by the UPDATE.
            PrfrvdDirectoryItem normalizedItem = NormalizePrfrvdItem(item);

            if (normalizedItem.Id <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись PRFRVD для изменения.");
            }

            // Only the activity type changes. IDPRFR stays as stored, so a link can't be moved to
            // another employment row through this method.
            const string sql = @"
UPDATE dbo.PRFRVD
SET IDSPVDPR = @ActivityId
WHERE IDPRFRVD = @Id;

SELECT @@ROWCOUNT;";

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // The check uses the item's EmploymentId while the UPDATE keeps the stored IDPRFR.
                // The caller must therefore pass the row's own employment id for the check to test
                // the right pair.
                EnsurePrfrvdIsUnique(connection, normalizedItem.EmploymentId, normalizedItem.ActivityId, normalizedItem.Id);

                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@Id", SqlDbType.Int).Value = normalizedItem.Id;
                // Exactly the two parameters the UPDATE names. No shared populate helper is used
                // for this table.
                command.Parameters.Add("@ActivityId", SqlDbType.Int).Value = normalizedItem.ActivityId;

                try
                {
                    // A count of 0 means the link id doesn't exist, which is reported as not
                    // found.
                    if (System.Convert.ToInt32(command.ExecuteScalar()) == 0)
                    {
                        throw new InvalidOperationException("Запись PRFRVD для изменения не найдена.");
                    }
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRFRVD_IDPRFR_IDSPVDPR"))
                {
                    // A violation of IX_PRFRVD_IDPRFR_IDSPVDPR is reported with the same message
                    // as the pre-check.
                    throw CreatePrfrvdDuplicateException();
                }
            }
        }

        /// <summary>
        /// Добавляет новую запись PRFRVD.
        /// </summary>
        public int AddPrfrvdItem(PrfrvdDirectoryItem item)
        {
            // Id isn't checked or used. The identity column provides the new IDPRFRVD.
            PrfrvdDirectoryItem normalizedItem = NormalizePrfrvdItem(item);

            const string sql = @"
INSERT INTO dbo.PRFRVD
(
    IDPRFR,
    IDSPVDPR
)
VALUES
(
    @EmploymentId,
    @ActivityId
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // Passing null counts every existing link, so the same activity can't be attached
                // twice to one PRFR row.
                EnsurePrfrvdIsUnique(connection, normalizedItem.EmploymentId, normalizedItem.ActivityId, null);

                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@EmploymentId", SqlDbType.Int).Value = normalizedItem.EmploymentId;
                command.Parameters.Add("@ActivityId", SqlDbType.Int).Value = normalizedItem.ActivityId;

                try
                {
                    // Returns the new IDPRFRVD.
                    return System.Convert.ToInt32(command.ExecuteScalar());
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "IX_PRFRVD_IDPRFR_IDSPVDPR"))
                {
                    throw CreatePrfrvdDuplicateException();
                }
            }
        }

        /// <summary>
        /// Обновляет данные выбранной записи PRDSPV.
        /// </summary>
        public void UpdatePrdspvItem(PrdspvDirectoryItem item)
        {
            // Normalization requires an employment id, a stamp type and a non-empty stamp code
            // before the Id check runs.
            PrdspvDirectoryItem normalizedItem = NormalizePrdspvItem(item);

            if (normalizedItem.Id <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись PRDSPV для изменения.");
            }

            // IDPRFR isn't in the SET list, so a stamp row stays with its employment row. Type,
            // code, date and notes can change.
            const string sql = @"
UPDATE dbo.PRDSPV
SET IDSPVDMK = @StampTypeId,
    SHFKL = @StampCode,
    DTPLKL = @ReceivedOn,
    DISV = @Notes
WHERE IDPRDSPV = @Id;

SELECT @@ROWCOUNT;";

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // One stamp type per PRFR row. The row's own IDPRDSPV is excluded so that editing
                // only its code or date passes.
                EnsurePrdspvIsUnique(connection, normalizedItem.EmploymentId, normalizedItem.StampTypeId, normalizedItem.Id);

                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@Id", SqlDbType.Int).Value = normalizedItem.Id;
                command.Parameters.Add("@StampTypeId", SqlDbType.Int).Value = normalizedItem.StampTypeId;
                // The size of 20 equals the limit NormalizePrdspvItem enforces, so a code that
                // passed normalization fits the parameter.
                command.Parameters.Add("@StampCode", SqlDbType.VarChar, 20).Value = normalizedItem.StampCode;
                ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@ReceivedOn", normalizedItem.ReceivedOn);
                // The size of 200 matches the Notes limit in NormalizePrdspvItem. Blank notes were
                // already turned into null.
                ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Notes", SqlDbType.VarChar, 200, normalizedItem.Notes);

                try
                {
                    if (System.Convert.ToInt32(command.ExecuteScalar()) == 0)
                    {
                        throw new InvalidOperationException("Запись PRDSPV для изменения не найдена.");
                    }
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "XA1_PRFR_SPVDMK"))
                {
                    // The index handled here is XA1_PRFR_SPVDMK. Its violation maps to the same
                    // message the stamp pre-check gives.
                    throw CreatePrdspvDuplicateException();
                }
            }
        }

        /// <summary>
        /// Добавляет новую запись PRDSPV.
        /// </summary>
        public int AddPrdspvItem(PrdspvDirectoryItem item)
        {
            // The same normalization as for updates. Id plays no part in the insert.
            PrdspvDirectoryItem normalizedItem = NormalizePrdspvItem(item);

            const string sql = @"
INSERT INTO dbo.PRDSPV
(
    IDPRFR,
    IDSPVDMK,
    SHFKL,
    DTPLKL,
    DISV
)
VALUES
(
    @EmploymentId,
    @StampTypeId,
    @StampCode,
    @ReceivedOn,
    @Notes
);

SELECT CAST(SCOPE_IDENTITY() AS int);";

            using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                connection.Open();
                // Null exclude id: any existing row with this employment and stamp type blocks the
                // insert.
                EnsurePrdspvIsUnique(connection, normalizedItem.EmploymentId, normalizedItem.StampTypeId, null);

                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@EmploymentId", SqlDbType.Int).Value = normalizedItem.EmploymentId;
                command.Parameters.Add("@StampTypeId", SqlDbType.Int).Value = normalizedItem.StampTypeId;
                command.Parameters.Add("@StampCode", SqlDbType.VarChar, 20).Value = normalizedItem.StampCode;
                ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@ReceivedOn", normalizedItem.ReceivedOn);
                ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Notes", SqlDbType.VarChar, 200, normalizedItem.Notes);

                try
                {
                    // Returns the new IDPRDSPV.
                    return System.Convert.ToInt32(command.ExecuteScalar());
                }
                catch (SqlException exception) when (ReferenceDirectorySqlHelpers.IsDuplicateViolation(exception, "XA1_PRFR_SPVDMK"))
                {
                    throw CreatePrdspvDuplicateException();
                }
            }
        }

        /// <summary>
        /// Builds the message shared by the pre-check and the index catch blocks, so both paths
        /// word the error the same way.
        /// </summary>
        private static InvalidOperationException CreatePrsnDuplicateFullNameException(string fullName, string externalId)
        {
            // A blank external id gets the wording without an identifier. For example, name "A B"
            // with no id reports only the name, while id "7" adds it in quotes.
            if (string.IsNullOrWhiteSpace(externalId))
            {
                return new InvalidOperationException($"Персона \"{fullName}\" без дополнительного идентификатора уже существует в справочнике.");
            }

            return new InvalidOperationException($"Персона \"{fullName}\" с дополнительным идентификатором \"{externalId}\" уже существует в справочнике.");
        }

        /// <summary>
        /// The GUID is shown as given. Callers pass the normalized, trimmed value.
        /// </summary>
        private static InvalidOperationException CreatePrsnDuplicateGuidException(string guid)
        {
            return new InvalidOperationException($"GUID персоны \"{guid}\" уже существует в справочнике.");
        }

        /// <summary>
        /// Has no parameters because the pair message names neither the person nor the
        /// organization.
        /// </summary>
        private static InvalidOperationException CreatePrfrDuplicatePairException()
        {
            return new InvalidOperationException("Такая связка персоны и организации уже существует в справочнике.");
        }

        /// <summary>
        /// Used both by EnsurePrfrGuidIsUnique and by the IX_PRFR_PRFRGUID catch blocks.
        /// </summary>
        private static InvalidOperationException CreatePrfrDuplicateGuidException(string guid)
        {
            return new InvalidOperationException($"GUID сотрудника \"{guid}\" уже существует в справочнике.");
        }

        /// <summary>
        /// Shared by EnsurePrfrvdIsUnique and the IX_PRFRVD_IDPRFR_IDSPVDPR catch blocks.
        /// </summary>
        private static InvalidOperationException CreatePrfrvdDuplicateException()
        {
            return new InvalidOperationException("Выбранный вид деятельности уже существует у этой записи персонала.");
        }

        /// <summary>
        /// Shared by EnsurePrdspvIsUnique and the XA1_PRFR_SPVDMK catch blocks.
        /// </summary>
        private static InvalidOperationException CreatePrdspvDuplicateException()
        {
            return new InvalidOperationException("Выбранный вид клейма уже существует у этого сотрудника.");
        }

        /// <summary>
        /// Убеждается, что пара вида клейма и сотрудника ещё не существует в PRDSPV.
        /// </summary>
        private static void EnsurePrdspvIsUnique(SqlConnection connection, int employmentId, int stampTypeId, int? excludeId)
        {
            // When @ExcludeId is NULL the last condition is true for every row, which is the add
            // case. Otherwise it skips the row being edited. For example, editing row 5 with the
            // same type as row 5 counts 0 and passes, while the same type on row 6 counts 1 and
            // throws.
            const string sql = @"
SELECT COUNT(1)
FROM dbo.PRDSPV
WHERE IDPRFR = @EmploymentId
  AND IDSPVDMK = @StampTypeId
  AND (@ExcludeId IS NULL OR IDPRDSPV <> @ExcludeId);";

            // Runs on the caller's open connection. The caller owns that connection, so only the
            // command is disposed here.
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@EmploymentId", SqlDbType.Int).Value = employmentId;
                command.Parameters.Add("@StampTypeId", SqlDbType.Int).Value = stampTypeId;
                // excludeId goes through the nullable helper because the SQL branches on
                // @ExcludeId IS NULL.
                ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ExcludeId", excludeId);

                // COUNT(1) always returns one row. Any value above zero means a clash.
                if (System.Convert.ToInt32(command.ExecuteScalar()) > 0)
                {
                    throw CreatePrdspvDuplicateException();
                }
            }
        }

        /// <summary>
        /// Убеждается, что GUID сотрудника ещё не существует в других записях PRFR.
        /// </summary>
        private static void EnsurePrfrGuidIsUnique(SqlConnection connection, string guid, int? excludeId)
        {
            // A blank GUID is skipped, so many rows may have no GUID. Callers pass the normalized
            // value, in which blank is already null.
            if (string.IsNullOrWhiteSpace(guid))
            {
                return;
            }

            const string sql = @"
SELECT COUNT(1)
FROM dbo.PRFR
WHERE PRFRGUID = @Guid
  AND (@ExcludeId IS NULL OR IDPRFR <> @ExcludeId);";

            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                // VarChar 50 matches the 50-character GUID limit in NormalizePrfrItem.
                command.Parameters.Add("@Guid", SqlDbType.VarChar, 50).Value = guid;
                ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ExcludeId", excludeId);

                if (System.Convert.ToInt32(command.ExecuteScalar()) > 0)
                {
                    throw CreatePrfrDuplicateGuidException(guid);
                }
            }
        }

        /// <summary>
        /// Убеждается, что пара персоны и организации ещё не существует в PRFR.
        /// </summary>
        private static void EnsurePrfrPairIsUnique(SqlConnection connection, int personId, int organizationId, int? excludeId)
        {
            // One PRFR row per person and organization pair. On update the row itself is excluded
            // through @ExcludeId.
            const string sql = @"
SELECT COUNT(1)
FROM dbo.PRFR
WHERE IDPRSN = @PersonId
  AND IDFRPD = @OrganizationId
  AND (@ExcludeId IS NULL OR IDPRFR <> @ExcludeId);";

            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@PersonId", SqlDbType.Int).Value = personId;
                command.Parameters.Add("@OrganizationId", SqlDbType.Int).Value = organizationId;
                ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ExcludeId", excludeId);

                // The pair check doesn't look at dates, so a second period of work at the same
                // organization can't be added as another row.
                if (System.Convert.ToInt32(command.ExecuteScalar()) > 0)
                {
                    throw CreatePrfrDuplicatePairException();
                }
            }
        }

        /// <summary>
        /// Убеждается, что пара записи PRFR и вида деятельности ещё не существует в PRFRVD.
        /// </summary>
        private static void EnsurePrfrvdIsUnique(SqlConnection connection, int employmentId, int activityId, int? excludeId)
        {
            // Counts other links of this employment row to the same activity type. The exclude
            // rule matches the one in the other pre-checks.
            const string sql = @"
SELECT COUNT(1)
FROM dbo.PRFRVD
WHERE IDPRFR = @EmploymentId
  AND IDSPVDPR = @ActivityId
  AND (@ExcludeId IS NULL OR IDPRFRVD <> @ExcludeId);";

            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@EmploymentId", SqlDbType.Int).Value = employmentId;
                command.Parameters.Add("@ActivityId", SqlDbType.Int).Value = activityId;
                ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ExcludeId", excludeId);

                if (System.Convert.ToInt32(command.ExecuteScalar()) > 0)
                {
                    throw CreatePrfrvdDuplicateException();
                }
            }
        }

        /// <summary>
        /// Убеждается, что пара Фио и внешнего идентификатора ещё не существует в PRSN.
        /// </summary>
        private static void EnsurePrsnFullNameAndExternalIdUnique(SqlConnection connection, string fullName, string externalId, int? excludeId)
        {
            // Plain equality never matches NULL in SQL, so NULL external ids are compared by the
            // IS NULL branch. Name "A B" with no id clashes with an existing "A B" that has NULL
            // PRDPID but not with "A B" whose PRDPID is "7". Name "A B" with id "7" clashes only
            // with that second row.
            const string sql = @"
SELECT COUNT(1)
FROM dbo.PRSN
WHERE PRFIO = @FullName
  AND
  (
      (PRDPID IS NULL AND @ExternalId IS NULL)
      OR PRDPID = @ExternalId
  )
  AND (@ExcludeId IS NULL OR IDPRSN <> @ExcludeId);";

            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                // The 35-character size matches the full name limit enforced in NormalizePrsnItem.
                command.Parameters.Add("@FullName", SqlDbType.VarChar, 35).Value = fullName;
                // The external id can be null after normalization, so it goes through the nullable
                // helper that the IS NULL branch above depends on.
                ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@ExternalId", SqlDbType.VarChar, 50, externalId);
                ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ExcludeId", excludeId);

                if (System.Convert.ToInt32(command.ExecuteScalar()) > 0)
                {
                    throw CreatePrsnDuplicateFullNameException(fullName, externalId);
                }
            }
        }

        /// <summary>
        /// Убеждается, что GUID персоны ещё не существует в других записях PRSN.
        /// </summary>
        private static void EnsurePrsnGuidIsUnique(SqlConnection connection, string guid, int? excludeId)
        {
            // A blank person GUID isn't checked, so any number of PRSN rows may have no GUID.
            if (string.IsNullOrWhiteSpace(guid))
            {
                return;
            }

            const string sql = @"
SELECT COUNT(1)
FROM dbo.PRSN
WHERE GUIDPRSN = @Guid
  AND (@ExcludeId IS NULL OR IDPRSN <> @ExcludeId);";

            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                command.Parameters.Add("@Guid", SqlDbType.VarChar, 50).Value = guid;
                ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@ExcludeId", excludeId);

                if (System.Convert.ToInt32(command.ExecuteScalar()) > 0)
                {
                    throw CreatePrsnDuplicateGuidException(guid);
                }
            }
        }
        /// <summary>
        /// Превращает пустые строки в null, обрезает пробелы и проверяет длину.
        /// </summary>
        private static string? NormalizeNullable(string? value, int maxLength, string fieldDisplayName)
        {
            // Whitespace-only or null input becomes null, and other input is trimmed. For example,
            // "  abc  " becomes "abc" and "   " becomes null.
            string? normalizedValue = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

            // The limit is checked after trimming, so surrounding spaces don't count. "  abc  "
            // passes a limit of 3, while "abcd" fails it.
            if (normalizedValue is not null && normalizedValue.Length > maxLength)
            {
                throw new InvalidOperationException($"{fieldDisplayName} не должно превышать {maxLength} символов.");
            }

            return normalizedValue;
        }

        /// <summary>
        /// Нормализует значение поля примечаний и проверяет его длину.
        /// </summary>
        private static string? NormalizeNotes(string? value, int maxLength, string fieldDisplayName)
        {
            // The same trimming and length rules as NormalizeNullable. Only the message differs,
            // using the plural verb form suited to the notes field names.
            string? normalizedValue = string.IsNullOrWhiteSpace(value) ? null : value.Trim();

            if (normalizedValue is not null && normalizedValue.Length > maxLength)
            {
                throw new InvalidOperationException($"{fieldDisplayName} не должны превышать {maxLength} символов.");
            }

            return normalizedValue;
        }

        /// <summary>
        /// Нормализует и проверяет карточку PRDSPV перед сохранением.
        /// </summary>
        private static PrdspvDirectoryItem NormalizePrdspvItem(PrdspvDirectoryItem item)
        {
            // The checks run in a fixed order (item, employment, type, code), so the first missing
            // value is the one reported.
            if (item is null)
            {
                throw new InvalidOperationException("Не передана запись PRDSPV.");
            }

            if (item.EmploymentId <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись персонала для клейма.");
            }

            if (item.StampTypeId <= 0)
            {
                throw new InvalidOperationException("Укажите вид клейма.");
            }

            // The stamp code is required. Whitespace counts as empty, and other input is trimmed
            // before the length checks.
            string stampCode = string.IsNullOrWhiteSpace(item.StampCode)
                ? string.Empty
                : item.StampCode.Trim();

            if (stampCode.Length == 0)
            {
                throw new InvalidOperationException("Укажите шифр клейма.");
            }

            // The limit of 20 matches the VarChar(20) parameter. A 21-character code after
            // trimming throws here, before any database call.
            if (stampCode.Length > 20)
            {
                throw new InvalidOperationException($"Шифр клейма не должен превышать {20} символов.");
            }

            // Returns a new instance, so the caller's item keeps its original text. ReceivedOn is
            // copied unchecked, and Notes is limited to 200 characters.
            return new PrdspvDirectoryItem
            {
                EmploymentId = item.EmploymentId,
                Id = item.Id,
                Notes = NormalizeNullable(item.Notes, 200, "Дополнительные сведения"),
                ReceivedOn = item.ReceivedOn,
                StampCode = stampCode,
                StampTypeId = item.StampTypeId
            };
        }

        /// <summary>
        /// Нормализует и проверяет карточку PRFR перед сохранением.
        /// </summary>
        private static PrfrDirectoryItem NormalizePrfrItem(PrfrDirectoryItem item)
        {
            // A missing item, person or organization stops the save. Other fields are optional.
            if (item is null)
            {
                throw new InvalidOperationException("Не передана запись PRFR.");
            }

            if (item.PersonId <= 0)
            {
                throw new InvalidOperationException("Не выбрана персона.");
            }

            if (item.OrganizationId <= 0)
            {
                throw new InvalidOperationException("Не выбрана организация/подразделение.");
            }

            // Builds a new item with these rules: GUID is limited to 50 and the personnel number
            // to 25 characters. PinHash is trimmed with no length limit, and blank becomes null. A
            // PositionId of 0, a negative value or null becomes null, so 0 is stored as no
            // position. Dates and IsPinAuth are copied as they are.
            return new PrfrDirectoryItem
            {
                DismissalDate = item.DismissalDate,
                EmploymentId = item.EmploymentId,
                Guid = NormalizeNullable(item.Guid, 50, "GUID сотрудника"),
                HireDate = item.HireDate,
                IsPinAuth = item.IsPinAuth,
                LastVacationEndDate = item.LastVacationEndDate,
                LastVacationStartDate = item.LastVacationStartDate,
                NextVacationEndDate = item.NextVacationEndDate,
                NextVacationStartDate = item.NextVacationStartDate,
                OrganizationId = item.OrganizationId,
                PersonId = item.PersonId,
                PersonnelNumber = NormalizeNullable(item.PersonnelNumber, 25, "Табельный номер"),
                PinChangedAt = item.PinChangedAt,
                PinHash = string.IsNullOrWhiteSpace(item.PinHash) ? null : item.PinHash.Trim(),
                PositionId = item.PositionId is > 0 ? item.PositionId : null,
                PositionStartDate = item.PositionStartDate,
                QualificationPlanDate = item.QualificationPlanDate
            };
        }

        /// <summary>
        /// Нормализует и проверяет карточку PRFRVD перед сохранением.
        /// </summary>
        private static PrfrvdDirectoryItem NormalizePrfrvdItem(PrfrvdDirectoryItem item)
        {
            // Both keys must be positive. The record Id is copied through and checked only by the
            // update method.
            if (item is null)
            {
                throw new InvalidOperationException("Не передана запись PRFRVD.");
            }

            if (item.EmploymentId <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись персонала для вида деятельности.");
            }

            if (item.ActivityId <= 0)
            {
                throw new InvalidOperationException("Укажите вид деятельности персонала.");
            }

            // A new instance holding only the three fields this table uses.
            return new PrfrvdDirectoryItem
            {
                ActivityId = item.ActivityId,
                EmploymentId = item.EmploymentId,
                Id = item.Id
            };
        }

        /// <summary>
        /// Нормализует и проверяет карточку PRSN перед сохранением.
        /// </summary>
        private static PrsnDirectoryItem NormalizePrsnItem(PrsnDirectoryItem item)
        {
            // The full name is the only required field. Every other person field may end up null.
            if (item is null)
            {
                throw new InvalidOperationException("Не передана запись PRSN.");
            }

            // A whitespace-only name becomes empty and is rejected below. Otherwise the trimmed
            // name is checked.
            string fullName = string.IsNullOrWhiteSpace(item.FullName)
                ? string.Empty
                : item.FullName.Trim();

            if (fullName.Length == 0)
            {
                throw new InvalidOperationException("Укажите ФИО.");
            }

            // The limit of 35 matches the @FullName parameter size used in the pre-check and in
            // PopulatePrsnCommand.
            if (fullName.Length > 35)
            {
                throw new InvalidOperationException($"ФИО не должно превышать {35} символов.");
            }

            // The limits here match the parameter sizes in PopulatePrsnCommand: last name 30,
            // first name and patronymic 25, phone, e-mail, GUID and external id 50, notes 2000. A
            // normalized value therefore always fits its parameter.
            return new PrsnDirectoryItem
            {
                Email = NormalizeNullable(item.Email, 50, "E-mail"),
                ExternalId = NormalizeNullable(item.ExternalId, 50, "Дополнительный идентификатор персоны"),
                FirstName = NormalizeNullable(item.FirstName, 25, "Имя"),
                FullName = fullName,
                Guid = NormalizeNullable(item.Guid, 50, "GUID персоны"),
                Id = item.Id,
                LastName = NormalizeNullable(item.LastName, 30, "Фамилия"),
                Notes = NormalizeNotes(item.Notes, 2000, "Дополнительные сведения о персоне"),
                Patronymic = NormalizeNullable(item.Patronymic, 25, "Отчество"),
                Phone = NormalizeNullable(item.Phone, 50, "Телефон")
            };
        }

        /// <summary>
        /// Добавляет параметры полей PRFR в команду вставки или изменения.
        /// </summary>
        private static void PopulatePrfrCommand(Microsoft.Data.SqlClient.SqlCommand command, PrfrDirectoryItem item)
        {
            // These parameter names must match the placeholders in both the PRFR INSERT and
            // UPDATE. The update adds @Id separately.
            command.Parameters.Add("@OrganizationId", SqlDbType.Int).Value = item.OrganizationId;
            command.Parameters.Add("@PersonId", SqlDbType.Int).Value = item.PersonId;
            // PositionId is null when no position was chosen, so it goes through the nullable
            // helper.
            ReferenceDirectorySqlHelpers.AddNullableIntParameter(command, "@PositionId", item.PositionId);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@HireDate", item.HireDate);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@DismissalDate", item.DismissalDate);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@PositionStartDate", item.PositionStartDate);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@QualificationPlanDate", item.QualificationPlanDate);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@LastVacationStartDate", item.LastVacationStartDate);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@LastVacationEndDate", item.LastVacationEndDate);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@NextVacationStartDate", item.NextVacationStartDate);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@NextVacationEndDate", item.NextVacationEndDate);
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@PersonnelNumber", SqlDbType.VarChar, 25, item.PersonnelNumber);
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Guid", SqlDbType.VarChar, 50, item.Guid);
            // PinHash uses the text helper with no size, in line with the normalizer setting no
            // length limit for it.
            ReferenceDirectorySqlHelpers.AddNullableTextParameter(command, "@PinHash", item.PinHash);
            ReferenceDirectorySqlHelpers.AddNullableDateTimeParameter(command, "@PinChangedAt", item.PinChangedAt);
            // The ternary assigns DBNull.Value itself when IsPinAuth has no value, so a missing
            // flag is written as SQL NULL.
            command.Parameters.Add("@IsPinAuth", SqlDbType.Bit).Value = item.IsPinAuth.HasValue ? item.IsPinAuth.Value : DBNull.Value;
        }

        /// <summary>
        /// Добавляет параметры полей PRSN в команду вставки или изменения.
        /// </summary>
        private static void PopulatePrsnCommand(SqlCommand command, PrsnDirectoryItem item)
        {
            // FullName is never null after normalization, so a plain typed parameter is enough.
            command.Parameters.Add("@FullName", SqlDbType.VarChar, 35).Value = item.FullName;
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@LastName", SqlDbType.VarChar, 30, item.LastName);
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@FirstName", SqlDbType.VarChar, 25, item.FirstName);
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Patronymic", SqlDbType.VarChar, 25, item.Patronymic);
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Phone", SqlDbType.VarChar, 50, item.Phone);
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Email", SqlDbType.VarChar, 50, item.Email);
            // The size of 2000 is the same limit NormalizeNotes enforced for person notes.
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Notes", SqlDbType.VarChar, 2000, item.Notes);
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@Guid", SqlDbType.VarChar, 50, item.Guid);
            ReferenceDirectorySqlHelpers.AddNullableStringParameter(command, "@ExternalId", SqlDbType.VarChar, 50, item.ExternalId);
        }

        /// <summary>
        /// Удаляет выбранную запись PRDSPV.
        /// </summary>
        public DirectoryDeleteResult DeletePrdspvItem(int id)
        {
            // A non-positive id is rejected before any connection is opened.
            if (id <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись PRDSPV для удаления.");
            }

            // Stamp rows get no blocker lookup before deleting. A blocked delete is detected only
            // through error 547 in the catch below.
            const string sql = @"
DELETE FROM dbo.PRDSPV
WHERE IDPRDSPV = @Id;

SELECT @@ROWCOUNT;";

            // The try also covers opening the connection. Only SqlException number 547 is turned
            // into a result, and every other exception still propagates.
            try
            {
                using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    connection.Open();
                    command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                    command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

                    // A count of 0 means the id was already gone. This throws rather than
                    // returning a result, because that catch handles only SqlException.
                    if (System.Convert.ToInt32(command.ExecuteScalar()) == 0)
                    {
                        throw new InvalidOperationException("Запись PRDSPV для удаления не найдена.");
                    }
                }

                // The success result is built after the using blocks have disposed the connection.
                return new DirectoryDeleteResult { IsDeleted = true };
            }
            catch (SqlException exception) when (exception.Number == 547)
            {
                // SqlException number 547 is turned into a not-deleted result whose warning the
                // helper builds from the exception.
                return new DirectoryDeleteResult
                {
                    IsDeleted = false,
                    WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("PRDSPV", exception)
                };
            }
        }

        /// <summary>
        /// Удаляет выбранную запись PRFR.
        /// </summary>
        public DirectoryDeleteResult DeletePrfrItem(int id)
        {
            // Same id guard as the other deletes. Valid ids then go through two blocker sources
            // before the delete.
            if (id <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись PRFR для удаления.");
            }

            try
            {
                using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
                {
                    connection.Open();
                    // The helper returns a mutable list of referencing tables and row counts for
                    // this PRFR id. The explicit stamp count below is appended to the same list.
                    List<DeleteBlockerInfo> blockers = ReferenceDirectorySqlHelpers.LoadDeleteBlockersFromForeignKeys(connection, "PRFR", id);

                    // Counts stamp rows of this PRFR row separately from the helper's foreign-key
                    // lookup. Each row found there becomes a blocker entry for PRDSPV.
                    const string prdspvSql = @"
SELECT COUNT(1)
FROM dbo.PRDSPV
WHERE IDPRFR = @Id;";

                    using (SqlCommand command = new SqlCommand(prdspvSql, connection))
                    {
                        // This count uses a fixed 60-second timeout instead of the configured
                        // value the other commands read.
                        command.CommandTimeout = 60;
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

                        int rowCount = System.Convert.ToInt32(command.ExecuteScalar());

                        // For example, three stamp rows add one blocker with RowCount 3 and
                        // TableName "PRDSPV". Zero rows add nothing.
                        if (rowCount > 0)
                        {
                            blockers.Add(new DeleteBlockerInfo
                            {
                                RowCount = rowCount,
                                TableName = "PRDSPV"
                            });
                        }
                    }

                    // When any blocker exists the method returns before the DELETE runs, so
                    // nothing is removed and the caller gets the warning text.
                    if (blockers.Count > 0)
                    {
                        return new DirectoryDeleteResult
                        {
                            IsDeleted = false,
                            WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("PRFR", blockers)
                        };
                    }

                    // Runs on the same connection as the checks. The delete and the scalar row
                    // count go out in one batch.
                    const string sql = @"
DELETE FROM dbo.PRFR
WHERE IDPRFR = @Id;

SELECT @@ROWCOUNT;";

                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

                        // A count of 0 means the row vanished between the checks and the delete,
                        // and this is reported as not found.
                        if (System.Convert.ToInt32(command.ExecuteScalar()) == 0)
                        {
                            throw new InvalidOperationException("Запись PRFR для удаления не найдена.");
                        }
                    }
                }

                return new DirectoryDeleteResult { IsDeleted = true };
            }
            catch (SqlException exception) when (exception.Number == 547)
            {
                // Reached when the delete still fails with error 547 after the checks. The warning
                // is then built from the exception instead of from the blocker list.
                return new DirectoryDeleteResult
                {
                    IsDeleted = false,
                    WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("PRFR", exception)
                };
            }
        }

        /// <summary>
        /// Удаляет выбранную запись PRFRVD.
        /// </summary>
        public DirectoryDeleteResult DeletePrfrvdItem(int id)
        {
            // Activity links use the same flow as PRFR, but with only the helper's foreign-key
            // blockers and no extra table count.
            if (id <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись PRFRVD для удаления.");
            }

            try
            {
                using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
                {
                    connection.Open();
                    List<DeleteBlockerInfo> blockers = ReferenceDirectorySqlHelpers.LoadDeleteBlockersFromForeignKeys(connection, "PRFRVD", id);

                    // Any row referencing this link stops the delete and returns the helper's
                    // message for PRFRVD.
                    if (blockers.Count > 0)
                    {
                        return new DirectoryDeleteResult
                        {
                            IsDeleted = false,
                            WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("PRFRVD", blockers)
                        };
                    }

                    const string sql = @"
DELETE FROM dbo.PRFRVD
WHERE IDPRFRVD = @Id;

SELECT @@ROWCOUNT;";

                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

                        // A count of 0 means no IDPRFRVD with this id remained, and this is raised
                        // as not found.
                        if (System.Convert.ToInt32(command.ExecuteScalar()) == 0)
                        {
                            throw new InvalidOperationException("Запись PRFRVD для удаления не найдена.");
                        }
                    }
                }

                return new DirectoryDeleteResult { IsDeleted = true };
            }
            catch (SqlException exception) when (exception.Number == 547)
            {
                return new DirectoryDeleteResult
                {
                    IsDeleted = false,
                    WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("PRFRVD", exception)
                };
            }
        }

        /// <summary>
        /// Удаляет выбранную карточку PRSN.
        /// </summary>
        public DirectoryDeleteResult DeletePrsnItem(int id)
        {
            // The person is deleted only when the foreign-key lookup finds nothing referring to
            // it.
            if (id <= 0)
            {
                throw new InvalidOperationException("Не выбрана запись PRSN для удаления.");
            }

            try
            {
                using (SqlConnection connection = ReferenceDirectorySqlHelpers.CreateConnection())
                {
                    connection.Open();
                    // The helper is asked which tables still refer to this IDPRSN. PRFR rows of
                    // the person would be among those the SQL above joins on.
                    List<DeleteBlockerInfo> blockers = ReferenceDirectorySqlHelpers.LoadDeleteBlockersFromForeignKeys(connection, "PRSN", id);

                    // With blockers present the card is kept and the result carries the warning.
                    // No exception is thrown for this case.
                    if (blockers.Count > 0)
                    {
                        return new DirectoryDeleteResult
                        {
                            IsDeleted = false,
                            WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("PRSN", blockers)
                        };
                    }

                    const string sql = @"
DELETE FROM dbo.PRSN
WHERE IDPRSN = @Id;

SELECT @@ROWCOUNT;";

                    using (SqlCommand command = new SqlCommand(sql, connection))
                    {
                        command.CommandTimeout = ReferenceDirectorySqlHelpers.GetCommandTimeoutSeconds();
                        command.Parameters.Add("@Id", SqlDbType.Int).Value = id;

                        // A count of 0 means no PRSN row with this id existed, and this is
                        // reported as not found.
                        if (System.Convert.ToInt32(command.ExecuteScalar()) == 0)
                        {
                            throw new InvalidOperationException("Запись PRSN для удаления не найдена.");
                        }
                    }
                }

                return new DirectoryDeleteResult { IsDeleted = true };
            }
            catch (SqlException exception) when (exception.Number == 547)
            {
                // A 547 from the DELETE itself falls back to an exception-based warning, in the
                // same shape as the blocker-list result.
                return new DirectoryDeleteResult
                {
                    IsDeleted = false,
                    WarningMessage = ReferenceDirectorySqlHelpers.CreateDeleteBlockedMessage("PRSN", exception)
                };
            }
        }
    }
}
