/*
 * Wraps Word's open-documents collection, opening files without dialogs and returning each one in
 * a WordDocument that shares this logger. Members call DisposedThrow first, and disposal fully
 * releases the COM collection.
 */
using System;
using System.Runtime.InteropServices;
using MsOfficeConverter;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using Word = Microsoft.Office.Interop.Word;

namespace A
{
    internal class WordDocuments : Disposable, IWordDocuments
    {
        private readonly Logger log;

        /// <summary>
        /// COM error codes compared with COMException.ErrorCode in Open.
        /// </summary>
        const int FileFormatError = -2146822880;
        const int FileOpenError = -2146824090;

        private Word.Documents documents;

        internal WordDocuments(Word.Documents documents, Logger log)
        {
            this.documents = documents;

            this.log = log;
        }

        public int Count
        {
            get
            {
                DisposedThrow();
                return documents.Count;
            }
        }

        /// <summary>
        /// The given password is used both for the document and for its template. Only the two
        /// codes above become a plain Exception with a fixed message; other COM errors are rethrown
        /// as they are.
        /// </summary>
        public IWordDocument Open(string filename, string password, bool withRepair, bool openReadOnly)
        {
            DisposedThrow();

            Word.Document document;
            IWordDocument result;

            try
            {
                // The interop Open method takes every argument as ref object, so each value is
                // boxed into its own local.
                object FileName = filename;
                object ConfirmConversions = false;
                object ReadOnly = openReadOnly;
                object AddToRecentFiles = false;
                object PasswordDocument;
                object PasswordTemplate;
                object Revert;
                object WritePasswordDocument;
                object WritePasswordTemplate;
                object Format;
                object Encoding;
                object Visible;
                object OpenAndRepair;
                object DocumentDirection;
                object NoEncodingDialog;
                object XMLTransform;

                OpenAndRepair = withRepair;
                // Type.Missing leaves that parameter at Word's own default.
                Revert = Type.Missing;
                // Visible false opens the document without showing it, and NoEncodingDialog true
                // stops Word from asking about text encoding.
                Visible = false;
                WritePasswordDocument = Type.Missing;
                WritePasswordTemplate = Type.Missing;
                Format = Type.Missing;
                Encoding = Type.Missing;
                DocumentDirection = Type.Missing;
                NoEncodingDialog = true;
                XMLTransform = Type.Missing;

                PasswordTemplate = password;
                PasswordDocument = password;

                document = documents.Open(ref FileName,
                    ref ConfirmConversions,
                    ref ReadOnly,
                    ref AddToRecentFiles,
                    ref PasswordDocument,
                    ref PasswordTemplate,
                    ref Revert,
                    ref WritePasswordDocument,
                    ref WritePasswordTemplate,
                    ref Format,
                    ref Encoding,
                    ref Visible,
                    ref OpenAndRepair,
                    ref DocumentDirection,
                    ref NoEncodingDialog,
                    ref XMLTransform);
                // A null result is turned into an exception, so callers never get a wrapper around
                // no document.
                if (document == null)
                {
                    throw new Exception(MD.B(18472));
                }

                result = new WordDocument(document, this.log);
            }
            catch (COMException ex)
            {
                if (ex.ErrorCode == FileFormatError || ex.ErrorCode == FileOpenError)
                {
                    throw new Exception(MD.B(13822));
                }
                throw;
            }

            return result;
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (!Disposed)
                {
                    if (documents != null)
                    {
                        // FinalReleaseComObject drops every runtime reference to the COM object.
                        // Setting the field to null makes a second dispose skip it.
                        Marshal.FinalReleaseComObject(documents);
                        documents = null;
                    }
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}
