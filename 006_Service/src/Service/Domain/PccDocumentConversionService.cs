/*
 * Wraps the HTTP calls to the "document-conversion-service" endpoints createContext, setOperation
 * and getCompletedArtifacts, and maps the files they produce to paths under a per-instance temp
 * folder. A caller first creates a context, optionally with an operation (source documents plus
 * artifact types), or sets one later with SetOperation. It then asks for completed artifacts with
 * the returned context id: single or alternate PDF pages, page count and sheet data, comparison
 * documents, change counts and change lists. Every service call serializes its request with nulls
 * omitted, posts it through the injected IServiceHttpRequest, and turns error codes in the JSON
 * reply into exceptions. Page outputs are moved from a temp name to a final name so that
 * concurrent requests for the same page keep one file.
 */
namespace Service.Domain
{
    using Microsoft.CSharp.RuntimeBinder;
    using NLog;
    using Ninject;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using MiveNia;
    using Service.Infrastructure;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// Passthrough class for communication with DocumentConversionService
    /// </summary>
    internal class PccDocumentConversionService : IPccDocumentConversionService, IPccBaseConversionService
    {
        /// <summary>
        /// Shared by all instances; it logs failures to read artifact replies and the progress of
        /// the file-lock wait.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IApplicationConfig applicationConfig;
        private readonly IServiceHttpRequest serviceRequest;
        /// <summary>
        /// Key used to look up the service's registration in PccHandler.ServiceConfigurationsCache
        /// before every request. It also matches the first segment of each endpoint path.
        /// </summary>
        private const string ServiceName = "document-conversion-service";
        /// <summary>
        /// Root for every file this instance names: a document's files live in
        /// tempFolder\DocumentID, and DeleteCachedFiles removes that folder.
        /// </summary>
        private readonly string tempFolder;

        /// <summary>
        /// The document types supported.
        /// </summary>
        private static readonly string[] docTypes =
        {
            "doc", "docx", "ppt", "pptx",
            "pps", "ppsx", "xls", "xlsx",
            "xlt", "odt", "ott", "otg",
            "otp", "ots", "rtf", "csv",
            "ods", "odg", "odf", "odp",
            "txt", "dot", "docm", "dotx",
            "dotm", "pptm", "pot", "potx",
            "potm", "ppsm", "xlsm", "xltx",
            "xltm", "fodt", "fods", "fodp",
            "fodg", "vdx", "vsd", "vsdm", "vsdx",
        };

        /// <summary>
        /// Only these lowercase extensions, without a leading dot, pass
        /// CanSupportDocumentTypeForComparison, which lowercases its input first.
        /// </summary>
        private static readonly string[] comparisonDocTypes =
        {
            "doc", "docx",
        };

        /// <summary>
        /// Initializes a new instance of the <see cref="PccDocumentConversionService" /> class.
        /// </summary>
        /// <param name="applicationConfig">The application configuration settings for this service.</param>
        /// <param name="serviceRequest">A wrapper for making requests to the services.</param>
        public PccDocumentConversionService(IApplicationConfig applicationConfig, IServiceHttpRequest serviceRequest)
        {
            // Both dependencies are stored unchecked. A null applicationConfig fails on the next
            // line, but a null serviceRequest only fails at the first service call.
            this.applicationConfig = applicationConfig;
            this.serviceRequest = serviceRequest;
            // A new GUID in "D" format (hyphenated) gives each instance its own subfolder, so two
            // instances never build the same cached path for the same document.
            this.tempFolder = Path.Combine(this.applicationConfig.ConversionServiceTempFolder, Guid.NewGuid().ToString("D"));
        }

        /// <inheritdoc />
        public string CreateDocumentContext(int minSecondsAvailable, string workFileId, string password, string timeZone, IEnumerable<string> artifactTypes, long timeout)
        {
            // The request always carries minSecondsAvailable. The operation stays null unless the
            // block below fills it, and null members are dropped when CreateContext serializes, so
            // a bare context omits "operation" entirely.
            var createContextRequest = new DocumentConversionCreateContextRequest
            {
                data = new DocumentConversionCreateContextRequestData
                {
                    minSecondsAvailable = minSecondsAvailable,
                },
            };

            // When a set operation is passed initially include it in createContext
            if (!string.IsNullOrEmpty(workFileId) && artifactTypes != null)
            {
                // One source document only, so later page requests address it as
                // sourceDocumentIndex 0.
                createContextRequest.data.operation = new DocumentConversionOperation
                {
                    sourceDocuments = new DocumentConversionSourceDocument[]
                    {
                        new DocumentConversionSourceDocument
                        {
                            fileId = workFileId,
                            password = password,
                            timeZone = timeZone
                        }
                    },
                };
                // Each artifact type becomes its own artifact entry in the same order; for example
                // ["pdf","pagecount"] yields two entries with only "type" set.
                var documentArtifacts = new List<DocumentConversionArtifact>();
                foreach (string artifactType in artifactTypes)
                {
                    documentArtifacts.Add(new DocumentConversionArtifact { type = artifactType });
                }

                createContextRequest.data.operation.artifacts = documentArtifacts.ToArray();
            }

            // CreateContext throws rather than returning null on an empty body or a JSON error, so
            // reading data.contextId here depends on the reply containing a data object.
            DocumentConversionCreateContextResponse createContextResponse = this.CreateContext(createContextRequest, timeout);
            return createContextResponse.data.contextId;
        }

