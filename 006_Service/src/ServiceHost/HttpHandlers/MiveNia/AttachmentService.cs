/*
 * Builds, caches and serves the list of attachments inside a document opened in a viewing session.
 * GetAttachments returns any cached list (turning a cached error into an exception), caches an
 * empty complete list when the factory has no container service for the file extension, and
 * otherwise may start a background task before answering "pending". The background task gets the
 * file list from the container service and creates one child viewing session per file. It then
 * extracts the files, caches the list, and writes each extracted file into its child session.
 * Until the cache is written, every call returns pending.
 */
using NLog;
using Service.Domain;
using System;
using MiveNia;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Threading.Tasks;
using static CommonCode.NlogExtensions;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class AttachmentService : IAttachmentService
	{
		private readonly IDocumentFileRepository documentFileRepository;
		private readonly IGroupStateRepository groupStateRepository;
		private readonly IAttachmentRepository attachmentRepository;
		private readonly IAttachmentContainerServiceFactory attachmentContainerServiceFactory;
		private readonly IViewingSessionPropertiesRepository viewingSessionPropertiesRepository;
		private readonly IRecentDocumentRepository recentDocumentRepository;
		private static Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Property name passed to SignalProperty on the root document; the background task is
		/// started only when that call returns true.
		/// </summary>
		private const string creatingGroupName = "Attachments_Creating";

		public AttachmentService(IDocumentFileRepository documentFileRepository,
			IGroupStateRepository groupStateRepository, IAttachmentRepository attachmentRepository,
			IAttachmentContainerServiceFactory attachmentContainerServiceFactory,
			IViewingSessionPropertiesRepository viewingSessionPropertiesRepository,
			IRecentDocumentRepository recentDocumentRepository)
		{
			this.documentFileRepository = documentFileRepository;
			this.groupStateRepository = groupStateRepository;
			this.attachmentRepository = attachmentRepository;
			this.attachmentContainerServiceFactory = attachmentContainerServiceFactory;
			this.viewingSessionPropertiesRepository = viewingSessionPropertiesRepository;
			this.recentDocumentRepository = recentDocumentRepository;
		}

		public Attachments GetAttachments(ViewingSession rootViewingSession, string idPrefix)
		{
			var rootDocument = new global::MiveNia.Document(rootViewingSession.Id);
			// The redirected document supplies the ID used for the file and extension, while the
			// cache is keyed by the root session ID and the signal is raised on the root document.
			var redirectedDocument = documentFileRepository.GetRedirectedDocument(rootDocument.DocumentID);
			var documentId = redirectedDocument.DocumentID;

			// If the list of attachments have already been prepared, then send the cached results back.
			var attachments = attachmentRepository.Read(rootViewingSession.Id);
			if (attachments != null)
			{
				// A cached error is replayed as an exception on every later call for this session,
				// so a failed run is not started again.
				if (attachments.status == "error")
				{
					if (attachments.abortParameters != null)
                    {
						throw new EndUserException(attachments.abortParameters.endUserMessage, attachments.abortParameters.httpStatus, attachments.abortParameters.drarivanErrorNumber);
					}
					else
                    {
						throw new EndUserException();
					}
				}

				return attachments;
			}

			// Determine the attachment container service that should be used based on the file extension.
			var extension = documentFileRepository.ReadFileExtension(documentId).ToLower();
			var attachmentContainerService = attachmentContainerServiceFactory.Create(extension);

			// If the document is not an attachment container, then return the completed attachments list.
			if (attachmentContainerService == null)
			{
				attachments = new Attachments
				{
					status = "complete"
				};
				// Caching the empty complete list lets later calls return at the cache check
				// above.
				attachmentRepository.Write(rootViewingSession.Id, attachments);

				return attachments;
			}

			// Ensure only one process can create attachments at a time for this document.
			if (groupStateRepository.SignalProperty(rootDocument, creatingGroupName))
			{
				// The timeout and logging IDs are read on the request thread before the task
				// starts, so the background work uses them and its log task is tied to the
				// request's task.
				var timeout = ApiV1.DocumentAcquisitionTimeoutAlarm;
				var parentGid = GetGid();
				var parentTaskId = GetTaskId();

				// Process the attachment container on a new thread that will not timeout until processing completes.
				Task.Factory.StartNew(() =>
				{
					ApiV1.InitializeGlobalTimers();

					try
					{
						logger.BeginTask(LogLevel.Info, "Get attachments", parentTaskId, 0, null, parentGid);

						// Use the attachment container service to request the list of attachment files.
						var documentFile = documentFileRepository.MakeSourceDocumentAvailable(redirectedDocument, timeout);
						var attachmentFiles = attachmentContainerService.GetAttachmentsList(
							documentFile, rootViewingSession).ToArray();

						// Create a viewing session for each attachment file.
						var attachmentList = new ViewingSession[attachmentFiles.Length];
						// Serialized once and deserialized per attachment, so each child gets its
						// own copy and clearing its watermarks leaves the root properties
						// untouched.
						string rootProperties = JsonConvert.SerializeObject(rootViewingSession.GetCreationProperties());
						var newAttachments = new Attachments() { status = "complete" };
						for (int i = 0; i < attachmentFiles.Length; ++i)
						{
							var attachmentFile = attachmentFiles[i];
							var attachmentProperties =
								JsonConvert.DeserializeObject<ViewingSessionProperties>(rootProperties);
							attachmentProperties.watermarks.Clear();
							// When the license check fails, each child carries only the evaluation
							// text watermark; otherwise it has none.
							if (!PccHandler.PccLicenseVerification.VerifyLicenseIsValid(false))
							{
								attachmentProperties.watermarks.Add(new WatermarkProperties
								{
									type = "text",
									opacity = 0.2,
									fontSize = "72pt",
									fontFamily = "Arial",
									fontWeight = "bold",
									text = "EVALUATION\nMODE",
									mode = "path"
								});
							}

							// The index is 1-based: the first file in the list gets 1.
							attachmentProperties.attachmentIndex = i + 1;
							attachmentProperties.attachmentDisplayName = attachmentFile.displayName;
							attachmentList[i] = viewingSessionPropertiesRepository.CreateViewingSession(attachmentProperties, idPrefix);
							// Record this session in the recents list
							var attachmentRecentInfo = new HistoricalViewingSessionData(attachmentList[i].Id, DateTime.UtcNow, attachmentProperties.externalId + ","+ attachmentProperties.attachmentDisplayName);
							// The recents entry is labelled "externalId,displayName", for example
							// "abc,report.pdf".
							recentDocumentRepository.AddRecentDocument(attachmentRecentInfo);
							var attachment = new Attachment
							{
								displayName = attachmentFile.displayName,
								viewingSessionId = attachmentList[i].Id
							};
							newAttachments.attachments.Add(attachment);
						}

						// Extract the container attachments, the container service returns the folder
						// that holds the extracted files.
						var extractedPath = attachmentContainerService.ExtractAttachments(documentFile,
							rootViewingSession);

						// Cache the attachment list for future viewing sessions and mark processing as complete.
						attachmentRepository.Write(rootViewingSession.Id, newAttachments);

						// Create a document for each attachment for each viewing session.
						for (int i = 0; i < attachmentList.Length; ++i)
						{
							// The list was cached as complete before this loop, so clients can see
							// child session IDs while their documents are still being written; a
							// failure here is reported on that child session alone.
							string viewingSessionId = attachmentList[i].Id;
							// Properties are read back from the created session, so the watermark
							// check below sees what was stored with it.
							var attachmentProperties = attachmentList[i].GetCreationProperties();

							var attachmentFile = attachmentFiles[i];

							try
							{
								var localPath = Path.Combine(extractedPath, attachmentFile.filename);
								// Path.GetExtension gives ".docx", trimmed to "docx"; a file with
								// no extension gives an empty string, left unchanged. Write takes
								// it by ref and may change it.
								var extensionWithoutDot = Path.GetExtension(localPath);
								if (extensionWithoutDot.StartsWith("."))
								{
									extensionWithoutDot = extensionWithoutDot.Substring(1);
								}

								using (Stream stream = new FileStream(localPath, FileMode.Open, FileAccess.Read))
								{
									documentFileRepository.Write(attachmentList[i], stream, ref extensionWithoutDot);
								}

								// Only children that were given a watermark get internal watermark
								// data written.
								if (attachmentProperties.watermarks.Any())
								{
									var newWatermarks = new WatermarkPropertiesInternal(attachmentProperties.watermarks);
									viewingSessionPropertiesRepository.WriteInternalWatermarkData(viewingSessionId, newWatermarks);
								}

							}
							catch (Exception ex)
							{
								var errorMessage = $"Failed to prepare an attachment '{attachmentFile.filename}'";

								var endUserParameters = new DocumentAbortedNotificationParameters();
								// A 422 EndUserException passes its message and error number to
								// the end user; any other failure becomes a generic 404 message.
								if (ex is EndUserException ex2 && ex2.HttpStatus == 422)
								{
									endUserParameters.endUserMessage = ex2.Message;
									endUserParameters.httpStatus = ex2.HttpStatus;
									endUserParameters.drarivanErrorNumber = ex2.DrarivanErrorNumber;
								}
								else
								{
									endUserParameters.endUserMessage = "The attachment could not be extracted.";
									endUserParameters.httpStatus = 404;
								}

								// Only this child session is stopped; the loop goes on to the next
								// attachment.
								viewingSessionPropertiesRepository.StopViewingSession(viewingSessionId, endUserParameters);

								logger.Error(ex, errorMessage);
								rootViewingSession.ReportError("FailedToPrepareAnAttachment", 80);
							}
						}
					}
					catch (PasswordProtectedDocumentException ex)
					{
						// Caching the error with status 480 makes the next GetAttachments call
						// throw the password message.
						attachmentRepository.Write(rootViewingSession.Id, new Attachments() { status = "error", abortParameters = new DocumentAbortedNotificationParameters() { endUserMessage = "Document requires a password", httpStatus = 480, drarivanErrorNumber = EndUserException.DocumentRequiresAPassword } });
						logger.Error(ex, $"Failed to get attachments for document ID {documentId}"+ ": Document requires a password");
						rootViewingSession.ReportError("DocumentRequiresAPassword", 90);
					}
					catch (Exception ex)
					{
						// Any other failure, in listing, extraction or session creation, caches a
						// 580 error; child sessions created before the failure are not removed.
						attachmentRepository.Write(rootViewingSession.Id, new Attachments() { status = "error", abortParameters = new DocumentAbortedNotificationParameters() { endUserMessage = "Failed to get attachments", httpStatus = 580, drarivanErrorNumber = 580 } });
						logger.Error(ex, $"Failed to get attachments for document ID {documentId}.");
						rootViewingSession.ReportError("FailedToGetAttachments", 90);
					}

					// Runs after success or either caught failure, since the catch blocks do not
					// rethrow.
					CommonCode.NlogExtensions.EndTask(logger);
				});
			}

			// return a pending list of attachments if the original document is still being prepared
			attachments = new Attachments { status = "pending" };
			// Also returned when SignalProperty does not return true, in which case no task is
			// started here.
			return attachments;
		}
	}
}
