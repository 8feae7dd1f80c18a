/*
 * Drives an external email conversion service for eml and msg files. It posts JSON convert and
 * extract requests through IServiceHttpRequest and keeps the outputs in a per-instance temp
 * folder, laid out by document ID and then by the viewing session's unique name.
 * RequestWholeDocument and RequestAttachments both record the returned attachment list in the
 * group state repository under one key. RequestAttachments reads that record first, so a later
 * call can skip the conversion. Every remote call goes through GetResponseString, which turns a
 * relative timeout into an absolute deadline, and the Get...FileName methods only build paths
 * inside the document folder.
 */
using CommonCode;
using NLog;
using Ninject;
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Service.Domain;
using Service.Infrastructure;

namespace MiveNia
{
    /// <summary>
    /// Holds no per-request state: the two injected dependencies and the temp folder are fixed at
    /// construction, so concurrent calls share only the file system and the group state repository.
    /// </summary>
    class PccEmailConversionService : IPccEmailConversionService
    {
        private readonly static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Key used to look up the conversion service's registration in
        /// PccHandler.ServiceConfigurationsCache on every request.
        /// </summary>
        private const string ServiceName = "email-conversion-service";
        /// <summary>
        /// Group state key under which the attachment list is stored, either as a JSON array or as
        /// an empty string when the email has none.
        /// </summary>
        private const string AttachmentListStateKey = "AttachmentList";
        /// <summary>
        /// Compared case-sensitively and without a leading dot by CanSupportDocumentType.
        /// </summary>
        private readonly static string[] docTypes = new string[] { "eml", "msg" };
        private readonly IApplicationConfig applicationConfig;
        private readonly IServiceHttpRequest serviceRequest;