        /// <summary>
        /// Like CreateDocumentContext, but the operation is added only when both the original and
        /// revised file ids are non-empty and artifactTypes is not null. The revised file is nested
        /// under the single source document rather than added as a second one, and no time zone is
        /// sent.
        /// </summary>
        public string CreateDocumentComparisonContext(int minSecondsAvailable, string workFileId, string password, string revisedWorkFileId, string revisedPassword, IEnumerable<string> artifactTypes, long timeout)
        {
            var createContextRequest = new DocumentConversionCreateContextRequest
            {
                data = new DocumentConversionCreateContextRequestData
                {
                    minSecondsAvailable = minSecondsAvailable,
                },
            };

            // When a set operation is passed initially include it in createContext
            if (!string.IsNullOrEmpty(workFileId) && !string.IsNullOrEmpty(revisedWorkFileId) && artifactTypes != null)
            {
                createContextRequest.data.operation = new DocumentConversionOperation
                {
                    sourceDocuments = new DocumentConversionSourceDocument[]
                    {
                        new DocumentConversionSourceDocument
                        {
                            fileId = workFileId,
                            password = password,
                        },
                    },
                };

                if (!string.IsNullOrEmpty(revisedWorkFileId))
                {
                    // The revised document hangs off sourceDocuments[0] with its own password,
                    // pairing original and revision in one source entry.
                    createContextRequest.data.operation.sourceDocuments[0].revised =
                        new DocumentConversionRevisedSourceDocument
                        {
                            fileId = revisedWorkFileId,
                            password = revisedPassword,
                        };
                }

                var documentArtifacts = new List<DocumentConversionArtifact>();
                foreach (string artifactType in artifactTypes)
                {
                    documentArtifacts.Add(new DocumentConversionArtifact { type = artifactType });
                }

                createContextRequest.data.operation.artifacts = documentArtifacts.ToArray();
            }

            DocumentConversionCreateContextResponse createContextResponse = this.CreateContext(createContextRequest, timeout);
            return createContextResponse.data.contextId;
        }

        /// <summary>
        /// Attaches an operation to an existing context. Unlike the create methods there is no
        /// guard: artifactTypes must not be null because it is enumerated directly. The reply of
        /// the private SetOperation overload is discarded, so only its exceptions reach the caller.
        /// </summary>
        public void SetOperation(string contextId, string workFileId, string password, string timeZone, IEnumerable<string> artifactTypes, long timeout)
        {
            var setOperationRequest = new DocumentConversionSetOperationRequest
            {
                data = new DocumentConversionOperation
                {
                    contextId = contextId,
                    sourceDocuments = new DocumentConversionSourceDocument[]
                    {
                        new DocumentConversionSourceDocument
                        {
                            fileId = workFileId,
                            password = password,
                            timeZone = timeZone
                        }
                    },
                },
            };

            var documentArtifacts = new List<DocumentConversionArtifact>();
            foreach (string artifactType in artifactTypes)
            {
                documentArtifacts.Add(new DocumentConversionArtifact { type = artifactType });
            }

            setOperationRequest.data.artifacts = documentArtifacts.ToArray();

            // Resolves to the private overload, which posts to setOperation and throws on an empty
            // body or an error code in a non-OK reply.
            this.SetOperation(setOperationRequest, timeout);
        }

