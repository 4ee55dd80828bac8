/*
 * Saves and deletes document data in SQL Server, with every public operation running inside one
 * transaction. It handles verification results for selected card rows, whole documents with their
 * new lines, and deletion of a whole document or of selected rows. Each operation validates its
 * input first, opens a connection and transaction, and runs helper queries in a fixed order. It
 * commits only at the very end, so any exception leaves the transaction uncommitted and it is
 * rolled back when disposed. Sync and async variants follow the same steps, and NormalizeCardIds
 * is the shared gate for every list of card ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using ZENTATIX.Infrastructure;

namespace ZENTATIX
{
    internal sealed partial class PsvDataService
    {
        /// <summary>
        /// Writes one verification result to every selected card row and replaces each row's
        /// verification documents. For each card, the core values are saved, the row's existing
        /// verification documents are removed, and a new one is inserted if a number is given. All
        /// cards share one transaction, so a failure on any card leaves none of them changed.
        /// </summary>
        public void SaveLineVerification(IEnumerable<int> cardIds, VerificationEditResult result)
        {
            // The null check comes before card normalization, so a null result is reported even
            // when the card list is also invalid.
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            // Duplicates are dropped so each row is written once; for example {5, 5, 7} becomes
            // two cards, 5 and 7.
            var normalizedCardIds = NormalizeCardIds(
                cardIds,
                "Не выбрана строка EKZMK для сохранения результата поверки.",
                "Не выбрано ни одной строки EKZMK для сохранения результата поверки.");

            using var connection = CreateConnection();
            connection.Open();

            using var transaction = connection.BeginTransaction();

            foreach (var cardId in normalizedCardIds)
            {
                SaveLineVerificationCore(connection, transaction, cardId, result);
                // Deletion runs even when the result has no document number, so a blank number
                // clears the row's verification documents instead of keeping the old ones.
                DeleteVerificationDocuments(connection, transaction, cardId);

                if (!string.IsNullOrWhiteSpace(result.VerificationDocumentNumber))
                {
                    // This check sits inside the loop after the first card's deletions, but
                    // throwing here still undoes them because Commit is never reached.
                    if (result.DocumentFormId <= 0 || result.DocumentLinkTypeId <= 0)
                    {
                        throw new InvalidOperationException("Для документа поверки не определена форма или связь с объектом.");
                    }

                    InsertVerificationDocument(
                        connection,
                        transaction,
                        cardId,
                        result.DocumentLinkTypeId,
                        result.DocumentFormId,
                        result.VerificationDocumentNumber,
                        result.VerificationDate);
                }
            }

            transaction.Commit();
        }

        /// <summary>
        /// Same steps as SaveLineVerification, with the token passed to every call. If it is
        /// cancelled before CommitAsync, the uncommitted transaction is rolled back on dispose.
        /// </summary>
        public async Task SaveLineVerificationAsync(IEnumerable<int> cardIds, VerificationEditResult result, CancellationToken cancellationToken = default)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            var normalizedCardIds = NormalizeCardIds(
                cardIds,
                "Не выбрана строка EKZMK для сохранения результата поверки.",
                "Не выбрано ни одной строки EKZMK для сохранения результата поверки.");

            await using SqlConnection connection = await SqlServerConnectionFactory.Current.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            // BeginTransactionAsync returns a DbTransaction; the cast is needed because the
            // helpers take SqlTransaction.
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            foreach (var cardId in normalizedCardIds)
            {
                await SaveLineVerificationCoreAsync(connection, transaction, cardId, result, cancellationToken).ConfigureAwait(false);
                await DeleteVerificationDocumentsAsync(connection, transaction, cardId, cancellationToken).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(result.VerificationDocumentNumber))
                {
                    if (result.DocumentFormId <= 0 || result.DocumentLinkTypeId <= 0)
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
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates or updates a document and inserts its pending lines, returning counts of
        /// inserted, skipped and updated rows. A blank currentDocumentNumber means a new document;
        /// otherwise it names the document being edited, which may also be renamed to
        /// document.DocumentNumber.
        /// </summary>
        public DocumentSaveResult SaveDocument(string? currentDocumentNumber, DocumentEditorResult document, IEnumerable<PsvDocumentLine> documentLines)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            // A null result from NormalizeDocumentNumber means no usable number. The normalized
            // value is written back so the header update and every insert use the same text.
            var documentNumber = NormalizeDocumentNumber(document.DocumentNumber);
            if (documentNumber == null)
            {
                throw new InvalidOperationException("Номер ПСВ не заполнен.");
            }

            document.DocumentNumber = documentNumber;
            // A null line collection is treated as empty, and null entries are dropped before any
            // filtering.
            var allDocumentLines = documentLines == null
                ? new List<PsvDocumentLine>()
                : documentLines.Where(line => line != null).ToList();
            // Only lines that pass IsPendingLineReadyForSave are kept, one per save key ignoring
            // case, first one wins. For example, two pending lines with InstrumentId 12 both map
            // to "ID:12", so only the first is inserted.
            var pendingLinesToInsert = allDocumentLines
                .Where(IsPendingLineReadyForSave)
                .GroupBy(GetPendingLineSaveKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
            // Existing lines are reduced to one per CardId before they are passed to the
            // completeness update.
            var lineActionsByInstrumentId = allDocumentLines
                .Where(line => !line.IsPendingInsert && line.CardId > 0)
                .GroupBy(line => line.CardId)
                .Select(group => group.First())
                .ToList();

            using var connection = CreateConnection();
            connection.Open();

            using var transaction = connection.BeginTransaction();

            // The uniqueness check runs inside the transaction, before any write, with the current
            // number passed along.
            if (DocumentNumberExists(connection, transaction, documentNumber, currentDocumentNumber))
            {
                throw new InvalidOperationException($"ПСВ с номером \"{documentNumber}\" уже существует.");
            }

            // Open-document conflicts are checked only when a customer is set; without one,
            // pending lines go on to insertion unchecked.
            if (document.CustomerId.HasValue)
            {
                var conflicts = LoadOpenDocumentConflicts(connection, transaction, document.CustomerId.Value, currentDocumentNumber, pendingLinesToInsert);
                if (conflicts.Count > 0)
                {
                    throw new InvalidOperationException(BuildOpenDocumentConflictMessage(conflicts));
                }
            }

            int updatedEkzMkCount = 0;
            // Header and completeness updates run only when editing an existing document; a new
            // document goes straight to line inserts.
            if (!string.IsNullOrWhiteSpace(currentDocumentNumber))
            {
                updatedEkzMkCount = UpdateDocumentHeader(connection, transaction, currentDocumentNumber, document);
                // Zero updated header rows means the current number matched no EKZMK rows, so the
                // save is aborted.
                if (updatedEkzMkCount == 0)
                {
                    throw new InvalidOperationException("Строки EKZMK для выбранного ПСВ не найдены.");
                }

                var updatedCompletenessCount = UpdateDocumentLineCompleteness(connection, transaction, documentNumber, lineActionsByInstrumentId);
                // The reported update count is the larger of the two counts, not their sum. For
                // example, 3 header rows and 5 completeness rows report 5.
                if (updatedCompletenessCount > updatedEkzMkCount)
                {
                    updatedEkzMkCount = updatedCompletenessCount;
                }
            }

            var insertedEkzMkCount = 0;
            var skippedDuplicateCount = 0;
            var skippedWithoutTemplateCount = 0;
            // Keys are loaded for the normalized number, so a rename checks against the rows under
            // the new number. The set grows as lines are inserted, so later lines in this batch
            // with the same DuplicateKey are skipped as well.
            var occupiedDuplicateKeys = LoadDocumentDuplicateKeys(connection, transaction, documentNumber);
            // The default verification type is loaded at most once per save, on the first line
            // that needs it.
            int? cachedDefaultVerificationTypeId = null;

            foreach (var pendingLine in pendingLinesToInsert)
            {
                var duplicateKey = pendingLine.DuplicateKey;
                // A pending line without a DuplicateKey aborts the whole save rather than being
                // skipped.
                if (string.IsNullOrWhiteSpace(duplicateKey))
                {
                    throw new InvalidOperationException("Не удалось определить ключ дубликата для строки ПСВ.");
                }

                var instrument = new InstrumentIdentityInfo { DuplicateKey = duplicateKey };

                if (occupiedDuplicateKeys.Contains(instrument.DuplicateKey))
                {
                    skippedDuplicateCount++;
                    continue;
                }

                // Resolving may insert a new instrument row. That insert stays in the transaction
                // even if the line is then skipped for lack of a template.
                var instrumentId = ResolveInstrumentIdForPendingLine(connection, transaction, document, pendingLine);
                var template = LoadTemplate(connection, transaction, instrumentId);
                if (template == null)
                {
                    skippedWithoutTemplateCount++;
                    continue;
                }

                // The template's IdSpvdmk is used when positive. A null or 0 value falls back to
                // the cached default type.
                var verificationTypeId = template.IdSpvdmk;
                if (!verificationTypeId.HasValue || verificationTypeId.Value <= 0)
                {
                    cachedDefaultVerificationTypeId ??= LoadVerificationTypeId(connection, transaction);
                    verificationTypeId = cachedDefaultVerificationTypeId.Value;
                }

                var createdCardId = InsertEkzMk(
                    connection,
                    transaction,
                    verificationTypeId.Value,
                    document,
                    documentNumber,
                    instrumentId,
                    template,
                    pendingLine);

                // The verification document date is taken from the line's document date, then its
                // performed-on date, then the document's AcceptedOn.
                if (!string.IsNullOrWhiteSpace(pendingLine.VerificationDocumentNumber))
                {
                    if (pendingLine.VerificationDocumentFormId == null || pendingLine.VerificationDocumentLinkTypeId == null)
                    {
                        throw new InvalidOperationException("Для новой строки EKZMK не определена форма документа поверки.");
                    }

                    InsertVerificationDocument(
                        connection,
                        transaction,
                        createdCardId,
                        pendingLine.VerificationDocumentLinkTypeId.Value,
                        pendingLine.VerificationDocumentFormId.Value,
                        pendingLine.VerificationDocumentNumber,
                        pendingLine.VerificationDocumentDate ??
                        pendingLine.VerificationPerformedOn ??
                        document.AcceptedOn);
                }

                // The key is marked occupied only after a successful insert, so a line skipped for
                // a missing template does not block a later line with the same key.
                occupiedDuplicateKeys.Add(instrument.DuplicateKey);
                insertedEkzMkCount++;
            }

            // A new document must gain at least one EKZMK row. An existing document may be saved
            // with zero inserts, as a header-only edit.
            if (string.IsNullOrWhiteSpace(currentDocumentNumber) && insertedEkzMkCount == 0)
            {
                throw new InvalidOperationException("Черновик нельзя сохранить без строк EKZMK.");
            }

            transaction.Commit();

            return new DocumentSaveResult
            {
                DocumentNumber = documentNumber,
                InsertedEkzMkCount = insertedEkzMkCount,
                SkippedDuplicateCount = skippedDuplicateCount,
                SkippedWithoutTemplateCount = skippedWithoutTemplateCount,
                UpdatedEkzMkCount = updatedEkzMkCount
            };
        }

        /// <summary>
        /// Deletes every row tied to a document after checking that no other tables reference its
        /// EKZMK rows. The blocker check runs before any delete, and the EKZMK rows are removed
        /// last, after the EkzMkFctvl and Dms rows.
        /// </summary>
        public DocumentDeleteResult DeleteDocument(string documentNumber)
        {
            if (string.IsNullOrWhiteSpace(documentNumber))
            {
                throw new InvalidOperationException("Не выбран документ для удаления.");
            }

            using var connection = CreateConnection();
            connection.Open();

            using var transaction = connection.BeginTransaction();

            var blockers = LoadDeleteBlockers(connection, transaction, documentNumber);
            if (blockers.Count > 0)
            {
                // Blockers are listed as "table: count" pairs joined by commas, for example "T1:
                // 2, T2: 1".
                var details = string.Join(", ", blockers.Select(blocker => $"{blocker.TableName}: {blocker.RowCount}"));
                throw new InvalidOperationException($"ПСВ не может быть удалён, потому что на его строки EKZMK есть ссылки в таблицах: {details}. По вашему правилу приложение не трогает эти таблицы.");
            }

            var deletedEkzMkFctvlCount = DeleteDocumentEkzMkFctvl(connection, transaction, documentNumber);
            var deletedDmsCount = DeleteDocumentDms(connection, transaction, documentNumber);
            var deletedEkzMkCount = DeleteDocumentEkzMk(connection, transaction, documentNumber);

            // Zero deleted EKZMK rows means the number matched nothing. Throwing here also undoes
            // the two earlier deletions, since the commit is skipped.
            if (deletedEkzMkCount == 0)
            {
                throw new InvalidOperationException("Строки EKZMK для выбранного ПСВ не найдены.");
            }

            transaction.Commit();

            return new DocumentDeleteResult
            {
                DeletedEkzMkFctvlCount = deletedEkzMkFctvlCount,
                DeletedDmsCount = deletedDmsCount,
                DeletedEkzMkCount = deletedEkzMkCount
            };
        }

        /// <summary>
        /// Same order and checks as DeleteDocument, with the token passed to each query and to
        /// CommitAsync.
        /// </summary>
        public async Task<DocumentDeleteResult> DeleteDocumentAsync(string documentNumber, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(documentNumber))
            {
                throw new InvalidOperationException("Не выбран документ для удаления.");
            }

            await using SqlConnection connection = await SqlServerConnectionFactory.Current.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var blockers = await LoadDeleteBlockersAsync(connection, transaction, documentNumber, cancellationToken).ConfigureAwait(false);
            if (blockers.Count > 0)
            {
                var details = string.Join(", ", blockers.Select(blocker => $"{blocker.TableName}: {blocker.RowCount}"));
                throw new InvalidOperationException($"ПСВ не может быть удалён, потому что на его строки EKZMK есть ссылки в таблицах: {details}. По вашему правилу приложение не трогает эти таблицы.");
            }

            var deletedEkzMkFctvlCount = await DeleteDocumentEkzMkFctvlAsync(connection, transaction, documentNumber, cancellationToken).ConfigureAwait(false);
            var deletedDmsCount = await DeleteDocumentDmsAsync(connection, transaction, documentNumber, cancellationToken).ConfigureAwait(false);
            var deletedEkzMkCount = await DeleteDocumentEkzMkAsync(connection, transaction, documentNumber, cancellationToken).ConfigureAwait(false);

            if (deletedEkzMkCount == 0)
            {
                throw new InvalidOperationException("Строки EKZMK для выбранного ПСВ не найдены.");
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

            return new DocumentDeleteResult
            {
                DeletedEkzMkFctvlCount = deletedEkzMkFctvlCount,
                DeletedDmsCount = deletedDmsCount,
                DeletedEkzMkCount = deletedEkzMkCount
            };
        }

        /// <summary>
        /// Deletes only the selected card rows of one document, each with its EkzMkFctvl and Dms
        /// rows. Blockers are checked for the whole selection before any delete, so one referenced
        /// row stops the whole call.
        /// </summary>
        public DocumentGroupDeleteResult DeleteDocumentGroups(string documentNumber, IEnumerable<int> cardIds)
        {
            if (string.IsNullOrWhiteSpace(documentNumber))
            {
                throw new InvalidOperationException("Не выбран документ для удаления групп.");
            }

            var normalizedCardIds = NormalizeCardIds(
                cardIds,
                "В списке удаляемых строк есть некорректный IDEKZMK.",
                "Не выбрано ни одной строки EKZMK для удаления.");

            using var connection = CreateConnection();
            connection.Open();

            using var transaction = connection.BeginTransaction();

            var blockers = LoadDeleteBlockers(connection, transaction, normalizedCardIds);
            if (blockers.Count > 0)
            {
                var details = string.Join(", ", blockers.Select(blocker => $"{blocker.TableName}: {blocker.RowCount}"));
                throw new InvalidOperationException($"Выбранные строки EKZMK не могут быть удалены, потому что на них есть ссылки в таблицах: {details}. По вашему правилу приложение не трогает эти таблицы.");
            }

            var deletedEkzMkFctvlCount = 0;
            var deletedDmsCount = 0;
            var deletedEkzMkCount = 0;

            // Each helper receives both the document number and the card id. Per-card counts are
            // summed over the selection.
            foreach (var cardId in normalizedCardIds)
            {
                deletedEkzMkFctvlCount += DeleteLineEkzMkFctvl(connection, transaction, documentNumber, cardId);
                deletedDmsCount += DeleteLineDms(connection, transaction, documentNumber, cardId);
                deletedEkzMkCount += DeleteLineEkzMk(connection, transaction, documentNumber, cardId);
            }

            // Only the total is checked, so ids that delete nothing are tolerated as long as
            // another id deleted a row. For example, with {4, 9} where only 4 matches, the call
            // succeeds with a count of 1.
            if (deletedEkzMkCount == 0)
            {
                throw new InvalidOperationException("Строки EKZMK для выбранных групп не найдены.");
            }

            transaction.Commit();

            return new DocumentGroupDeleteResult
            {
                DeletedEkzMkFctvlCount = deletedEkzMkFctvlCount,
                DeletedEkzMkCount = deletedEkzMkCount,
                DeletedDmsCount = deletedDmsCount
            };
        }

        /// <summary>
        /// Async form of DeleteDocumentGroups with the same blocker check, per-card order and
        /// zero-total rule.
        /// </summary>
        public async Task<DocumentGroupDeleteResult> DeleteDocumentGroupsAsync(string documentNumber, IEnumerable<int> cardIds, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(documentNumber))
            {
                throw new InvalidOperationException("Не выбран документ для удаления групп.");
            }

            var normalizedCardIds = NormalizeCardIds(
                cardIds,
                "В списке удаляемых строк есть некорректный IDEKZMK.",
                "Не выбрано ни одной строки EKZMK для удаления.");

            await using SqlConnection connection = await SqlServerConnectionFactory.Current.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

            var blockers = await LoadDeleteBlockersAsync(connection, transaction, normalizedCardIds, cancellationToken).ConfigureAwait(false);
            if (blockers.Count > 0)
            {
                var details = string.Join(", ", blockers.Select(blocker => $"{blocker.TableName}: {blocker.RowCount}"));
                throw new InvalidOperationException($"Выбранные строки EKZMK не могут быть удалены, потому что на них есть ссылки в таблицах: {details}. По вашему правилу приложение не трогает эти таблицы.");
            }

            var deletedEkzMkFctvlCount = 0;
            var deletedDmsCount = 0;
            var deletedEkzMkCount = 0;

            foreach (var cardId in normalizedCardIds)
            {
                deletedEkzMkFctvlCount += await DeleteLineEkzMkFctvlAsync(connection, transaction, documentNumber, cardId, cancellationToken).ConfigureAwait(false);
                deletedDmsCount += await DeleteLineDmsAsync(connection, transaction, documentNumber, cardId, cancellationToken).ConfigureAwait(false);
                deletedEkzMkCount += await DeleteLineEkzMkAsync(connection, transaction, documentNumber, cardId, cancellationToken).ConfigureAwait(false);
            }

            if (deletedEkzMkCount == 0)
            {
                throw new InvalidOperationException("Строки EKZMK для выбранных групп не найдены.");
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

            return new DocumentGroupDeleteResult
            {
                DeletedEkzMkFctvlCount = deletedEkzMkFctvlCount,
                DeletedEkzMkCount = deletedEkzMkCount,
                DeletedDmsCount = deletedDmsCount
            };
        }

        /// <summary>
        /// Builds the key used to keep one pending line per instrument. A known instrument is keyed
        /// by id and an unsaved one by DuplicateKey, and the prefixes keep the two kinds from
        /// colliding. For example, InstrumentId 42 gives "ID:42", while InstrumentId 0 with
        /// DuplicateKey "X" gives "NEW:X". Every new line with a null DuplicateKey maps to "NEW:",
        /// so they collapse to one.
        /// </summary>
        private static string GetPendingLineSaveKey(PsvDocumentLine line)
        {
            if (line == null)
            {
                return string.Empty;
            }

            if (line.InstrumentId > 0)
            {
                return $"ID:{line.InstrumentId}";
            }

            return $"NEW:{line.DuplicateKey ?? string.Empty}";
        }

        /// <summary>
        /// A line qualifies only if it is pending and has either a known instrument or both a type
        /// size and a non-blank serial number. Lines that fail are left out of the save without any
        /// error.
        /// </summary>
        private static bool IsPendingLineReadyForSave(PsvDocumentLine line)
        {
            return line != null
                   && line.IsPendingInsert
                   && (line.InstrumentId > 0 || (line.TypeSizeId > 0 && !string.IsNullOrWhiteSpace(line.SerialNumber)));
        }

        /// <summary>
        /// Returns the instrument id for a pending line, reusing the line's own id when set.
        /// Otherwise it validates the type size, the trimmed serial number and the customer. It
        /// then reuses an instrument matched on those three values, or inserts a new one.
        /// </summary>
        private static int ResolveInstrumentIdForPendingLine(
            SqlConnection connection,
            SqlTransaction transaction,
            DocumentEditorResult document,
            PsvDocumentLine pendingLine)
        {
            if (pendingLine == null)
            {
                throw new InvalidOperationException("Строка ПСВ для сохранения не задана.");
            }

            if (pendingLine.InstrumentId > 0)
            {
                return pendingLine.InstrumentId;
            }

            if (pendingLine.TypeSizeId <= 0)
            {
                throw new InvalidOperationException("Для новой строки ПСВ не указан типоразмер прибора.");
            }

            // The serial is trimmed before any check or lookup, so "  AB12 " is stored and matched
            // as "AB12".
            var serialNumber = string.IsNullOrWhiteSpace(pendingLine.SerialNumber)
                ? null
                : pendingLine.SerialNumber.Trim();
            if (serialNumber == null)
            {
                throw new InvalidOperationException("Для новой строки ПСВ не указан заводской номер.");
            }

            // The limit applies after trimming; a 31-character serial throws and aborts the whole
            // document save.
            if (serialNumber.Length > 30)
            {
                throw new InvalidOperationException($"Заводской номер не должен превышать {30} символов.");
            }

            // The customer is required because both the lookup and the insert are keyed by it.
            if (!document.CustomerId.HasValue)
            {
                throw new InvalidOperationException("Для добавления прибора по типу должен быть выбран заказчик ПСВ.");
            }

            var existingInstrumentId = FindExistingInstrumentId(connection, transaction, pendingLine.TypeSizeId, document.CustomerId.Value, serialNumber);
            if (existingInstrumentId.HasValue)
            {
                return existingInstrumentId.Value;
            }

            return InsertInstrument(connection, transaction, pendingLine.TypeSizeId, document.CustomerId.Value, serialNumber);
        }

        /// <summary>
        /// Turns a card id list into distinct ids or throws with the caller's message. A null or
        /// empty list raises emptyListMessage, checked after duplicates are removed. Any id of 0 or
        /// less raises invalidCardMessage; for example {3, 0, 3} becomes {3, 0} and throws the
        /// invalid-card message.
        /// </summary>
        private static List<int> NormalizeCardIds(IEnumerable<int> cardIds, string invalidCardMessage, string emptyListMessage)
        {
            if (cardIds == null)
            {
                throw new InvalidOperationException(emptyListMessage);
            }

            var selectedCardIds = cardIds.Distinct().ToList();
            if (selectedCardIds.Count == 0)
            {
                throw new InvalidOperationException(emptyListMessage);
            }

            if (selectedCardIds.Any(cardId => cardId <= 0))
            {
                throw new InvalidOperationException(invalidCardMessage);
            }

            return selectedCardIds;
        }
    }
}
