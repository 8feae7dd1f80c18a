/*
 * Manages viewing sessions. Each session's creation properties are validated and stored as JSON in
 * the group state store, keyed by a Document built from the session id, and ViewingSession objects
 * are cached in a dictionary guarded by mutex. Lookups check the cache first and rebuild from the
 * store on a miss, so a session missing from memory can still be found. Separate store items hold
 * stop and error records, which the ThrowIf methods turn into EndUserException. Cleanup scans
 * combine cached sessions with every id the store lists.
 */
using CommonCode;
using Newtonsoft.Json;
using Ninject;
using MiveNia;
using Service.Domain;
using Service.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ServiceHost.HttpHandlers.MiveNia
{
    class ViewingSessionPropertiesRepository : IViewingSessionPropertiesRepository
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Item names under which each session's records are kept in the group state store, one per
        /// kind of record, all under the same Document.
        /// </summary>
        private const String viewingSessionPropertiesGroupName = "ViewingSessionProperties";
        private const String viewingSessionWatermarkDataGroupName = "ViewingSessionWatermarkData";
        private const String sessionStoppedPropertiesGroupName = "ViewingSessionStoppedProperties";
        private const String sessionErroredPropertiesGroupName = "ViewingSessionErroredProperties";
        private const String sessionExpirationDataName = "ViewingSessionExpirationData";
        private readonly IGroupStateRepository groupStateRepository;
        private readonly IApplicationConfig applicationConfig;
        private readonly IStatisticsRepository statisticsRepository;
        private readonly IPccErrorReportingService errorReportingService;
        /// <summary>
        /// Guards every access to viewingSessions.
        /// </summary>
        private Object mutex = new Object();
        /// <summary>
        /// Cache of ViewingSession objects keyed by private session id, so that callers share one
        /// instance per session.
        /// </summary>
        private Dictionary<String, ViewingSession> viewingSessions = new Dictionary<string, ViewingSession>();

        /// <summary>
        /// Allowed values for Write's validation. Each list includes null and the empty string so
        /// that an absent property passes, and every entry is lowercase because validateValue
        /// lowercases the input before comparing.
        /// </summary>
        private static String[] validValuesForServerCaching = new string[] { null, "", "none", "full" };
        private static String[] validValuesForStartConverting = new string[] { null, "", "none", "initialpages" };
        private static String[] validValuesForContentType = new string[] { null, "", "png", "svg", "svga", "svgb" };
        private static String[] validValuesForWmType = new string[] { null, "", "text", "diagonaltext", "image" };
        private static String[] validValuesForWmFontWeight = new string[] { null, "", "normal", "bold" };
        private static String[] validValuesForWmFontStyle = new string[] { null, "", "normal", "italic" };
        private static String[] validValuesForWmTextDecoration = new string[] { null, "", "none", "underline" };
        private static String[] validValuesForWmVerticalAlign = new string[] { null, "", "top", "middle", "bottom" };
        private static String[] validValuesForWmHorizontalAlign = new string[] { null, "", "left", "center", "right" };
        private static String[] validValuesForWmSlope = new string[] { null, "", "up", "down" };
        private static String[] validValuesForWmAutoSize = new string[] { null, "", "fit", "fill", "stretch" };

        public ViewingSessionPropertiesRepository(
            IGroupStateRepository groupStateRepository,
            IApplicationConfig applicationConfig,
            IStatisticsRepository statisticsRepository,
            IPccErrorReportingService errorReportingService)
        {
            this.groupStateRepository = groupStateRepository;
            this.applicationConfig = applicationConfig;
            this.statisticsRepository = statisticsRepository;
            this.errorReportingService = errorReportingService;
        }

        /// <summary>
        /// Builds a ViewingSession wired to this repository, resolving the other repositories and
        /// the service locator from PccHandler.Kernel on every call. It does not touch the cache;
        /// callers add the result themselves.
        /// </summary>
        private ViewingSession CreateViewingSessionObject(String viewingSessionId, ViewingSessionProperties viewingSessionProperties)
        {
            IServiceLocator serviceLocator = PccHandler.Kernel.Get<IServiceLocator>();
            IDocumentFileRepository documentFileRepository = PccHandler.Kernel.Get<IDocumentFileRepository>();
            IDocumentRepository documentRepository = PccHandler.Kernel.Get<IDocumentRepository>();
            IDocumentSearchContextRepository searchContextRepository = PccHandler.Kernel.Get<IDocumentSearchContextRepository>();
            IDocumentConversionContextRepository conversionContextRepository = PccHandler.Kernel.Get<IDocumentConversionContextRepository>();
            return new ViewingSession(
                viewingSessionId, 
                viewingSessionProperties, 
                serviceLocator, 
                this, 
                documentFileRepository,
                applicationConfig,
                groupStateRepository,
                statisticsRepository,
                documentRepository,
                errorReportingService,
                searchContextRepository,
                conversionContextRepository);
        }

        /// <summary>
        /// Creates a session with a fresh GUID id, stamps its creation time, caches it, then
        /// validates and stores its properties. A prefix overwrites the leading characters of the
        /// GUID rather than being put in front of it: prefix "ab" on "1234…" gives "ab34…", so the
        /// id keeps its 36-character length.
        /// </summary>
        public ViewingSession CreateViewingSession(ViewingSessionProperties viewingSessionProperties, String idPrefix)
        {
            String viewingSessionId = Guid.NewGuid().ToString("D");
            if (!String.IsNullOrEmpty(idPrefix))
            {
                viewingSessionId = idPrefix + viewingSessionId.Substring(idPrefix.Length);
            }

            // Round-trip UTC text; GetOldViewingSessions relies on creationTime to judge a
            // session's age.
            viewingSessionProperties.creationTime = System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);

            ViewingSession returnValue = CreateViewingSessionObject(viewingSessionId, viewingSessionProperties);
            lock (mutex)
            {
                viewingSessions.Add(viewingSessionId, returnValue);
            }

            // Validates and stores the properties; an invalid value throws ArgumentException or
            // EndUserException from here.
            Write(viewingSessionId, viewingSessionProperties);

            // Update counter for number of documents processed
            IReportAggregator reportAggregator = PccHandler.Kernel.Get<IReportAggregator>();
            // Reached only after Write succeeds, so rejected properties do not add to the total.
            reportAggregator.AddValueToTotal("documentsProcessed", 1);

            return returnValue;
        }

        /// <summary>
        /// Returns the cached session or rebuilds it from stored properties. The store is read
        /// outside the lock, and the cache is checked again under the lock before adding, because
        /// another thread may have added the same id in the meantime; Dictionary.Add would throw on
        /// that duplicate, and the re-check gives both callers the same instance. Unknown ids and
        /// sessions found expired on rebuild both end in EndUserException with status 403. A
        /// session already in the cache is returned without an expiry check.
        /// </summary>
        public ViewingSession GetViewingSession(String viewingSessionId)
        {
            ViewingSession returnValue = null;
            lock (mutex)
            {
                viewingSessions.TryGetValue(viewingSessionId, out returnValue);
            }

            if (returnValue == null)
            {
                ViewingSessionProperties viewingSessionProperties = Read(viewingSessionId);
                if (viewingSessionProperties != null)
                {
                    ViewingSession viewingSession = CreateViewingSessionObject(viewingSessionId, viewingSessionProperties);
                    if (viewingSession.GetIsExpired())
                    {
                        throw new EndUserException("The session has expired", 403);
                    }

                    lock (mutex)
                    {
                        viewingSessions.TryGetValue(viewingSessionId, out returnValue);
                        if (returnValue == null)
                        {
                            viewingSessions.Add(viewingSessionId, viewingSession);
                            returnValue = viewingSession;
                        }
                    }
                }
            }

            if (returnValue == null)
            {
                throw new EndUserException("The session is invalid or has expired", 403);
            }

            return returnValue;
        }

        /// <summary>
        /// Decrypts the public id into the private one using the configured key and IV, looks the
        /// session up and tags it with the public id. Any EndUserException, such as the 403 for an
        /// unknown or expired session, is reported against the public id and then rethrown
        /// unchanged.
        /// </summary>
        public ViewingSession GetViewingSessionFromPublicId(String publicViewingSessionId)
        {
            try
            {
                String viewingSessionId = CommonCode.Encoder.ExtractPrivateViewingSessionId(publicViewingSessionId, applicationConfig.ViewingSessionIdEncryptionKey, applicationConfig.ViewingSessionIdEncryptionIv);
                ViewingSession returnValue = GetViewingSession(viewingSessionId);
                returnValue.PublicId = publicViewingSessionId;
                return returnValue;
            }
            catch (EndUserException)
            {
                errorReportingService.ReportErrorOnThread(ResourceType.ViewingSession, publicViewingSessionId, 100, "ViewingSessionExpired");
                throw;
            }
        }

        /// <summary>
        /// Same lookup, but a 403 becomes a 404 "Not Found" that keeps the original as its inner
        /// exception; any other status is rethrown as it is.
        /// </summary>
        public ViewingSession GetViewingSessionFromPublicIdV2(String publicViewingSessionId)
        {
            try
            {
                return GetViewingSessionFromPublicId(publicViewingSessionId);
            }
            catch (EndUserException e)
            {
                if (e.HttpStatus == 403) //PCC Session not found (session may be expired, but this is not exposed in validation V2)
                {
                    throw new EndUserException("Not Found", 404, e);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null when nothing is stored for the id. Properties that are empty in the stored
        /// JSON get defaults, serverCaching "full" and serverSideSearch "disabled", so callers of
        /// Read never see those two empty.
        /// </summary>
        public ViewingSessionProperties Read(String viewingSessionId)
        {
            Document document = new Document(viewingSessionId);
            String value = groupStateRepository.ReadString(document, viewingSessionPropertiesGroupName);
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }

            ViewingSessionProperties returnValue = JsonConvert.DeserializeObject<ViewingSessionProperties>(value);

            if (String.IsNullOrEmpty(returnValue.serverCaching))
            {
                returnValue.serverCaching = "full";
            }

            if (String.IsNullOrEmpty(returnValue.serverSideSearch))
            {
                returnValue.serverSideSearch = "disabled";
            }

            return returnValue;
        }

        /// <summary>
        /// Rejects bad properties before anything is stored, then serialises the whole object as
        /// JSON under the properties item. Choice-like strings are checked against the lists above,
        /// numbers and formats by the helpers below, and each watermark's type decides which other
        /// fields it requires or forbids.
        /// </summary>
        private void Write(String viewingSessionId, ViewingSessionProperties viewingSessionProperties)
        {
            validateValue(viewingSessionProperties.serverCaching, validValuesForServerCaching, "serverCaching");
            validateValue(viewingSessionProperties.startConverting, validValuesForStartConverting, "startConverting");
            validateValue(viewingSessionProperties.contentType, validValuesForContentType, "contentType");

            foreach (WatermarkProperties wmProps in viewingSessionProperties.watermarks)
            {
                validateValue(wmProps.autoSize, validValuesForWmAutoSize, "autoSize");
                validateValue(wmProps.fontStyle, validValuesForWmFontStyle, "fontStyle");
                validateValue(wmProps.fontWeight, validValuesForWmFontWeight, "fontWeight");
                validateValue(wmProps.horizontalAlign, validValuesForWmHorizontalAlign, "horizontalAlign");
                validateValue(wmProps.slope, validValuesForWmSlope, "slope");
                validateValue(wmProps.textDecoration, validValuesForWmTextDecoration, "textDecoration");
                validateValue(wmProps.type, validValuesForWmType, "type");
                validateValue(wmProps.verticalAlign, validValuesForWmVerticalAlign, "verticalAlign");

                // A missing opacity or scale becomes 0.0 and so passes; bounds are inclusive, e.g.
                // 1.0 passes and 1.5 throws.
                validateNumberValue(wmProps.opacity.GetValueOrDefault(), 0.0, 1.0, "opacity");
                validateNumberValue(wmProps.scale.GetValueOrDefault(), 0.0, 1.0, "scale");
                validateFontSizeValue(wmProps.fontSize, "fontSize");
                // The color is replaced by the form CssColorParser returns, so the stored JSON
                // holds that form rather than the caller's text.
                wmProps.color = validateColorValue(wmProps.color, "color");

                // Type comparisons here ignore case, so "diagonalText" matches the lowercase
                // "diagonaltext" that validateValue accepted.
                validateDependentValueIsSet(wmProps.type, "text", wmProps.text, "type", "text");
                validateDependentValueIsSet(wmProps.type, "diagonalText", wmProps.text, "type", "text");
                validateDependentValueIsSet(wmProps.type, "image", wmProps.src, "type", "src");
                validateDependentValueIsNotSet(wmProps.type, "text", wmProps.src, "type", "src");
                validateDependentValueIsNotSet(wmProps.type, "text", wmProps.autoSize, "type", "autoSize");
                // Scale goes through the double overload, where only a non-zero value counts as
                // set.
                validateDependentValueIsNotSet(wmProps.type, "text", wmProps.scale.GetValueOrDefault(), "type", "scale");
                validateDependentValueIsNotSet(wmProps.type, "text", wmProps.slope, "type", "slope");
                validateDependentValueIsNotSet(wmProps.type, "diagonalText", wmProps.src, "type", "src");
                validateDependentValueIsNotSet(wmProps.type, "diagonalText", wmProps.autoSize, "type", "autoSize");
                validateDependentValueIsNotSet(wmProps.type, "diagonalText", wmProps.scale.GetValueOrDefault(), "type", "scale");
                validateDependentValueIsNotSet(wmProps.type, "diagonalText", wmProps.verticalAlign, "type", "verticalAlign");
                validateDependentValueIsNotSet(wmProps.type, "diagonalText", wmProps.horizontalAlign, "type", "horizontalAlign");
                validateDependentValueIsNotSet(wmProps.type, "image", wmProps.color, "type", "color");
                validateDependentValueIsNotSet(wmProps.type, "image", wmProps.fontFamily, "type", "fontFamily");
                validateDependentValueIsNotSet(wmProps.type, "image", wmProps.fontSize, "type", "fontSize");
                validateDependentValueIsNotSet(wmProps.type, "image", wmProps.fontWeight, "type", "fontWeight");
                validateDependentValueIsNotSet(wmProps.type, "image", wmProps.fontStyle, "type", "fontStyle");
                validateDependentValueIsNotSet(wmProps.type, "image", wmProps.textDecoration, "type", "textDecoration");
                validateDependentValueIsNotSet(wmProps.type, "image", wmProps.slope, "type", "slope");
            }

            String value = JsonConvert.SerializeObject(viewingSessionProperties);

            Document document = new Document(viewingSessionId);
            groupStateRepository.WriteStringIfNull(document, viewingSessionPropertiesGroupName, value);
        }

        /// <summary>
        /// Accepts testValue when its lowercase form equals an entry; null matches only the null
        /// entry. E.g. "PNG" becomes "png" and passes for contentType, while "jpg" throws
        /// ArgumentException naming the parameter.
        /// </summary>
        private void validateValue(String testValue, String[] validValues, string paramName)
        {
            String test = null;
            if (testValue != null)
            {
                test = testValue.ToLowerInvariant();
            }

            foreach (String validValue in validValues)
            {
                if (test == validValue)
                {
                    return;
                }
            }

            throw new ArgumentException("The value is not acceptable", paramName);
        }

        /// <summary>
        /// Bounds are inclusive; the EndUserException message includes the allowed range as a hint.
        /// </summary>
        private void validateNumberValue(double testValue, double minValue, double maxValue, string paramName)
        {
            if (testValue < minValue || testValue > maxValue)
            {
                throw new EndUserException("Property '" + paramName + "' is outside allowable range (hint: " + minValue + " - " + maxValue + ")");
            }
        }

        /// <summary>
        /// A null or empty color passes through unchanged. Otherwise the parsed value is returned,
        /// and an empty parse result makes the property invalid.
        /// </summary>
        private String validateColorValue(String testValue, string paramName)
        {
            if (String.IsNullOrEmpty(testValue))
            {
                return testValue;
            }

            String returnValue = CssColorParser.FromString(testValue);
            if (String.IsNullOrEmpty(returnValue))
            {
                throw new EndUserException("Property '" + paramName + "' is not a valid color (hint: #FF0000)");
            }

            return returnValue;
        }

        /// <summary>
        /// Null means no font size was given. Otherwise the text must end in "pt" and the rest,
        /// with trailing p and t characters trimmed, must parse as a double: "12pt" trims to "12"
        /// and passes, while "12px" fails the suffix test.
        /// </summary>
        private void validateFontSizeValue(String testValue, string paramName)
        {
            if (testValue != null)
            {
                if (!testValue.EndsWith("pt", StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new EndUserException("Property '" + paramName + "' is not a valid font size (hint: 12pt)");
                }

                double numberValue;
                if (!double.TryParse(testValue.TrimEnd('p', 't'), out numberValue))
                {
                    throw new EndUserException("Property '" + paramName + "' is not a valid font size (hint: 12pt)");
                }
            }
        }

        /// <summary>
        /// Throws when the parent equals parentValue, ignoring case, and the dependent string is
        /// null or empty.
        /// </summary>
        private void validateDependentValueIsSet(String parentTestValue, String parentValue, String dependentTestValue, string parentParamName, string dependentParamName)
        {
            if (String.Equals(parentTestValue, parentValue, StringComparison.OrdinalIgnoreCase) && String.IsNullOrEmpty(dependentTestValue))
            {
                throw new EndUserException("Missing required property '" + dependentParamName + "' when '" + parentParamName + "' equals '" + parentValue + "'");
            }
        }

        /// <summary>
        /// The reverse check: throws when the parent matches and the dependent string is non-empty.
        /// </summary>
        private void validateDependentValueIsNotSet(String parentTestValue, String parentValue, String dependentTestValue, string parentParamName, string dependentParamName)
        {
            if (String.Equals(parentTestValue, parentValue, StringComparison.OrdinalIgnoreCase) && !String.IsNullOrEmpty(dependentTestValue))
            {
                throw new EndUserException("Unsupported property '" + dependentParamName + "' when '" + parentParamName + "' equals '" + parentValue + "'");
            }
        }

        private void validateDependentValueIsNotSet(String parentTestValue, String parentValue, double dependentTestValue, string parentParamName, string dependentParamName)
        {
            if (String.Equals(parentTestValue, parentValue, StringComparison.OrdinalIgnoreCase) && dependentTestValue != 0.0)
            {
                throw new EndUserException("Unsupported property '" + dependentParamName + "' when '" + parentParamName + "' equals '" + parentValue + "'");
            }
        }

        /// <summary>
        /// Records why a session was stopped as JSON under its own item, which
        /// ThrowIfViewingSessionIsStopped reads back later. A null parameter throws before anything
        /// is written.
        /// </summary>
        public void StopViewingSession(String viewingSessionId, DocumentAbortedNotificationParameters abortParameters)
        {
            if (abortParameters == null)
            {
                throw new ArgumentNullException("abortParameters");
            }

            Document document = new Document(viewingSessionId);
            String value = JsonConvert.SerializeObject(abortParameters);
            groupStateRepository.WriteStringIfNull(document, sessionStoppedPropertiesGroupName, value);
        }

        /// <summary>
        /// Does nothing unless a stop record exists. If one does, it first tries to report the
        /// abort on the session and swallows any failure, since GetViewingSession itself throws for
        /// expired or unknown sessions. It then throws an EndUserException built from the record,
        /// passing drarivanErrorNumber only when it is non-zero.
        /// </summary>
        public void ThrowIfViewingSessionIsStopped(String viewingSessionId)
        {
            Document document = new Document(viewingSessionId);
            String value = groupStateRepository.ReadString(document, sessionStoppedPropertiesGroupName);
            if (!String.IsNullOrEmpty(value))
            {
                try
                {
                    GetViewingSession(viewingSessionId).ReportError("ViewingSessionAborted", 100);
                }
                catch
                {
                }

                DocumentAbortedNotificationParameters abortParameters = JsonConvert.DeserializeObject<DocumentAbortedNotificationParameters>(value);
                if (abortParameters.drarivanErrorNumber != 0)
                {
                    throw new EndUserException(abortParameters.endUserMessage, abortParameters.httpStatus, abortParameters.drarivanErrorNumber);
                }
                else
                {
                    throw new EndUserException(abortParameters.endUserMessage, abortParameters.httpStatus);
                }
            }
        }

        // Store the properties used to abort the session. Retrieve it later with GetDocumentAbortedNotificationParameters or ThrowIfViewingSessionIsErrored
        public void ErrorViewingSession(String viewingSessionId, DocumentAbortedNotificationParameters abortParameters)
        {
            // A null parameter throws before anything is written; the record goes under the
            // errored item, separate from any stop record.
            if (abortParameters == null)
            {
                throw new ArgumentNullException("abortParameters");
            }

            Document document = new Document(viewingSessionId);
            String value = JsonConvert.SerializeObject(abortParameters);
            groupStateRepository.WriteStringIfNull(document, sessionErroredPropertiesGroupName, value);
        }

        /// <summary>
        /// Reads the error record and passes it to the overload below; a missing record comes back
        /// as null, which passes.
        /// </summary>
        public void ThrowIfViewingSessionIsErrored(String viewingSessionId)
        {
            ThrowIfViewingSessionIsErrored(viewingSessionId, GetDocumentAbortedNotificationParameters(viewingSessionId));
        }

        /// <summary>
        /// Null means no error has been recorded, and the method returns normally. Otherwise it
        /// attempts to report the error as the stop check does, then picks the exception in order
        /// of precedence: a non-empty errorCode first, then a non-zero drarivanErrorNumber, then
        /// message and status alone.
        /// </summary>
        public void ThrowIfViewingSessionIsErrored(String viewingSessionId, DocumentAbortedNotificationParameters abortProperties)
        {
            if (abortProperties != null)
            {
                try
                {
                    GetViewingSession(viewingSessionId).ReportError("ViewingSessionErrored", 100);
                }
                catch
                {
                }

                if (!String.IsNullOrEmpty(abortProperties.errorCode))
                {
                    Error error = new Error() { ErrorCode = abortProperties.errorCode };
                    throw new EndUserException(abortProperties.httpStatus, error);
                }
                else if (abortProperties.drarivanErrorNumber != 0)
                {
                    throw new EndUserException(abortProperties.endUserMessage, abortProperties.httpStatus, abortProperties.drarivanErrorNumber);
                }
                else
                {
                    throw new EndUserException(abortProperties.endUserMessage, abortProperties.httpStatus);
                }
            }
        }

        /// <summary>
        /// The stop record is checked first, so a session that has both records throws the stop
        /// exception.
        /// </summary>
        public void ThrowIfViewingSessionIsStoppedOrErrored(String viewingSessionId)
        {
            ThrowIfViewingSessionIsStopped(viewingSessionId);
            ThrowIfViewingSessionIsErrored(viewingSessionId);
        }

        /// <summary>
        /// Returns the deserialised error record, or null when none is stored.
        /// </summary>
        public DocumentAbortedNotificationParameters GetDocumentAbortedNotificationParameters(String viewingSessionId)
        {
            Document document = new Document(viewingSessionId);
            String value = groupStateRepository.ReadString(document, sessionErroredPropertiesGroupName);
            if (!String.IsNullOrEmpty(value))
            {
                DocumentAbortedNotificationParameters abortParameters = JsonConvert.DeserializeObject<DocumentAbortedNotificationParameters>(value);
                
                return abortParameters;
            }

            return null;
        }

        /// <summary>
        /// Collects sessions for cleanup in two passes. First, every cached session is examined
        /// under the lock and included if it has no properties or creation time, or if
        /// IsExpiredAfter(cutoffTime) is true; its id is remembered either way. Then each id the
        /// store lists that was not in the cache is read from the store, and any that qualify are
        /// taken from or added to the cache, so the result holds the shared instances.
        /// </summary>
        public IEnumerable<ViewingSession> GetOldViewingSessions(DateTime cutoffTime)
        {
            List<ViewingSession> returnValue = new List<ViewingSession>();
            HashSet<String> checkedIds = new HashSet<string>();

            lock (mutex)
            {
                foreach (ViewingSession viewingSession in viewingSessions.Values)
                {
                    checkedIds.Add(viewingSession.Id);
                    ViewingSessionProperties props = viewingSession.GetCreationProperties();
                    if (props == null || String.IsNullOrEmpty(props.creationTime))
                    {
                        returnValue.Add(viewingSession);
                    }
                    else if(props.IsExpiredAfter(cutoffTime))
                    {
                        returnValue.Add(viewingSession);
                    }
                }
            }

            IEnumerable<String> viewingSessionIds = groupStateRepository.GetAllViewingSessionIds();
            foreach (String viewingSessionId in viewingSessionIds)
            {
                try
                {
                    if (!checkedIds.Contains(viewingSessionId))
                    {
                        ViewingSessionProperties sessionProperties = Read(viewingSessionId);

                        bool needsToBeChecked = false;

                        // Without a creation time in the properties, the store's document creation
                        // time decides: the session qualifies only if it was created at least 5
                        // minutes before the cutoff. With a cutoff of 12:00, a creation time of
                        // 11:54 gives 11:59 and qualifies, while 11:56 gives 12:01 and does not.
                        // With no creation time at all, the session is left out.
                        if (sessionProperties == null || String.IsNullOrEmpty(sessionProperties.creationTime))
                        {
                            Document checkedDocument = new Document(viewingSessionId);
                            Nullable<DateTime> creationTime = groupStateRepository.GetDocumentCreationTime(checkedDocument);
                            if (creationTime != null)
                            {
                                DateTime documentCreationTime = creationTime.Value;
                                if (documentCreationTime.AddMinutes(5) <= cutoffTime.ToUniversalTime())
                                {
                                    needsToBeChecked = true;
                                }
                            }
                        }
                        else if (sessionProperties.IsExpiredAfter(cutoffTime))
                        {
                            needsToBeChecked = true;
                        }

                        if (needsToBeChecked)
                        {
                            ViewingSession viewingSession = null;
                            lock (mutex)
                            {
                                viewingSessions.TryGetValue(viewingSessionId, out viewingSession);
                                if (viewingSession == null)
                                {
                                    // sessionProperties can be null here when the document
                                    // creation time was what selected the session.
                                    viewingSession = CreateViewingSessionObject(viewingSessionId, sessionProperties);
                                    viewingSessions.Add(viewingSessionId, viewingSession);
                                }
                            }

                            returnValue.Add(viewingSession);
                        }
                    }
                }
                catch 
                {
                    // Ignore, since the state file might just have been deleted in another thread
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns the ids whose stored expiration record has an expirationUtcDate earlier than the
        /// cutoff. The dates are compared as text with the cutoff in round-trip "o" UTC form, which
        /// follows time order only when the stored value uses that same form. Ids with no record,
        /// an empty date or JSON that fails to parse are skipped.
        /// </summary>
        public IEnumerable<String> GetOldExpiredViewingSessions(DateTime cutoffTime)
        {
            IEnumerable<String> viewingSessionIds = groupStateRepository.GetAllViewingSessionIds();
            String cutoffTimeString = cutoffTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            List<String> returnValue = new List<String>();

            foreach (String viewingSessionId in viewingSessionIds)
            {
                try
                {
                    Document checkedDocument = new Document(viewingSessionId);
                    String value = groupStateRepository.ReadString(checkedDocument, sessionExpirationDataName);
                    if (!String.IsNullOrEmpty(value))
                    {
                        ExpiredViewingSessionData expirationData = JsonConvert.DeserializeObject<ExpiredViewingSessionData>(value);
                        if (!String.IsNullOrEmpty(expirationData.expirationUtcDate))
                        {
                            if (String.Compare(expirationData.expirationUtcDate, cutoffTimeString) < 0)
                            {
                                returnValue.Add(viewingSessionId);
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore, since the state file might just have been deleted in another thread
                }
            }

            return returnValue;
        }

        /// <summary>
        /// JSON shape of the expiration record read from the sessionExpirationDataName item.
        /// </summary>
        public class ExpiredViewingSessionData
        {
            public String expirationUtcDate;
        }

        /// <summary>
        /// Removes the stored properties, then asks the store to delete the session and its
        /// document along with the expiration item, and only after that drops the cached object.
        /// </summary>
        public void DeleteViewingSessionAndDocument(String viewingSessionId)
        {
            Document document = new Document(viewingSessionId);

            groupStateRepository.DeleteString(document, viewingSessionPropertiesGroupName, 300);

            groupStateRepository.DeleteViewingSessionAndDocument(document, sessionExpirationDataName);

            lock (mutex)
            {
                viewingSessions.Remove(viewingSessionId);
            }
        }

        /// <summary>
        /// Passes straight through to the store; the cached session stays in viewingSessions.
        /// </summary>
        public void DeleteDocumentContents(String viewingSessionId)
        {
            Document document = new Document(viewingSessionId);

            groupStateRepository.DeleteDocumentContents(document);
        }

        /// <summary>
        /// Drops only the cached object. The stored data remains, so a later GetViewingSession
        /// rebuilds the session from the store.
        /// </summary>
        public void RemoveViewingSessionFromRam(ViewingSession viewingSession)
        {
            lock (mutex)
            {
                viewingSessions.Remove(viewingSession.Id);
            }
        }

        /// <summary>
        /// Stores watermark data as JSON under its own item, apart from the creation properties.
        /// </summary>
        public void WriteInternalWatermarkData(String viewingSessionId, WatermarkPropertiesInternal watermarkData)
        {
            Document document = new Document(viewingSessionId);
            String value = JsonConvert.SerializeObject(watermarkData);
            groupStateRepository.WriteStringIfNull(document, viewingSessionWatermarkDataGroupName, value);
        }

        /// <summary>
        /// Reads with a timeout that is passed to the store, then deserialises the JSON into
        /// WatermarkPropertiesInternal.
        /// </summary>
        public WatermarkPropertiesInternal ReadInternalWatermarkData(String viewingSessionId, int timeoutMilliseconds)
        {
            Document document = new Document(viewingSessionId);
            String value = groupStateRepository.ReadString(document, viewingSessionWatermarkDataGroupName, timeoutMilliseconds);
            return JsonConvert.DeserializeObject<WatermarkPropertiesInternal>(value);
        }
    }
}