        /// <summary>
        /// Asks the service for the comparison result as a "docx" written to this instance's
        /// comparison file name, then returns the path the service reports. If that file cannot yet
        /// be opened exclusively, it polls in 100 ms steps within the remaining time budget before
        /// returning the path either way.
        /// </summary>
        public string RequestComparisonResultDocument(string contextId, Document document, ViewingSessionProperties viewingSessionProperties, long timeout)
        {
            // The timer is taken from the Ninject kernel and disposed when the using block ends,
            // including when an exception escapes.
            using (IStatisticsTimer requestTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                requestTimer.Begin("Time|DocumentConversionService|ComparisonResultDocument");

                // ComparisonResult file name
                string comparisonResultDocumentFileName = this.GetIntermediateComparisonResultDocumentFileName(document, viewingSessionProperties);

                var getCompletedArtifactsRequest = new DocumentConversionGetCompletedArtifactsRequest
                {
                    data = new DocumentConversionGetCompletedArtifactsRequestData
                    {
                        contextId = contextId,
                        requestedArtifacts = new DocumentConversionArtifact[]
                        {
                            new DocumentConversionArtifact
                            {
                                type = "docx",
                                path = comparisonResultDocumentFileName,
                            }
                        },
                    },
                };
                DocumentConversionGetCompletedArtifactsResponse getCompletedArtifactsResponse;
                // A non-positive timeout throws at once, before any request is sent; this pattern
                // repeats in every artifact request below.
                if (timeout > 0)
                {
                    getCompletedArtifactsResponse = this.GetCompletedArtifact(getCompletedArtifactsRequest, timeout);
                }
                else
                {
                    throw new TimeoutException(string.Format("DocumentConversion Comparison Result Document has exceeded time limit for contextId: {0}", contextId));
                }

                if (getCompletedArtifactsResponse == null || getCompletedArtifactsResponse.data == null || getCompletedArtifactsResponse.data.artifacts.Length != 1 || getCompletedArtifactsResponse.data.artifacts[0].content == null)
                {
                    logger.Info("Failed to obtain comparison result document path");
                }

                // The returned path is the one in the service's reply, not the name computed
                // above, so the caller gets wherever the service actually wrote the file.
                string pathFromOutput = getCompletedArtifactsResponse.data.artifacts[0].content.path;
                if (IsFileLocked(pathFromOutput))
                {
                    {
                        // Wait maximum of remaining ms until file is unlocked.
                        long timeRemaining = timeout - ((long)(DateTime.UtcNow - new DateTime(2013, 1, 1)).TotalMilliseconds);
                        if (timeRemaining > 0)
                        {
                            // The budget is split into 100 ms polls with integer division; for
                            // example 1,250 ms remaining gives 12 polls, at most 1,200 ms of
                            // waiting.
                            int waitIterations = (int)timeRemaining / 100;
                            int waitDuration = 0;
                            long fileSize = new FileInfo(pathFromOutput).Length;
                            logger.Info($"File {pathFromOutput} of size {fileSize} is locked by DCS, waiting for max {timeRemaining} milliseconds to be unlocked...");
                            // Both flags start true and are cleared together only when a poll
                            // finds the file unlocked, so the log line below reports whether the
                            // loop ran out.
                            bool stillLocked = true, timedOut = true;
                            for (var i=0; i < waitIterations; ++i)
                            {
                                Thread.Sleep(100);
                                waitDuration += 100;
                                if (!IsFileLocked(pathFromOutput))
                                {
                                    timedOut = stillLocked = false;
                                    break;
                                }
                            }

                            fileSize = new FileInfo(pathFromOutput).Length;
                            logger.Info($"Wait complete for file {pathFromOutput} after {waitDuration} ms, size: {fileSize}, timedOut: {timedOut}, stillLocked: {stillLocked}");
                        }
                    }
                }

                // The path is returned whether or not the file became unlocked; the method does
                // not throw on a still-locked file.
                return pathFromOutput;
            }
        }

