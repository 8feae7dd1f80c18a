// Stand-in Word (see StandIn.cs): documents are read with DocumentFormat.OpenXml; pages follow the page breaks,
// revisions are the tracked insertions and deletions, a page's PDF holds that page's text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MsOfficeConverter;
using MsOfficeConverter.Data;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;

namespace OfficeStandIn
{
    internal class WordApplication : IWordApplication
    {
        private Process host = StandInOffice.StartHost("WINWORD");

        public string Version { get { return "16.0"; } }
        public string Build { get { return "stand-in"; } }

        public void Init(Logger logger)
        {
        }

        public void SetActivePrinter(string printerName)
        {
        }

        public IWordDocuments GetDocuments()
        {
            return new WordDocuments();
        }

        /// <summary>
        /// docOrig is ignored and the revised file is simply read again, so the result holds only
        /// revisions already tracked in it; Word's CompareDocuments instead builds a new document
        /// that marks the differences between the two as revisions.
        /// </summary>
        public IWordDocument Compare(IWordDocument docOrig, IWordDocument docRev)
        {
            return new WordDocument(((WordDocument)docRev).Path);
        }

        public float MillimetersToPoints(float millimeters)
        {
            return millimeters * 72f / 25.4f;
        }

        public void Quit()
        {
            StandInOffice.EndHost(host);
            host = null;
        }

        public void Dispose()
        {
            Quit();
        }
    }

    internal class WordDocuments : IWordDocuments
    {
        private int count;

        public int Count { get { return count; } }

        public IWordDocument Open(string filename, string password, bool withRepair, bool openReadOnly)
        {
            var document = new WordDocument(filename);
            count++;
            return document;
        }

        public void Dispose()
        {
        }
    }

    internal class WordDocument : IWordDocument
    {
        private static readonly string[] LockableFields = { "FILLIN", "REF", "ASK", "FILENAME", "PRINTDATE", "DOCPROPERTY", "SUBJECT", "TOC", "MERGEFIELD", "SEQ" };
        // A line's pieces of text: 0 = text, 1 = tracked insertion, 2 = tracked deletion.
        private readonly List<List<Tuple<int, int, string>>> lines = new List<List<Tuple<int, int, string>>>();
        private readonly List<Tuple<int, WordRevisionKind>> revisions = new List<Tuple<int, WordRevisionKind>>();
        private readonly int hyperlinks;
        private readonly int signatures;
        private readonly List<string> fields = new List<string>();
        private bool? accepted;
        private List<string> header;

        internal enum WordRevisionKind { Insert, Delete }

        internal WordDocument(string path)
        {
            Path = path;
            using (WordprocessingDocument document = WordprocessingDocument.Open(path, false))
            {
                Body body = document.MainDocumentPart.Document.Body;
                int page = 0;
                foreach (Paragraph paragraph in body.Descendants<Paragraph>())
                {
                    if (paragraph.ParagraphProperties != null && paragraph.ParagraphProperties.PageBreakBefore != null && lines.Count > 0)
                    {
                        page++;
                    }
                    var line = new List<Tuple<int, int, string>>();
                    foreach (OpenXmlElement element in paragraph.Descendants())
                    {
                        if (element is Break && ((Break)element).Type != null && ((Break)element).Type.Value == BreakValues.Page)
                        {
                            if (line.Count > 0)
                            {
                                lines.Add(line);
                            }
                            line = new List<Tuple<int, int, string>>();
                            page++;
                        }
                        else if (element is InsertedRun || element is DeletedRun)
                        {
                            revisions.Add(Tuple.Create(page, element is InsertedRun ? WordRevisionKind.Insert : WordRevisionKind.Delete));
                        }
                        else if (element is Text)
                        {
                            line.Add(Tuple.Create(page, element.Ancestors<InsertedRun>().Any() ? 1 : 0, ((Text)element).Text));
                        }
                        else if (element is DeletedText)
                        {
                            line.Add(Tuple.Create(page, 2, ((DeletedText)element).Text));
                        }
                    }
                    lines.Add(line.Count > 0 ? line : new List<Tuple<int, int, string>> { Tuple.Create(page, 0, string.Empty) });
                }
                PageCount = page + 1;
                hyperlinks = body.Descendants<Hyperlink>().Count(link => link.Id != null);
                fields.AddRange(body.Descendants<SimpleField>().Select(field => field.Instruction.Value));
                fields.AddRange(body.Descendants<FieldCode>().Select(code => code.Text));
                DocumentProtection protection = document.MainDocumentPart.DocumentSettingsPart == null ? null
                    : document.MainDocumentPart.DocumentSettingsPart.Settings.GetFirstChild<DocumentProtection>();
                IsProtected = protection != null && protection.Enforcement != null && protection.Enforcement.Value;
                signatures = document.DigitalSignatureOriginPart == null ? 0 : document.DigitalSignatureOriginPart.XmlSignatureParts.Count();
            }
        }

        internal string Path { get; private set; }
        internal int PageCount { get; private set; }

        public bool HasPassword { get { return false; } }
        public bool IsProtected { get; private set; }

