/*
 * Contract for a document's change log: changes are written one at a time or in batches by index,
 * read back in pages from a start index up to a limit with an optional next index, and closed by a
 * completion or an end-user error record.
 */
using System;

interface IDocumentChangesRepository
{
    void ReadChanges(String documentId, int startChangeIndex, int limit, out String[] changesData, out Nullable<int> nextChangeIndex);

    void WriteChange(String documentId, String changeData, int changeIndex);

    void WriteChanges(String documentId, String[] changesData, int startChangeIndex);

    void WriteCompletion(String documentId);

    void WriteEndUserError(String documentId, int httpStatus, String errorCode);
}