        /// <summary>
        /// Requests the "pagecount" artifact and copies its page count and, for spreadsheets, its
        /// sheet data into a new attributes object. The document and session arguments are not used
        /// to build the request.
        /// </summary>
        public DocumentConversionDocumentAttributesContent RequestDocumentAttributes(string contextId, Document document, ViewingSessionProperties viewingSessionProperties, long timeout)
        {
            using (IStatisticsTimer requestTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                requestTimer.Begin("Time|DocumentConversionService|PageCount");
                var getCompletedArtifactsRequest = new DocumentConversionGetCompletedArtifactsRequest
                {
                    data = new DocumentConversionGetCompletedArtifactsRequestData
                    {
                        contextId = contextId,
                        requestedArtifacts = new DocumentConversionArtifact[]
                        {
                            new DocumentConversionArtifact
                            {
                                type = "pagecount",
                            }
                        },
                    },
                };

                DocumentConversionGetCompletedArtifactsResponse getCompletedArtifactsResponse;
                if (timeout > 0)
                {
                    getCompletedArtifactsResponse = this.GetCompletedArtifact(getCompletedArtifactsRequest, timeout);
                }
                else
                {
                    throw new TimeoutException(string.Format("DocumentConversion Page Count has exceeded time limit for contextId: {0}", contextId));
                }

                if (getCompletedArtifactsResponse == null || getCompletedArtifactsResponse.data == null || getCompletedArtifactsResponse.data.artifacts.Length != 1 || getCompletedArtifactsResponse.data.artifacts[0].content == null)
                {
                    logger.Info("Failed to obtain pageCount");
                }

                DocumentConversionDocumentAttributesExcellSheetData[] excelsRes = null;
                // The sheets member arrives as a JSON value; only a JSON array is converted, by
                // serializing it back to text and deserializing into the typed sheet array. Any
                // other shape leaves sheets null.
                if (getCompletedArtifactsResponse.data.artifacts[0].content.sheets is JArray)
                {
                    excelsRes = JsonConvert.DeserializeObject<DocumentConversionDocumentAttributesExcellSheetData[]>(
                        JsonConvert.SerializeObject(getCompletedArtifactsResponse.data.artifacts[0].content.sheets));
                }

                var pageCountRes = new DocumentConversionDocumentAttributesContent()
                {
                    pageCount = getCompletedArtifactsResponse.data.artifacts[0].content.pageCount,
                    sheets = excelsRes,
                };

                return pageCountRes;
            }
        }