        /// <summary>
        /// Root of every path this instance produces; the GUID suffix gives each instance its own
        /// subfolder, so cached files written by one instance are not found by another.
        /// </summary>
        private readonly string tempFolder;
        public PccEmailConversionService(IApplicationConfig applicationConfig, IServiceHttpRequest serviceRequest)
        {
            this.applicationConfig = applicationConfig;
            this.serviceRequest = serviceRequest;

            // The "D" format gives the hyphenated 36-character GUID form.
            this.tempFolder = Path.Combine(this.applicationConfig.ConversionServiceTempFolder, Guid.NewGuid().ToString("D"));
        }
        public bool CanSupportDocumentType(string extension)
        {
            // Array Contains uses ordinal equality, so "eml" matches but "EML" and ".eml" do not.
            return docTypes.Contains(extension);
        }
        public string RequestServerStatus()
        {
            // The timer is disposed when the using block exits, which here is after the status
            // request has returned.
            using (IStatisticsTimer statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                statisticsTimer.Begin("Time|EmailConversionService|Status");
                // A fixed 5000 ms budget is passed; GetResponseString adds the current time to
                // make it a deadline.
                return GetResponseString("/Service/Current/Info", "GET", null, 5000);
            }
        }
        public string RequestWholeDocument(string sourceDocumentFileName, Document document, ViewingSessionProperties viewingSessionProperties, string requestedFileType, string requestedContentType, long stopTime, IGroupStateRepository groupStateRepository)
        {
            // The final name has no random part, so any request for the same document, session and
            // extensions finds an output that an earlier request produced.
            string intermediateFileNameFinal = GetIntermediateDocumentFileName(document, viewingSessionProperties, requestedFileType, requestedContentType);
            // Fast path: an existing final file is returned without contacting the service or
            // touching the attachment state.
            if (File.Exists(intermediateFileNameFinal))
            {
                return intermediateFileNameFinal;
            }

            using (IStatisticsTimer statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                statisticsTimer.Begin("Time|EmailConversionService|WholeDocument|" + requestedFileType);

                string sharedTempFileName = GetIntermediateDocumentTempFileName(document, viewingSessionProperties, requestedFileType, requestedContentType);
                // Prefixing a fresh GUID to the shared temp name lets parallel requests for the
                // same document write to separate files, so none overwrites another's half-written
                // output.
                string intermediateFileNameTemp = Path.Combine(Path.GetDirectoryName(sharedTempFileName), Guid.NewGuid().ToString("N") + "_" + Path.GetFileName(sharedTempFileName));
                EmailConversionConvertRequest request = new EmailConversionConvertRequest()
                {
                    data = new EmailConversionConvertRequestData()
                    {
                        src = sourceDocumentFileName,
                        dest = intermediateFileNameTemp,
                        timeZone = viewingSessionProperties.render.html5.timeZone
                    }
                };

                string conversionRequestBody = JsonConvert.SerializeObject(request);

                // stopTime is an absolute deadline in milliseconds since 2013-01-01 UTC; for
                // example, a stopTime 4000 ms after now gives timeToGo = 4000, and a deadline
                // already passed gives zero or less and throws.
                int timeToGo = (int)(stopTime - (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
                if (timeToGo <= 0)
                {
                    throw new TimeoutException("ECS Whole Document has exceeded time limit for " + sourceDocumentFileName);
                }

                // GetResponseString converts the remaining budget back into an absolute deadline
                // before calling the service.
                string response = GetResponseString("/ECS/convert", "POST", conversionRequestBody, timeToGo);

                // A null body skips the attachment bookkeeping, but the temp file is still moved
                // below.
                if (response != null)
                {
                    try
                    {
                        EmailConversionConvertResponse responseObject = JsonConvert.DeserializeObject<EmailConversionConvertResponse>(response);

                        // An empty list is stored as "" rather than "[]";
                        // DeserializeCachedResponseString treats that empty value as a cache miss.
                        if (responseObject.data.attachments.Length > 0)
                        {
                            string allAttachmentsJsonString = JsonConvert.SerializeObject(responseObject.data.attachments);

                            groupStateRepository.WriteStringIfNull(document, AttachmentListStateKey, allAttachmentsJsonString);
                        }
                        else
                        {
                            groupStateRepository.WriteStringIfNull(document, AttachmentListStateKey, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception {0} thrown with {1} email response body", ex.Message, response);
                    }
                }

                try
                {
                    // File.Move throws IOException when the destination exists, which is how a
                    // lost race with another request shows up.
                    File.Move(intermediateFileNameTemp, intermediateFileNameFinal);
                }
                catch (IOException ex)
                {
                    // Only a missing temp file with no final file is a real failure; in every
                    // other case the final file is taken to have been produced by a concurrent
                    // request.
                    if (ex is FileNotFoundException && !File.Exists(intermediateFileNameFinal))
                    {
                        throw;
                    }

                    logger.Info("Output already created by another request. Removing temp file: {0}", intermediateFileNameTemp);

                    // The temp file may be absent when the exception came from a missing source,
                    // so it is checked before deletion.
                    if (File.Exists(intermediateFileNameTemp))
                    {
                        File.Delete(intermediateFileNameTemp);
                    }
                }
            }

            return intermediateFileNameFinal;
        }

        public EmailConversionConvertResponseAttachment[] RequestAttachments(string sourceDocumentFileName, Document document, ViewingSessionProperties viewingSessionProperties, IGroupStateRepository groupStateRepository)
        {
            EmailConversionConvertResponseAttachment[] attachments;
            // On a cache miss the helper sets attachments to an empty array, which becomes the
            // result if the service call gives no usable list.
            if (DeserializeCachedResponseString(document, groupStateRepository, out attachments))
            {
                logger.Info("Number of attachments is {0} in document : '{1}'", attachments.Length, sourceDocumentFileName);
                return attachments;
            }

            using (IStatisticsTimer statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                statisticsTimer.Begin("Time|EmailConversionService|convert");

                // The ".display" output sits in the document folder; only the reply's attachment
                // list is used here, and the path is not returned.
                string tempFileName = Path.Combine(GetDocumentFolder(document), Path.GetFileName(sourceDocumentFileName) + ".display");
                EmailConversionConvertRequest request = new EmailConversionConvertRequest()
                {
                    data = new EmailConversionConvertRequestData()
                    {
                        src = sourceDocumentFileName,
                        dest = tempFileName,
                    }
                };

                string conversionRequestBody = JsonConvert.SerializeObject(request);
                // Uses the configured internal timeout instead of a caller deadline.
                string response = GetResponseString("/ECS/convert", "POST", conversionRequestBody, applicationConfig.InternalOperationTimeout);

                if (response != null)
                {
                    try
                    {
                        EmailConversionConvertResponse responseObject = JsonConvert.DeserializeObject<EmailConversionConvertResponse>(response);

                        if (responseObject.data.attachments.Length > 0)
                        {
                            // Only a non-empty list replaces the empty array; a null reply, an
                            // empty list or a parse error all end with zero attachments.
                            attachments = responseObject.data.attachments;
                            string allAttachmentsJsonString = JsonConvert.SerializeObject(responseObject.data.attachments);

                            groupStateRepository.WriteStringIfNull(document, AttachmentListStateKey, allAttachmentsJsonString);
                        }
                        else
                        {
                            groupStateRepository.WriteStringIfNull(document, AttachmentListStateKey, "");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warn("Exception {0} thrown with {1} email response body", ex.Message, response);
                    }
                }
            }

            // attachments is never null here on the paths above because the cache helper always
            // assigns it before the service call.
            logger.Info("Number of attachments is {0} in document : '{1}'", attachments.Length, sourceDocumentFileName);
            return attachments;
        }
        public string ExtractAttachments(string sourceDocumentFileName, Document document, ViewingSessionProperties viewingSessionProperties)
        {
            using (IStatisticsTimer statisticsTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                statisticsTimer.Begin("Time|EmailConversionService|extractAttachments");

                // The output path is built locally and returned whether or not the service wrote
                // the file, because the reply body is ignored.
                string tempFileName = Path.Combine(GetDocumentFolder(document), Path.GetFileName(sourceDocumentFileName) + ".att");

                EmailConversionExtractAttachmentsRequest request = new EmailConversionExtractAttachmentsRequest()
                {
                    data = new EmailConversionExtractAttachmentsRequestData()
                    {
                        src = sourceDocumentFileName,
                        dest = tempFileName
                    }
                };

                string extractRequestBody = JsonConvert.SerializeObject(request);

                // Any exception from the request propagates; a reply that reports failure in its
                // body is not detected.
                GetResponseString("/ECS/extractAttachments", "POST", extractRequestBody, applicationConfig.InternalOperationTimeout);
                return tempFileName;
            }

        }

        public bool DeleteCachedFiles(Document document)
        {
            string documentFolder = GetDocumentFolder(document);

            // A missing folder counts as success, so deleting twice is harmless.
            if (!(Directory.Exists(documentFolder)))
            {
                return true;
            }

            // ToArray takes a snapshot of the file list before any deletion, so the enumeration is
            // not read while files are being removed.
            foreach (string fileName in Directory.EnumerateFiles(documentFolder).ToArray())
            {
                File.Delete(fileName);
            }
            // The recursive delete also removes any subfolders, which the per-file loop does not
            // reach; the method returns true whenever it finishes without an exception.
            Directory.Delete(documentFolder, true);

            return true;
        }
        public string GetIntermediatePageFileNameTemplate(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            // The literal "{pageNumber}" is left for the caller to replace, e.g. base +
            // "_Intermediate_{pageNumber}.svg" for extension "svg".
            return
                GetDocumentBaseFileName(page.Document, viewingSessionProperties) +
                "_Intermediate_{pageNumber}." + extension;
        }
        public string GetIntermediateDocumentFileName(Document document, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension)
        {
            string baseFileName = GetDocumentBaseFileName(document, viewingSessionProperties);
            // For example, intermediate "html" and content "json" give base +
            // "_Intermediate_Full.html.json".
            return string.Format("{0}{1}.{2}.{3}", baseFileName, "_Intermediate_Full", intermediateExtension, contentExtension);
        }
        public string GetIntermediateDocumentTempFileName(Document document, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension)
        {
            string baseFileName = GetDocumentBaseFileName(document, viewingSessionProperties);
            // Differs from the final name only by "_Temp"; RequestWholeDocument also adds a GUID
            // prefix to this file name.
            return string.Format("{0}{1}.{2}.{3}", baseFileName, "_Intermediate_Temp_Full", intermediateExtension, contentExtension);
        }
        public string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension)
        {
            string baseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            // Uses the zero-based page number, so page index 0 with "png" gives base +
            // "_Intermediate_0.png".
            return baseFileName + "_Intermediate_" + page.ZeroBasedPageNumber + "." + intermediateExtension;
        }
        public string GetIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            string baseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return baseFileName + "_Intermediate_Temp_" + page.ZeroBasedPageNumber + "." + extension;
        }
        public string GetIntermediatePageTempFileNameTemplate(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            return
                GetDocumentBaseFileName(page.Document, viewingSessionProperties) +
                "_Intermediate_Temp_{pageNumber}." + extension;
        }
        public string GetAlternateIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            string baseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return baseFileName + "_Alternate_" + page.ZeroBasedPageNumber + "." + extension;
        }
        public string GetAlternateIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            string baseFileName = GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return baseFileName + "_Alternate_Temp_" + page.ZeroBasedPageNumber + "." + extension;
        }
        public string GetAlternateIntermediatePageTempFileNameTemplate(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            return
                GetDocumentBaseFileName(page.Document, viewingSessionProperties) +
                "_Alternate_Temp_{pageNumber}." + extension;
        }
        public void MoveToNextIntermediateFile(Document redirectedDocument, ref int pageNumber, ref Page page, ref string intermediateFileName, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            // All three ref values are replaced together so that the page number, Page object and
            // file name stay consistent for the caller's loop.
            pageNumber = pageNumber + 1;
            // Whether pageNumber is zero-based is decided by the Page constructor, and
            // GetIntermediatePageFileName then reads ZeroBasedPageNumber from it.
            page = new Page(redirectedDocument, pageNumber);
            intermediateFileName = GetIntermediatePageFileName(page, viewingSessionProperties, extension);
        }

        private string GetDocumentFolder(Document document)
        {
            // Every cached file for a document lives under this folder, which is what
            // DeleteCachedFiles removes.
            return System.IO.Path.Combine(this.tempFolder, document.DocumentID);
        }

        private string GetDocumentBaseFileName(Document document, ViewingSessionProperties viewingSessionProperties)
        {
            // The session's unique name keeps outputs of different viewing sessions of the same
            // document apart inside one document folder.
            return Path.Combine(
                GetDocumentFolder(document),
                viewingSessionProperties.GetUniqueName());
        }

        private string GetResponseString(string uriString, string httpMethod, string requestBody, long stopTime)
        {
            ServiceRegistrationConfiguration serviceRegistrationConfiguration = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            // The argument is a relative budget; adding the milliseconds elapsed since 2013-01-01
            // UTC turns it into an absolute deadline, e.g. 5000 becomes now + 5000 on that clock.
            long timeToGo = stopTime + (long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds;

            var response = serviceRequest.IssueRequest(
                serviceRegistrationConfiguration,
                httpMethod,
                uriString,
                requestBody,
                timeToGo);

            // Only the body is returned; status codes are not inspected here.
            return response.Body;
        }

        private bool DeserializeCachedResponseString(Document document, IGroupStateRepository groupStateRepository, out EmailConversionConvertResponseAttachment[] attachments)
        {
            // The stored value is read only when the repository reports it available, so a missing
            // key goes straight to the empty result.
            if (groupStateRepository.CachedResultFileIsAvailable(document, AttachmentListStateKey))
            {
                string groupWideAttachmentStateData = groupStateRepository.ReadString(document, AttachmentListStateKey);
                // An empty value, as stored for an email without attachments, returns false and
                // makes the caller convert again.
                if (!string.IsNullOrEmpty(groupWideAttachmentStateData))
                {
                    try
                    {
                        // The current format is a JSON array of attachment objects.
                        attachments = JsonConvert.DeserializeObject<EmailConversionConvertResponseAttachment[]>(groupWideAttachmentStateData);
                        return true;
                    }
                    catch
                    {
                        try
                        {
                            // A plain JSON array of names is also accepted; each name fills both
                            // filename and filenameHash, since that format has no separate hash.
                            string[] attachmentNames = JsonConvert.DeserializeObject<string[]>(groupWideAttachmentStateData);
                            attachments = new EmailConversionConvertResponseAttachment[attachmentNames.Length];

                            for (int i = 0; i < attachmentNames.Length; i++)
                            {
                                attachments[i] = new EmailConversionConvertResponseAttachment();
                                attachments[i].filename = attachments[i].filenameHash = attachmentNames[i];
                            }
                            return true;
                        }
                        catch (Exception ex)
                        {
                            // A value matching neither format is logged and falls through to the
                            // empty, uncached result.
                            logger.Warn("Exception {0} thrown with {1} attachment string", ex.Message, groupWideAttachmentStateData);
                        }
                    }
                    
                }
            }
            attachments = new EmailConversionConvertResponseAttachment[0];
            return false;
        }
    }

}
