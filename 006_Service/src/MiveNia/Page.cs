/*
 * Pairs a Document with a zero-based page index; both are fixed at construction and can only be
 * read afterwards.
 */
using System;

namespace MiveNia
{
    // Type to encapsulate page of document
    internal class Page
    {
        private readonly Document document;
        private readonly int zeroBasedPageNumber;

        public Document Document
        {
            get
            {
                return this.document;
            }
        }
        public int ZeroBasedPageNumber
        {
            get
            {
                return this.zeroBasedPageNumber;
            }
        }

        /// <summary>
        /// Builds a fresh Document from the id, so two pages made this way from the same id hold
        /// distinct Document objects.
        /// </summary>
        public Page(string documentId, int zeroBasedPageNumber)
        {
            this.document = new Document(documentId);
            this.zeroBasedPageNumber = zeroBasedPageNumber;
        }
        /// <summary>
        /// Keeps the given Document instance, so pages built from one Document share it.
        /// </summary>
        public Page(Document document, int zeroBasedPageNumber)
        {
            this.document = document;
            this.zeroBasedPageNumber = zeroBasedPageNumber;
        }
    }
}