        /// <summary>
        /// Returns the final file name for one page. It calls the service only when that file does
        /// not already exist, so a page already on disk costs no request.
        /// </summary>
        public string RequestSinglePage(string contextId, Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension, long timeout)
        {
            string intermediateFileName = this.GetIntermediatePageFileName(page, viewingSessionProperties, intermediateExtension, contentExtension);
            if (!File.Exists(intermediateFileName))
            {
                using (IStatisticsTimer requestTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
                {
                    requestTimer.Begin("Time|DocumentConversionService|SinglePage|" + intermediateExtension);

                    var getCompletedArtifactsRequest = new DocumentConversionGetCompletedArtifactsRequest
                    {
                        data = new DocumentConversionGetCompletedArtifactsRequestData
                        {
                            contextId = contextId,
                            requestedArtifacts = new DocumentConversionArtifact[]
                            {
                                new DocumentConversionArtifact
                                {
                                    // Asks for exactly one page as PDF, starting at the page's
                                    // zero-based index in the single source document.
                                    type = "pdf",
                                    sourceDocumentIndex = 0,
                                    startSourcePageIndex = page.ZeroBasedPageNumber,
                                    pageCount = 1,
                                    path = intermediateFileName,
                                }
                            },
                        },
                    };

                    if (timeout > 0)
                    {
                        this.GetCompletedArtifact(getCompletedArtifactsRequest, timeout);
                    }
                    else
                    {
                        throw new TimeoutException(string.Format("DocumentConversion Single Page has exceeded time limit for contextId: {0}", contextId));
                    }

                    // After the request, the file at the temp page name is moved onto the final
                    // name computed above.
                    string outputPathFromRequest = this.GetIntermediatePageTempFileName(page, viewingSessionProperties, intermediateExtension, contentExtension);

                    // File name collision detection - needed because DCS uses GUIDs
                    try
                    {
                        // File.Move throws an IOException when the destination already exists. A
                        // missing source also raises FileNotFoundException, which derives from
                        // IOException, so both end in the catch below.
                        File.Move(outputPathFromRequest, intermediateFileName);
                    }
                    catch (IOException)
                    {
                        // File name collision means it was already created by another request during the time while this request was waiting
                        logger.Info("Output already created by another request. Removing temp file: {0}", outputPathFromRequest);
                        // The existence check covers the case where the IOException came from a
                        // missing temp file, so Delete is only tried on a file that is there.
                        if (File.Exists(outputPathFromRequest))
                        {
                            File.Delete(outputPathFromRequest);
                        }
                    }
                }
            }

            return intermediateFileName;
        }

        /// <summary>
        /// Fetches one page as PDF at the alternate name with priority set. It always calls the
        /// service, with no check for an existing file, and unlike RequestSinglePage it passes the
        /// temp name as the artifact path.
        /// </summary>
        public string RequestAlternatePage(string contextId, Page page, ViewingSessionProperties viewingSessionProperties, string contentExtension, long timeout)
        {
            using (IStatisticsTimer requestTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                requestTimer.Begin("Time|DocumentConversionService|SinglePage|" + contentExtension);
                string intermediateFileTempFilename = this.GetAlternateIntermediatePageTempFileName(page, viewingSessionProperties, contentExtension);

                var getCompletedArtifactsRequest = new DocumentConversionGetCompletedArtifactsRequest
                {
                    data = new DocumentConversionGetCompletedArtifactsRequestData
                    {
                        contextId = contextId,
                        requestedArtifacts = new DocumentConversionArtifact[]
                        {
                            new DocumentConversionArtifact
                            {
                                type = "pdf",
                                sourceDocumentIndex = 0,
                                startSourcePageIndex = page.ZeroBasedPageNumber,
                                pageCount = 1,
                                path = intermediateFileTempFilename,
                                priority = true,
                            }
                        },
                    },
                };

                if (timeout > 0)
                {
                    this.GetCompletedArtifact(getCompletedArtifactsRequest, timeout);
                }
                else
                {
                    throw new TimeoutException(string.Format("DocumentConversion Single Page has exceeded time limit for contextId: {0}", contextId));
                }

                string intermediateAlternatePageFileName = this.GetAlternateIntermediatePageFileName(page, viewingSessionProperties, contentExtension);

                // File name collision detection - needed because DCS uses GUIDs
                try
                {
                    // Same collision handling as RequestSinglePage: if another request already
                    // produced the alternate file, this request's temp copy is removed and the
                    // existing file is returned.
                    File.Move(intermediateFileTempFilename, intermediateAlternatePageFileName);
                }
                catch (IOException)
                {
                    // File name collision means it was already created by another request during the time while this request was waiting
                    logger.Info("Output already created by another request. Removing temp file: {0}", intermediateFileTempFilename);
                    if (File.Exists(intermediateFileTempFilename))
                    {
                        File.Delete(intermediateFileTempFilename);
                    }
                }

                return intermediateAlternatePageFileName;
            }
        }

        /// <summary>
        /// Requests the "changecount" artifact of the context and returns its changeCount; the
        /// shown check on the reply only logs.
        /// </summary>
        public int RequestChangeCount(string contextId, Document document, ViewingSessionProperties viewingSessionProperties, long timeout)
        {
            using (IStatisticsTimer requestTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                requestTimer.Begin("Time|DocumentConversionService|ChangeCount");

                var getCompletedArtifactsRequest = new DocumentConversionGetCompletedArtifactsRequest
                {
                    data = new DocumentConversionGetCompletedArtifactsRequestData
                    {
                        contextId = contextId,
                        requestedArtifacts = new DocumentConversionArtifact[]
                        {
                            new DocumentConversionArtifact
                            {
                                type = "changecount",
                            }
                        },
                    },
                };

                DocumentConversionGetCompletedArtifactsResponse getCompletedArtifactsResponse;
                if (timeout > 0)
                {
                    getCompletedArtifactsResponse = this.GetCompletedArtifact(getCompletedArtifactsRequest, timeout);
                }
                else
                {
                    throw new TimeoutException(string.Format("DocumentConversion ChangeCount request has exceeded time limit for contextId: {0}", contextId));
                }

                if (getCompletedArtifactsResponse == null || getCompletedArtifactsResponse.data == null || getCompletedArtifactsResponse.data.artifacts.Length != 1 || getCompletedArtifactsResponse.data.artifacts[0].content == null)
                {
                    logger.Info("Failed to obtain changeCount");
                }

                int changeCount = getCompletedArtifactsResponse.data.artifacts[0].content.changeCount;
                return changeCount;
            }
        }

        /// <summary>
        /// Requests changeCount changes starting at startChangeIndex as "change" artifacts. The
        /// adapter turns the returned artifacts into the string array handed back. A reply whose
        /// artifact count differs from changeCount is only logged, not rejected.
        /// </summary>
        public string[] RequestChanges(string contextId, Document document, ViewingSessionProperties viewingSessionProperties, int startChangeIndex, int changeCount, long timeout)
        {
            using (IStatisticsTimer requestTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                requestTimer.Begin("Time|DocumentConversionService|Changes");

                var getCompletedArtifactsRequest = new DocumentConversionGetCompletedArtifactsRequest
                {
                    data = new DocumentConversionGetCompletedArtifactsRequestData
                    {
                        contextId = contextId,
                        requestedArtifacts = new DocumentConversionArtifact[]
                        {
                            new DocumentConversionArtifact
                            {
                                type = "change",
                                startChangeIndex = startChangeIndex,
                                changeCount = changeCount,
                            }
                        },
                    },
                };

                DocumentConversionGetCompletedArtifactsResponse getCompletedArtifactsResponse;
                if (timeout > 0)
                {
                    getCompletedArtifactsResponse = this.GetCompletedArtifact(getCompletedArtifactsRequest, timeout);
                }
                else
                {
                    throw new TimeoutException(string.Format("DocumentConversion Changes request has exceeded time limit for contextId: {0}", contextId));
                }

                if (getCompletedArtifactsResponse == null || getCompletedArtifactsResponse.data == null || getCompletedArtifactsResponse.data.artifacts.Length != changeCount)
                {
                    logger.Info("Failed to obtain changes");
                }

                return DcsChangeArtifactsResponseAdapter.AdaptResponse(getCompletedArtifactsResponse.data.artifacts);
            }
        }

        /// <summary>
        /// Always throws NotImplementedException.
        /// </summary>
        public string RequestServerStatus()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Exact, case-sensitive match against docTypes: "docx" passes, "DOCX" and ".docx" do not,
        /// and a null extension returns false.
        /// </summary>
        public bool CanSupportDocumentType(string extension)
        {
            return docTypes.Contains(extension);
        }

        /// <summary>
        /// Removes every file in the document's folder and then the folder itself. The file list is
        /// copied with ToArray before deleting so the enumeration does not run over a changing
        /// directory. Directory.Delete here is non-recursive and throws if a subfolder exists. A
        /// missing folder is not an error, and the method returns true whenever it completes.
        /// </summary>
        public bool DeleteCachedFiles(Document document)
        {
            string folderPath = this.GetDocumentFolder(document);
            if (Directory.Exists(folderPath))
            {
                foreach (var filePath in Directory.EnumerateFiles(folderPath).ToArray())
                {
                    File.Delete(filePath);
                }

                Directory.Delete(folderPath);
            }

            return true;
        }

        /// <summary>
        /// Returns the shared static array itself, not a copy, so callers must not modify it.
        /// </summary>
        public string[] GetDocumentTypesSupportedForComparison()
        {
            return comparisonDocTypes;
        }

        /// <summary>
        /// Null or empty input returns false before lowercasing, so "DOCX" and "Doc" are accepted
        /// but null never reaches ToLowerInvariant.
        /// </summary>
        public bool CanSupportDocumentTypeForComparison(string extension)
        {
            if (string.IsNullOrEmpty(extension))
            {
                return false;
            }

            string canonicalizedExtension = extension.ToLowerInvariant();
            return comparisonDocTypes.Contains(canonicalizedExtension);
        }

        /// <summary>
        /// This three-argument overload always throws; file names come from the four-argument
        /// overload, which also takes the content extension.
        /// </summary>
        public string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension)
        {
            throw new NotImplementedException("PCC-38540"); // we're not supposed to be calling this version
        }

