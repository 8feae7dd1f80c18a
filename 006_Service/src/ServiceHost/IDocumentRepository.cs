/*
 * Contract for storing and opening document contents keyed by MiveNia.Document. It covers streamed
 * full or ranged reads, reads of comparison source documents, storing and updating from streams,
 * deletion that reports success as a bool, lookup of internal ids and info, and making contents
 * available locally through a LocalContentsReference.
 */
using Service.Domain;
using System;
using System.IO;

interface IDocumentRepository
{
    IStreamedHttpResponse OpenDocumentForReading(MiveNia.Document document);
    IStreamedHttpResponse OpenDocumentForPartialReading(MiveNia.Document document, String range);
    IStreamedHttpResponse OpenComparisonSourceDocumentForReading(MiveNia.Document document, MiveNia.ComparisonSourceDocumentType sourceDocumentType);
    void StoreDocument(MiveNia.Document document, Stream stream);
    /// <summary>
    /// This overload takes a serverCaching value, can change extension through ref, and returns an
    /// id through out.
    /// </summary>
    void StoreDocument(MiveNia.Document document, Stream stream, String serverCaching, ref String extension, out String id);
    void UpdateDocument(MiveNia.Document document, Stream stream = null);
    bool DeleteDocument(MiveNia.Document document);
    String GetInternalId(MiveNia.Document document);
    String GetInternalComparisonSourceId(MiveNia.Document document, MiveNia.ComparisonSourceDocumentType sourceDocumentType);
    String GetInfo(String internalId);
    LocalContentsReference MakeLocalContentsAvailable(MiveNia.Document redirectedDocument);
    LocalContentsReference MakeLocalComparisonSourceContentsAvailable(MiveNia.Document redirectedDocument, MiveNia.ComparisonSourceDocumentType sourceDocumentType);
}