        public int InvalidateSignatures()
        {
            return signatures;
        }

        public void AdjustImages()
        {
        }

        /// <summary>
        /// Only explicit page breaks start a new page here, so long text with no breaks counts as
        /// one page, whereas Word lays out text and counts every page that flows.
        /// </summary>
        public int CalcPageCount()
        {
            return PageCount;
        }

        public void ExportToPdf(string dstFile, int pageNumber, ConvertOptions options)
        {
            if (pageNumber > PageCount)
            {
                throw new COMException("This is not a valid page range.", -2147467259);
            }
            var pages = new List<IList<string>>();
            for (int page = 0; page < PageCount; page++)
            {
                if (pageNumber == -1 || pageNumber == page + 1)
                {
                    pages.Add(PageText(page));
                }
            }
            StandInPdf.Write(dstFile, pages);
        }

        public void SaveAs(string filename, OutputFileFormat outFormat)
        {
            if (outFormat != OutputFileFormat.Docx)
            {
                throw new NotSupportedException(global::A.MD.B(13663));
            }
            using (WordprocessingDocument document = WordprocessingDocument.Open(Path, false))
            {
                document.SaveAs(filename).Dispose();
            }
        }

        /// <summary>
        /// The hyperlinks are only counted, leaving out those with no relationship id, and none are
        /// removed from the document.
        /// </summary>
        public void DeleteHyperlinks(out int disabled, out int skipped)
        {
            disabled = hyperlinks;
            skipped = 0;
        }

        public void HideFieldCodes()
        {
        }

        /// <summary>
        /// Fields are counted by their first keyword but none is actually locked, and the result
        /// never depends on what Word would do with nested fields.
        /// </summary>
        public int LockFields(out int totalCount)
        {
            totalCount = fields.Count;
            return fields.Count(code => LockableFields.Contains(code.Trim().Split(' ')[0].ToUpperInvariant()));
        }

        /// <summary>
        /// This body is empty, so images keep their size, unlike Word, where images would be
        /// resized to fit the page.
        /// </summary>
        public void FitImages()
        {
        }

        public void InsertHeader(IWordApplication wordApp, WordHeader wordHeader)
        {
            if (wordHeader.Lines == null || wordHeader.Lines.Count == 0)
            {
                return;
            }
            header = wordHeader.Lines.Select(row => string.Join(" ", row)).ToList();
        }

        public IWordRevisions GetRevisions()
        {
            return new WordRevisions(accepted == null ? revisions : new List<Tuple<int, WordRevisionKind>>());
        }

        public void SetMarkupMode(RenderOptions.WordRenderCommentsMode commentsMode)
        {
        }

        public int AcceptAllRevisions()
        {
            return ProcessRevisions(true);
        }

        public int RejectAllRevisions()
        {
            return ProcessRevisions(false);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// No document is changed; only a flag is set that later selects which tracked pieces
        /// PageText shows. The first call's choice sticks, so a second accept or reject returns 0
        /// where Word would just report nothing left to process.
        /// </summary>
        private int ProcessRevisions(bool accept)
        {
            int count = accepted == null ? revisions.Count : 0;
            accepted = accepted ?? accept;
            return IsProtected ? -count : count;
        }

        private List<string> PageText(int page)
        {
            var text = new List<string>();
            if (page == 0 && header != null)
            {
                text.AddRange(header);
            }
            foreach (List<Tuple<int, int, string>> line in lines.Where(l => l[0].Item1 == page))
            {
                text.Add(string.Concat(line.Where(piece => piece.Item2 == 0 || accepted == null || (piece.Item2 == 1) == accepted.Value).Select(piece => piece.Item3)));
            }
            return text;
        }
    }

    internal class WordRevisions : IWordRevisions
    {
        private readonly List<Tuple<int, WordDocument.WordRevisionKind>> revisions;

        internal WordRevisions(List<Tuple<int, WordDocument.WordRevisionKind>> revisions)
        {
            this.revisions = revisions;
            CurrentIndex = -1;
        }

        public int CurrentIndex { get; private set; }
        public int Count { get { return revisions.Count; } }
        public IWordRevision Current { get { return new WordRevision(revisions[CurrentIndex]); } }
        object IEnumerator.Current { get { return Current; } }

        public bool MoveNext()
        {
            CurrentIndex++;
            return CurrentIndex < revisions.Count;
        }

        public void Reset()
        {
            CurrentIndex = -1;
        }

        public void Dispose()
        {
        }
    }

    internal class WordRevision : IWordRevision
    {
        private readonly Tuple<int, WordDocument.WordRevisionKind> revision;

        internal WordRevision(Tuple<int, WordDocument.WordRevisionKind> revision)
        {
            this.revision = revision;
        }

        public Revision GetDetails(DocumentRevisions parent, Logger log)
        {
            return new Revision
            {
                PageNumber = revision.Item1,
                Type = global::A.MD.B(revision.Item2 == WordDocument.WordRevisionKind.Insert ? 18531 : 18562)
            };
        }

        public void Dispose()
        {
        }
    }
}