        /// <summary>
        /// Example: for a page whose ZeroBasedPageNumber is 3 with "pdf" and "png", this returns
        /// the document base name followed by "_Intermediate_3.pdf.png". The base name already
        /// holds tempFolder, DocumentID and the session's unique name.
        /// </summary>
        public string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension)
        {
            string documentBaseFileName = this.GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return documentBaseFileName + "_Intermediate_" + page.ZeroBasedPageNumber.ToString() + "." + intermediateExtension + "." + contentExtension;
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the public four-argument overload, so
        /// both call paths build the same name.
        /// </summary>
        string IPccDocumentConversionService.GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension)
        {
            return this.GetIntermediatePageFileName(page, viewingSessionProperties, intermediateExtension, contentExtension);
        }

        /// <summary>
        /// Differs from the final name only by "_Temp_", so the pair for a page sits in the same
        /// folder and File.Move between them is a rename.
        /// </summary>
        public string GetIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension, string contentExtension)
        {
            string documentBaseFileName = this.GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return documentBaseFileName + "_Intermediate_Temp_" + page.ZeroBasedPageNumber.ToString() + "." + intermediateExtension + "." + contentExtension;
        }

        /// <summary>
        /// Uses one extension, unlike the intermediate name; for page index 3 and "pdf" it yields
        /// base + "_Alternate_3.pdf".
        /// </summary>
        public string GetAlternateIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            string documentBaseFileName = this.GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return documentBaseFileName + "_Alternate_" + page.ZeroBasedPageNumber.ToString() + "." + extension;
        }

        /// <summary>
        /// Temp counterpart of the alternate name, built the same way with "_Alternate_Temp_".
        /// </summary>
        private string GetAlternateIntermediatePageTempFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            string documentBaseFileName = this.GetDocumentBaseFileName(page.Document, viewingSessionProperties);
            return documentBaseFileName + "_Alternate_Temp_" + page.ZeroBasedPageNumber.ToString() + "." + extension;
        }

        /// <summary>
        /// Advances pageNumber by one, builds a new Page for redirectedDocument from the
        /// incremented number, and recomputes the intermediate name. The session's contentType
        /// serves as the content extension. All three ref arguments are overwritten.
        /// </summary>
        public void MoveToNextIntermediateFile(Document redirectedDocument, ref int pageNumber, ref Page page, ref string intermediateFileName, ViewingSessionProperties viewingSessionProperties, string extension)
        {
            ++pageNumber;
            page = new Page(redirectedDocument, pageNumber);
            intermediateFileName = this.GetIntermediatePageFileName(page, viewingSessionProperties, extension, viewingSessionProperties.contentType);
        }

        /// <summary>
        /// Opens the file for read/write with FileShare.None and closes it at once. Any IOException
        /// counts as locked, including FileNotFoundException for a missing file. Other exceptions,
        /// such as UnauthorizedAccessException, are not caught and propagate.
        /// </summary>
        private static bool IsFileLocked(string filePath)
        {
            try
            {
                using FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds base + "_TemporaryPageCountResponse.json" in the document's folder.
        /// </summary>
        private string GetDocumentAttributesFileName(Document document, ViewingSessionProperties viewingSessionProperties)
        {
            return string.Format("{0}{1}.json", this.GetDocumentBaseFileName(document, viewingSessionProperties), "_TemporaryPageCountResponse");
        }

        /// <summary>
        /// Builds base + "_IntermediateComparisonResult.docx"; RequestComparisonResultDocument
        /// sends this name as the requested path.
        /// </summary>
        private string GetIntermediateComparisonResultDocumentFileName(Document document, ViewingSessionProperties viewingSessionProperties)
        {
            return string.Format("{0}{1}.docx", this.GetDocumentBaseFileName(document, viewingSessionProperties), "_IntermediateComparisonResult");
        }

        /// <summary>
        /// Every cached file for a document lives here, which is what lets DeleteCachedFiles clear
        /// a document with one folder delete.
        /// </summary>
        private string GetDocumentFolder(Document document)
        {
            return Path.Combine(this.tempFolder, document.DocumentID);
        }

        /// <summary>
        /// Adding the session's unique name keeps files from different sessions of the same
        /// document apart within one folder.
        /// </summary>
        private string GetDocumentBaseFileName(Document document, ViewingSessionProperties viewingSessionProperties)
        {
            return Path.Combine(this.GetDocumentFolder(document), viewingSessionProperties.GetUniqueName());
        }
       
        /// <summary>
        /// Send a CreateContext request to DocumentConversionService
        /// </summary>
        /// <param name="request">The request data.</param>
        /// <param name="timeout">Time limit to complete the request.</param>
        /// <returns>The deserialized response, holding the contextId (data.contextId) of the DCS document.</returns>
        private DocumentConversionCreateContextResponse CreateContext(DocumentConversionCreateContextRequest request, long timeout)
        {
            // NullValueHandling.Ignore drops unset members, such as a null operation, from the
            // JSON so they are not sent as explicit nulls.
            string serializedRequest = JsonConvert.SerializeObject(request, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            ServiceRegistrationConfiguration config = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            CachedHttpResponse response = this.serviceRequest.IssueRequest(
                config,
                "POST",
                $"/document-conversion-service/createContext",
                serializedRequest,
                timeout,
                null,
                null);
            // Only JsonException is caught; the Exception thrown for an error code propagates
            // unchanged.
            try
            {
                if (!string.IsNullOrEmpty(response.Body))
                {
                    DocumentConversionCreateContextResponse deserializedResponse = JsonConvert.DeserializeObject<DocumentConversionCreateContextResponse>(response.Body);
                    // An error code fails only a non-OK reply; a non-OK reply without an error
                    // code is returned as is, and its data may lack a contextId.
                    if (response.StatusCode != (int)HttpStatusCode.OK && deserializedResponse != null && deserializedResponse.data != null && !string.IsNullOrEmpty(deserializedResponse.data.errorCode))
                    {
                        throw new Exception(deserializedResponse.data.errorCode);
                    }

                    return deserializedResponse;
                }
            }
            catch (JsonException)
            {
                logger.Warn("Failed to deserialize DocumentConversionCreateContextResponse");
                throw new Exception("Failed to create document context.");
            }

            // Reached when the body is null or empty, whatever the status code.
            throw new Exception("Failed to create document context.");
        }

        /// <summary>
        /// Send a SetOperation request to DocumentConversionService
        /// </summary>
        /// <param name="request">The request data.</param>
        /// <param name="timeout">Time limit to complete the request.</param>
        /// <returns>The deserialized response.</returns>
        private DocumentConversionSetOperationResponse SetOperation(DocumentConversionSetOperationRequest request, long timeout)
        {
            // Same request and reply flow as CreateContext, except that a JSON error is logged and
            // falls through to the final throw instead of throwing inside the catch.
            string serializedRequest = JsonConvert.SerializeObject(request, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            ServiceRegistrationConfiguration config = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            CachedHttpResponse response = this.serviceRequest.IssueRequest(
                config,
                "POST",
                $"/document-conversion-service/setOperation",
                serializedRequest,
                timeout,
                null,
                null);
            try
            {
                if (!string.IsNullOrEmpty(response.Body))
                {
                    DocumentConversionSetOperationResponse deserializedResponse = JsonConvert.DeserializeObject<DocumentConversionSetOperationResponse>(response.Body);
                    if (response.StatusCode != (int)HttpStatusCode.OK && deserializedResponse != null && deserializedResponse.data != null && !string.IsNullOrEmpty(deserializedResponse.data.errorCode))
                    {
                        throw new Exception(deserializedResponse.data.errorCode);
                    }

                    return deserializedResponse;
                }
            }
            catch (JsonException)
            {
                logger.Warn("Failed to deserialize DocumentConversionSetOperationResponse");
            }

            throw new Exception("Failed to create document context.");
        }

        /// <summary>
        /// Send a GetCompletedArtifact request to DocumentConversionService
        /// </summary>
        /// <param name="request">The request data.</param>
        /// <param name="timeout">Time limit to complete the request.</param>
        /// <returns>The deserialized response with the completed artifacts.</returns>
        private DocumentConversionGetCompletedArtifactsResponse GetCompletedArtifact(DocumentConversionGetCompletedArtifactsRequest request, long timeout)
        {
            // Every artifact request in this class goes through here; its exceptions reach the
            // caller before any reply checks in the public methods run.
            string serializedRequest = JsonConvert.SerializeObject(request, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            ServiceRegistrationConfiguration config = PccHandler.ServiceConfigurationsCache.GetServiceConfiguration(ServiceName);
            CachedHttpResponse response = this.serviceRequest.IssueRequest(
                config,
                "POST",
                $"/document-conversion-service/getCompletedArtifacts",
                serializedRequest,
                timeout,
                null,
                null);
            try
            {
                if (!string.IsNullOrEmpty(response.Body))
                {
                    DocumentConversionGetCompletedArtifactsResponse deserializedResponse = JsonConvert.DeserializeObject<DocumentConversionGetCompletedArtifactsResponse>(response.Body);
                    // Per-artifact errors are read only on a 200 reply carrying exactly one
                    // artifact. "InvalidPassword" and "TooManyPagesInSourceDocument" map to their
                    // own exception types, and any other code becomes a plain Exception.
                    if (response.StatusCode == (int)HttpStatusCode.OK && deserializedResponse != null && deserializedResponse.data != null && deserializedResponse.data.artifacts.Length == 1 && !string.IsNullOrEmpty(deserializedResponse.data.artifacts[0].errorCode))
                    {
                        switch (deserializedResponse.data.artifacts[0].errorCode)
                        {
                            case "InvalidPassword":
                                throw new PasswordProtectedDocumentException(deserializedResponse.data.artifacts[0].errorCode);
                            case "TooManyPagesInSourceDocument":
                                throw new TooManyPagesInSourceDocumentException(deserializedResponse.data.artifacts[0].errorCode);
                            default:
                                throw new Exception(deserializedResponse.data.artifacts[0].errorCode);
                        }
                    }

                    // A 404 whose reply error code is exactly "NotFound" means the context id is
                    // unknown to the service, which callers can catch as
                    // InvalidDocumentContextException.
                    if (response.StatusCode == (int)HttpStatusCode.NotFound && deserializedResponse != null && deserializedResponse.data != null && deserializedResponse.data.errorCode == "NotFound")
                    {
                        throw new InvalidDocumentContextException(deserializedResponse.data.errorCode);
                    }

                    // Any other non-OK reply carrying an error code fails here; a non-OK reply
                    // without one falls through and is returned.
                    if (response.StatusCode != (int)HttpStatusCode.OK && deserializedResponse != null && deserializedResponse.data != null && !string.IsNullOrEmpty(deserializedResponse.data.errorCode))
                    {
                        throw new Exception(deserializedResponse.data.errorCode);
                    }

                    // A 200 reply with several artifacts is returned without checking each one's
                    // error code, since the check above applies only to single-artifact replies.
                    return deserializedResponse;
                }
            }
            catch (JsonException)
            {
                logger.Warn("Failed to deserialize DocumentConversionGetCompletedArtifactsResponse");
            }

            // Reached on an empty body or after a JSON error has been logged.
            throw new Exception("Failed to get artifacts.");
        }
    }
}
