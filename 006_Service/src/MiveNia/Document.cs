/*
 * Wraps a document id string in an object whose id is set once in the constructor and then only
 * read.
 */
using System;

namespace MiveNia
{
    // Type to encapsulate Document-Id
    internal class Document
    {
        private readonly string documentId;
        public string DocumentID
        {
            get
            {
                return documentId;
            }
        }

        public Document(string documentId)
        {
            this.documentId = documentId;
        }
    }
}
