/*
 * Parses JSON request strings, dispatches each one to a handler that loads, closes, queries,
 * converts, compares, saves or exports an Office document, and returns a serialized RootResponse.
 * Converters come from OfficeConverterFactory and are cached one per OfficeFileFormat in
 * m_converters, while m_converter points at the one serving the current document. Load or
 * CompareDocument must set m_converter before the requests guarded by CheckDocument can run, and
 * Close clears it. Passwords are masked before a request is logged, and exceptions thrown while
 * handling are returned as an ErrorResponse. A static SharedMemoryState, shared by all instances,
 * gets a flag on each Load and is disposed along with the handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using A;
using MsOfficeConverter;
using MsOfficeConverter.Data;
using MsOfficeConverter.Logging;
using WW = A.A;
using MD = A.MD;

namespace A
{
	class RequestHandler : Disposable, IRequestHandler
    {
        #region Fields
        /// <summary>
        /// Logged in place of the raw request text when it cannot be deserialized, since that
        /// unparsed text was never masked.
        /// </summary>
        private const string BlindedString = "***";
        /// <summary>
        /// Converter serving the currently loaded document; set by Load and CompareDocument,
        /// cleared by Close and Dispose, and checked by CheckDocument.
        /// </summary>
        private IOfficeConverter m_converter;
		/// <summary>
		/// Static, so one instance is shared by every RequestHandler; a constructor given a log
		/// directory replaces it, and disposing any handler disposes and clears it.
		/// </summary>
		private static SharedMemoryState mPidManager;
        /// <summary>
        /// Cache of one converter per format, filled by GetNewConverter; a slot may hold null after
        /// Close or GetNewConverter discards a converter, so readers check for null.
        /// </summary>
        private readonly Dictionary<OfficeFileFormat, IOfficeConverter> m_converters =
            new Dictionary<OfficeFileFormat, IOfficeConverter>(3);
        private Logger m_logger;
        #endregion
        #region .ctors
        public RequestHandler(string logFileDirectory, Logger logger)
        {
            // The logger is required because every handler method logs through Log.
            if (logger == null)
                throw new ArgumentNullException(MD.B(6689));
            Log = logger;
            Log.Info(MD.B(31157), WW.ReuseConverter, WW.InitConverters);
            // Without a log directory no SharedMemoryState is created and PidManager keeps its
            // current value, possibly null, which is why Load checks it before use.
            if (!string.IsNullOrEmpty(logFileDirectory))
            {
             PidManager = new SharedMemoryState(logFileDirectory);
            }
        }
		#endregion
		#region Finalizers
		protected override void Dispose(bool disposing)
        {
            try
            {
                // A repeated call skips the cleanup; the finally block still passes the call on to
                // base.Dispose.
                if (Disposed)
                    return;
                // Converters and the shared state are released only on an explicit Dispose; from
                // the finalizer, with disposing false, managed objects are left alone.
                if (disposing)
                {
                    m_converter = null;
                    if (m_converters != null)
                    {
                        foreach (IOfficeConverter converter in m_converters.Values)
                        {
                            // Each converter is disposed in its own try, so an exception from one,
                            // including from a null slot left by Close, does not stop the rest.
                            try { converter.Dispose(); }
                            catch { }
                        }

                        m_converters.Clear();
                    }
                    if (PidManager != null)
                    {
                        PidManager.Dispose();
                        PidManager = null;
                    }
                }
            }
            finally
            {
                // Runs even if the cleanup above throws, so the base class's Dispose is always
                // reached.
                base.Dispose(disposing);
            }
        }

		~RequestHandler()
		{
			Dispose(false);
		}
        #endregion

        #region Properties
        public static SharedMemoryState PidManager
        {
            get { return mPidManager; }
            private set { mPidManager = value; }
        }
        public int ConverterCount { get { return m_converters.Count; } }
        protected Logger Log
        {
            get { return m_logger; }
            private set { m_logger = value; }
        }

		#endregion

		#region Methods

		/// <summary>
		/// Initialize the request handler: check whether we need to create converters, etc.
		/// </summary>
		public void Initialize()
		{

			// With InitConverters off, converters are created lazily by the first Load or
			// CompareDocument instead.
			if (!WW.InitConverters)
			{
				Log.Info(MD.B(28378));
				return;
			}
			// Creates and caches a converter for every format except Unknown; the returned
			// converter is not used here, only the cache entry matters.
			foreach (OfficeFileFormat f in Enum.GetValues(typeof(OfficeFileFormat)))
			{
				if (f == OfficeFileFormat.Unknown)
				{
					continue;
				}

				IOfficeConverter converter = GetNewConverter(f);
			}
		}

		public bool IsConverterInitialized(OfficeFileFormat format)
		{
			IOfficeConverter converter;
			// Missing and null slots both count as not initialized.
			if (m_converters.TryGetValue(format, out converter))
			{
				if (converter != null)
				{
					return converter.IsInitialized;
				}
			}
			return false;
		}

		public string Handle(string msg)
		{
			// Null or empty input yields an empty string rather than a serialized response.
			if (string.IsNullOrEmpty(msg))
			{
				Log.Info(MD.B(28495));
				return string.Empty;
			}

			string response;
			RootRequest request;
			Stopwatch sw;
			try
			{
				// First convert the request string into a LoadRequest object
				try
				{
					// A deserialization failure is handled by the inner catch, which returns an
					// ErrorResponse before any handler runs.
					request = RootRequest.Deserialize(msg);
					// The stopwatch times only the masking and re-serialization in
					// FilterRequestJson, not the deserialization.
					sw = Stopwatch.StartNew();
					string filteredMsg = FilterRequestJson(request);
					// FilterRequestJson returns null for requests other than Load and Compare, and
					// for those the raw message is logged instead.
					Log.Info(MD.B(28538),
						filteredMsg ?? msg, sw.ElapsedMilliseconds);
				}
				catch (Exception ex)
				{
					Log.Info(MD.B(28625),
					    BlindedString);
					msg = new RootResponse(new ErrorResponse(ex.Message, ex.StackTrace)).Serialize();
					Log.Error(ex, MD.B(28674),
						msg);
					return msg;
				}

				// Determine the type of data object — i.e., LoadRequest, CloseRequest, ConvertRequest, etc.
				// Call the function which handles this request type.

				Log.Debug(MD.B(28775));
				RootRequest.RequestType reqType = request.DetectType();
				Log.Debug(MD.B(28854),
					reqType);
				// DetectType decides which sub-request applies, and each case passes that
				// sub-request to its handler.
				switch (reqType)
				{
					case RootRequest.RequestType.Load:
						response = Load(request.LoadRequest);
						break;
					case RootRequest.RequestType.Close:
						response = Close(request.CloseRequest);
						break;
					case RootRequest.RequestType.DocumentAttributes:
						response = DocumentAttributes(request.DocumentAttributesRequest);
						break;
					case RootRequest.RequestType.Convert:
						response = ConvertDocument(request.ConvertRequest);
						break;
					case RootRequest.RequestType.Compare:
						response = CompareDocument(request.CompareRequest);
						break;
					case RootRequest.RequestType.DocumentRevisions:
						response = GetDocumentRevisions(request.DocumentRevisionsRequest);
						break;
					case RootRequest.RequestType.SaveAs:
						response = SaveAsDocument(request.SaveAsRequest);
						break;
					case RootRequest.RequestType.ExportShapes:
						response = ExportShapes(request.ExportShapesRequest);
						break;
					default:
						// Reached for any request type without a case; the outer catch turns it
						// into an ErrorResponse.
						throw new Exception(MD.B(28913));
				}
				Log.Debug(MD.B(28946),
					response);
			}
			catch (Exception ex)
			{
				// An exception from a handler becomes a serialized ErrorResponse with its message
				// and stack trace, so the caller receives JSON rather than the exception.
				response = new RootResponse(new ErrorResponse(ex.Message, ex.StackTrace)).Serialize();
				Log.Error(ex, MD.B(28674),
					response);
			}
			return response;
		}

		#endregion
		/// <summary>
		/// Serializes the request with passwords replaced, then puts the original values back so
		/// the handlers see the real passwords. For a Load request, LoadRequest.Password and the
		/// second element of each WordHeader line are masked; for a Compare request, both
		/// documents' passwords are. Example: Lines [["a","x"],["b"]] records (0,1,"x") and masks
		/// it, skips the one-element second line, and restores "x" after Serialize. Returns null
		/// when the request is neither kind.
		/// </summary>
		private static string FilterRequestJson(RootRequest request)
		{
			string msg = null;
			if (request.LoadRequest != null)
			{
				string password = request.LoadRequest.Password;
				request.LoadRequest.Password = MD.B(28995);

				var passwordLines = new List<Tuple<int, int, string>>();
				if (request.LoadRequest.WordHeader != null)
					if (request.LoadRequest.WordHeader.Lines != null)
					if (request.LoadRequest.WordHeader.Lines.Count > 0)
					{
						passwordLines = new List<Tuple<int, int, string>>(request.LoadRequest.WordHeader.Lines.Count);
						for (int lineNumber = 0; lineNumber < request.LoadRequest.WordHeader.Lines.Count; lineNumber++)
						{
							var line = request.LoadRequest.WordHeader.Lines[lineNumber];
							// Only index 1 of a line is treated as secret; lines with fewer than
							// two elements are skipped and empty values are left unchanged.
							var segment = line.Count > 1 ? line[1] : null;
							if (!string.IsNullOrEmpty(segment))
							{
							   passwordLines.Add(new Tuple<int, int, string>(lineNumber, 1, segment));
							   line[1] = MD.B(28995);
							}
						}
					}

				// Serialization has to sit between masking and restoring; otherwise either the log
				// or the handler would see the wrong value.
				msg = request.Serialize();
				request.LoadRequest.Password = password;

				if (passwordLines.Count > 0)
					foreach (Tuple<int, int, string> c in passwordLines)
						request.LoadRequest.WordHeader.Lines[c.Item1][c.Item2] = c.Item3;
			}
			else if (request.CompareRequest != null)
			{
				string originalDocPassword = request.CompareRequest.OriginalDoc.Password;
				string revisedDocPassword = request.CompareRequest.RevisedDoc.Password;
				request.CompareRequest.OriginalDoc.Password = MD.B(28995);
				request.CompareRequest.RevisedDoc.Password = MD.B(28995);
				msg = request.Serialize();
				request.CompareRequest.OriginalDoc.Password = originalDocPassword;
				request.CompareRequest.RevisedDoc.Password = revisedDocPassword;
			}
			return msg;
		}

		/// <summary>
		/// Open the Office document.
		/// </summary>
		private string Load(LoadRequest loadOptions)
        {
            Log.Debug(MD.B(29002));
            if (loadOptions == null)
            {
                throw new Exception(MD.B(29053));
            }

			#region init converter

			// Cleared first, so that if format detection or converter creation throws, no
			// converter from an earlier document stays current.
			m_converter = null;
            var source = loadOptions.Source;
            var format = OfficeConverterFactory.DetectFileFormat(source);
            Log.Info(MD.B(20294), source, format);
			// May return a cached converter when reuse is on; otherwise a fresh one replaces the
			// cached entry.
			m_converter = GetNewConverter(format);
			var idm = PidManager;
			// The shared state is told whether this converter runs in a common process before the
			// document opens; without a log directory this step is skipped.
			if (idm != null)
				idm.SetFlag(m_converter.IsCommonProcess);
			// RenderOptions copies the Excel, Word and PowerPoint rendering settings from the same
			// LoadRequest.
			m_converter.OpenDocument(source, loadOptions.Password, new RenderOptions(loadOptions));

			#endregion

			Log.Info(MD.B(29096),
                source);
            LoadResponse loadResponse = new LoadResponse(m_converter.DocumentHasPassword);
            return new RootResponse(loadResponse).Serialize();
        }

		/// <summary>
		/// Close the Office document.
		/// </summary>
		private string Close(CloseRequest closeOptions)
        {
            Log.Debug(MD.B(29173));

			// Closing with no current converter still returns a CloseResponse.
			if (m_converter != null)
			{
				var reuse = true;
				// With ReuseConverter off the converter is always disposed; with it on, the
				// converter is disposed only when CloseDocument returns false.
				if (WW.ReuseConverter)
				{
					reuse = !m_converter.CloseDocument();
				}

				if (reuse)
				{
					var converterType = m_converter.ConverterType;
					// The slot is set to null rather than removed, so ConverterCount still counts
					// this format and the next GetNewConverter creates a new converter.
					m_converters[converterType] = null;
					m_converter.Dispose();
					Log.Debug(MD.B(29226), converterType);
				}

				// Cleared in every case, so later document requests fail in CheckDocument until
				// the next Load.
				m_converter = null;
			}

			Log.Info(MD.B(29269));
            CloseResponse closeResponse = new CloseResponse();
            return new RootResponse(closeResponse).Serialize();
        }

        /// <summary>
        /// Retrieve document info
        /// </summary>
        private string DocumentAttributes(DocumentAttributesRequest documentAttributesRequest)
        {
            Log.Debug(MD.B(29316));
            CheckDocument();

            // Only page-count requests are supported; any other attribute request throws and
            // becomes an ErrorResponse.
            if (!documentAttributesRequest.IsPageCount)
            {
                throw new Exception(MD.B(29395));
            }

            int pageCount = m_converter.GetPageCount();
            SheetsInfo sheetsInfo = m_converter.GetSheetsInfo();
			// When Sheets is null the log line leaves out the sheet count, and the null list is
			// still passed to the response.
			if (sheetsInfo.Sheets != null)
            {
                Log.Info(MD.B(29440), pageCount, sheetsInfo.Sheets.Count);
            }
            else
            {
                Log.Info(MD.B(29574), pageCount);
            }

            DocumentAttributesResponse documentAttributesResponse = new DocumentAttributesResponse(pageCount, sheetsInfo.Sheets);
            return new RootResponse(documentAttributesResponse).Serialize();
        }

        /// <summary>
        /// Convert the office document for a given page to a specified format.
        /// </summary>
        private string ConvertDocument(ConvertRequest convertRequest)
        {
            Log.Debug(MD.B(29681));
            CheckDocument();
            m_converter.ConvertDocument(convertRequest.Destination, convertRequest.PageNumber, new ConvertOptions(convertRequest));
            Log.Info(MD.B(29738), convertRequest.Destination, convertRequest.PageNumber);
            ConvertResponse convertResponse = new ConvertResponse();
            return new RootResponse(convertResponse).Serialize();
        }

        /// <summary>
        /// Compare the two office documents.
        /// </summary>
        private string CompareDocument(CompareRequest compareOptions)
        {
            Log.Debug(MD.B(29865));
            if (compareOptions == null)
            {
                throw new Exception(MD.B(29922));
            }

			#region init converter
			m_converter = null;
            var originalSource = compareOptions.OriginalDoc.Source;
            var originalFormat = OfficeConverterFactory.DetectFileFormat(originalSource);
            Log.Info(MD.B(29971),
                originalSource, originalFormat);
            var revisedSource = compareOptions.RevisedDoc.Source;
            var revisedFormat = OfficeConverterFactory.DetectFileFormat(revisedSource);
            Log.Info(MD.B(30072),
				revisedSource, revisedFormat);
			// Comparison is accepted only when both the original and the revised document are
			// detected as Word.
			if (originalFormat != OfficeFileFormat.Word || revisedFormat != OfficeFileFormat.Word)
            {
                throw new Exception(MD.B(30171));
            }
			// CompareDocuments receives both sources and passwords directly, so no prior Load is
			// required.
			m_converter = GetNewConverter(originalFormat);
			CompareResult result = m_converter.CompareDocuments(originalSource, compareOptions.OriginalDoc.Password, revisedSource, compareOptions.RevisedDoc.Password, compareOptions.OutputFile);
			#endregion

			Log.Info(MD.B(30244),
                originalSource, revisedSource);
			CompareResponse compareResponse = new CompareResponse(result.OriginalDocumentHasPassword, result.RevisedDocumentHasPassword);
            return new RootResponse(compareResponse).Serialize();
        }

        /// <summary>
        /// Get a subset of revisions from current document.
        /// </summary>
        private string GetDocumentRevisions(DocumentRevisionsRequest documentRevisionsRequest)
        {
            Log.Debug(MD.B(30371));
            CheckDocument();
            DocumentRevisions dr = m_converter.GetDocumentRevisions(documentRevisionsRequest.StartIndex, documentRevisionsRequest.Count);
            Log.Info(MD.B(30448));
            DocumentRevisionsResponse documentRevisionsResponse = new DocumentRevisionsResponse(dr);
            return new RootResponse(documentRevisionsResponse).Serialize();
        }

        private string SaveAsDocument(SaveAsRequest saveAsRequest)
        {
            Log.Debug(MD.B(30519));
            CheckDocument();
            m_converter.SaveAsDocument(saveAsRequest.Destination, saveAsRequest.Format);
            Log.Info(MD.B(30574),
				saveAsRequest.Destination, saveAsRequest.Format);
			SaveAsResponse saveAsResponse = new SaveAsResponse();
            return new RootResponse(saveAsResponse).Serialize();
        }

        private string ExportShapes(ExportShapesRequest exportShapesRequest)
        {
            Log.Debug(MD.B(30695));
            CheckDocument();
            // Destination, format and sheet name go straight to the converter, whose returned
            // shapes fill the response.
            WorkbookShapes workbookShapes = m_converter.ExportShapes(exportShapesRequest.Destination, exportShapesRequest.Format, exportShapesRequest.SheetName);
            Log.Info(MD.B(30762),
				exportShapesRequest.Destination, exportShapesRequest.Format, exportShapesRequest.SheetName);
			ExportShapesResponse exportShapesResponse = new ExportShapesResponse(workbookShapes);
            return new RootResponse(exportShapesResponse).Serialize();
        }
		
        /// <summary>
        /// Precondition for every request that works on the loaded document: a current converter
        /// must exist and report an open document, otherwise the exception thrown here reaches
        /// Handle as an ErrorResponse.
        /// </summary>
        private void CheckDocument()
        {

            if (m_converter == null)
            {
                throw new Exception(MD.B(30924));
            }

            if (!m_converter.HasOpenDocument)
            {
                throw new Exception(MD.B(1427));
            }
        }
        private IOfficeConverter GetNewConverter(OfficeFileFormat format)
        {
            IOfficeConverter converter;
            if (m_converters.TryGetValue(format, out converter))
            {
                if (converter != null)
                {
                    // A cached converter is reused only when ReuseConverter is on and it is still
                    // initialized; otherwise it is disposed and replaced. Example: with
                    // ReuseConverter off, each Load of a Word file disposes the cached Word
                    // converter and creates a new one.
                    if (WW.ReuseConverter && converter.IsInitialized)
                    {
                        Log.Debug(MD.B(30983),
                            converter.ConverterType);
                        return converter;
                    }

                    Log.Debug(MD.B(31046),
                        converter.ConverterType, converter.IsInitialized);
					converter.Dispose();
                    m_converters[format] = null;
                }
            }

            // Reached when the slot is missing, null, or was just cleared; the new converter is
            // cached under the requested format.
            converter = OfficeConverterFactory.CreateConverter(format, Log);
            m_converters[format] = converter;
            return converter;
        }

    }
}
