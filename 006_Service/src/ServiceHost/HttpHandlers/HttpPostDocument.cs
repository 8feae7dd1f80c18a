/*
 * Creates a viewing session from a JSON body posted to the service and answers with the session's
 * public id. The body is deserialized into ViewingSessionProperties and then passes through a long
 * chain of checks against application config values. Each failed check reports an error code on
 * the thread and throws EndUserException, and unset values are given defaults. License state
 * decides watermarks and restrictions, and a SharePoint license requires the request to be
 * authenticated. Only after all of this does the repository create the session, which is then
 * added to recent documents, given a public id, and handed to the session service before the JSON
 * reply is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CommonCode;
using MySystem.Web;
using Newtonsoft.Json;
using Ninject;
using NLog;
using MiveNia;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;

internal class HttpPostDocument : PccHandler
{
    private static Logger logger = LogManager.GetCurrentClassLogger();

    public override void ProcessRequest(HttpContextBase context, Match match)
    {
        using (var timer = Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|Http|PostViewingSession", "Http|PostViewingSession");
            // Shared by the regex checks below; each check assigns it before reading it.
            Match m;

            if (context.Request.HttpMethod == "POST")
            {
                string json;
                // The body is read whole as UTF-8 before parsing, so the raw JSON text is also
                // available to the SharePoint authentication below.
                using (var sr = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    json = sr.ReadToEnd();
                }

                try
                {
                    ViewingSessionProperties viewingSessionProperties = JsonConvert.DeserializeObject<ViewingSessionProperties>(json);
                    // Internals are hidden only for this logging serialization and turned back on
                    // straight after, so later serialization of the same object includes them.
                    viewingSessionProperties._serialize_internals = false; // being used for logging...
                    logger.ReqInput(JsonConvert.SerializeObject(viewingSessionProperties));
                    viewingSessionProperties._serialize_internals = true;

                    // The prefix header may be absent; it is shown in the metric label and passed
                    // unchanged to CreateViewingSession.
                    var prefix = context.Request.Headers["Drarivan-PLB-Prefix"];
                    var requestBodyObject = string.Format("prefix = '{0}'", prefix);
                    timer.LabelAsExternalTask("POST Document", requestBodyObject, ApiV1.ConstructHttpMetricName(context, "viewingsession"));

                    var applicationConfigService = Kernel.Get<MiveNia.IApplicationConfig>();
                    var errorReportingService = Kernel.Get<MiveNia.IPccErrorReportingService>();
                    var configService = Kernel.Get<IConfigurationService>();

                    // Without a valid license the session is forced into evaluation mode: a
                    // semi-transparent text watermark is appended to any watermarks sent, and the
                    // delay, download, markup burner and form info restrictions are all switched
                    // on.
                    if (!PccLicenseVerification.VerifyLicenseIsValid(false))
                    {
                        // Force an evaluation watermark and enable evaluation mode restrictions
                        if (viewingSessionProperties.watermarks == null)
                        {
                            viewingSessionProperties.watermarks = new System.Collections.Generic.List<WatermarkProperties>();
                        }
                        viewingSessionProperties.watermarks.Add(new WatermarkProperties() { type = "text", opacity = 0.2, fontSize = "72pt", fontFamily = "Arial", fontWeight = "bold", text = "EVALUATION\nMODE", mode = "path" });
                        // Replaces any _restrictions supplied in the body. In both branches,
                        // client file retrieval is disabled exactly when allowedClientFileFormats
                        // is empty.
                        viewingSessionProperties._restrictions = new RestrictionProperties()
                        {
                            delayEnabled = true,
                            downloadDisabled = true,
                            markupBurnersDisabled = true,
                            formInfoDisabled = true,
                            clientFileRetrievalDisabled = (viewingSessionProperties.allowedClientFileFormats.Count == 0)
                        };
                    }
                    else
                    {
                        // Set restrictions, depending on the license and input properties
                        viewingSessionProperties._restrictions = new RestrictionProperties()
                        {
                            delayEnabled = false,
                            downloadDisabled = false,
                            markupBurnersDisabled = false,
                            formInfoDisabled = !PccLicenseVerification.IsFeatureLicensed(LicenseFeature.FormExtraction),
                            clientFileRetrievalDisabled = (viewingSessionProperties.allowedClientFileFormats.Count == 0)
                        };
                    }

                    // Verify SharePoint licence
                    if (PccLicenseVerification.IsSharepointLicense())
                    {
                        try
                        {
                            // Attempt to parse the Sharepoint format and check the auth ticket
                            AuthenticateRequest(logger, context, json);
                        }
                        catch
                        {
                            // Any failure from AuthenticateRequest is reported as an unlicensed
                            // operation and rethrown; only an EndUserException is caught and
                            // answered below, and any other exception leaves the handler.
                            errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "UnlicensedOperation");
                            throw;
                        }
                    }

                    // Doubled braces are literal braces for String.Format, so a publicId of abc
                    // yields {"viewingSessionId":"abc"}.
                    const string postResponse = "{{\"viewingSessionId\":\"{0}\"}}";
                    const string postResponseWithToken = "{{\"viewingSessionId\":\"{0}\",\"affinityToken\":\"{1}\"}}";

                    // Stays empty when no documentSource is sent, which also skips the http and
                    // file checks that follow.
                    string source_url = "";
                    if (!String.IsNullOrEmpty(viewingSessionProperties.documentSource))
                    {
                        source_url = viewingSessionProperties.documentSource.ToLowerInvariant();
                        // The config value is a comma-separated list. Each entry is lowercased and
                        // searched for api, http or file, and the lowercased documentSource must
                        // equal one of the words found. Example: config "api,http" with
                        // documentSource "HTTP" gives "http", which fails "api", matches "http"
                        // and passes; "file" would match neither entry and be rejected.
                        var allowedDocumentSources = applicationConfigService.ViewingSessionPropertyDocumentSource.ToLowerInvariant().Split(',');
                        bool passed = false;
                        foreach (var documentSource in allowedDocumentSources)
                        {
                            // Regex.Match searches anywhere in the entry, so an entry such as "
                            // http" with a leading space still yields "http".
                            m = Regex.Match(documentSource, @"(?<allowed>api|http|file)");
                            if (m.Success)
                            {
                                var allowed = m.Groups["allowed"].Value;
                                if (source_url != allowed)
                                {
                                    continue;
                                }
                                passed = true;
                                break;
                            }
                            else
                            {
                                // An entry containing none of the three words is reported and
                                // logged but skipped, so the remaining entries are still tried.
                                errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "DocumentSourceContainsIllegalValue");
                                logger.Warn("The ViewingSessionPropertyDocumentSource property in pcc.config contains an unsupported value which may cause the ViewingSessionProperties.documentSource check to fail.");
                            }
                        }
                        if (!passed)
                        {
                            errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "DocumentSourceContainsIllegalValue");
                            throw new EndUserException("ViewingSessionProperties.documentSource does not pass test criterion.");
                        }
                    }

                    // The externalId and documentExtension rules apply only to http and file
                    // sources; an api source, or no source at all, skips them.
                    if (source_url == "http" || source_url == "file")
                    {

                        // A config pattern of exactly ".*" switches the externalId rule off. Any
                        // other pattern makes externalId required, and the pattern must match
                        // somewhere within it, since no anchoring is added here.
                        if (applicationConfigService.ViewingSessionPropertyExternalId != ".*")
                        {
                            if (!String.IsNullOrEmpty(viewingSessionProperties.externalId))
                            {
                                m = Regex.Match(viewingSessionProperties.externalId, applicationConfigService.ViewingSessionPropertyExternalId);
                                if (!m.Success)
                                {
                                    errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "ExternalIdContainsIllegalValue");
                                    throw new EndUserException("ViewingSessionProperties.externalId does not pass test criterion.");
                                }
                            }
                            else
                            {
                                errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "ExternalIdContainsIllegalValue");
                                throw new EndUserException("ViewingSessionProperties.externalId does not pass test criterion.");
                            }
                        }

                        // An empty documentExtension is accepted. A given one is lowercased along
                        // with the pattern and must match it, unless the pattern is ".*".
                        if (!String.IsNullOrEmpty(viewingSessionProperties.documentExtension))
                        {
                            if (applicationConfigService.ViewingSessionPropertyDocumentExtension != ".*")
                            {
                                m = Regex.Match(viewingSessionProperties.documentExtension.ToLowerInvariant(), applicationConfigService.ViewingSessionPropertyDocumentExtension.ToLowerInvariant());
                                if (!m.Success)
                                {
                                    errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "DocumentExtensionContainsIllegalValue");
                                    throw new EndUserException("ViewingSessionProperties.documentExtension does not pass test criterion.");
                                }
                            }
                        }
                    }

                    // The config string must hold min=N followed later by max=M, with spaces
                    // allowed around the equals sign. Example: "min=1, max=100" rejects 0 and 101.
                    // A max of 0 disables the upper bound, and a config that does not match skips
                    // the check with only a warning.
                    m = Regex.Match(applicationConfigService.ViewingSessionPropertyCountOfInitalPages, @"min *= *(?<min>\d+).*max *= *(?<max>\d+)");
                    if (m.Success)
                    {
                        string min = m.Groups["min"].Value;
                        string max = m.Groups["max"].Value;
                        int moo = 0;
                        int amax = 0;
                        Int32.TryParse(min, out moo);
                        Int32.TryParse(max, out amax);
                        if ((viewingSessionProperties.countOfInitialPages < moo) || ((amax > 0) && (viewingSessionProperties.countOfInitialPages > amax)))
                        {
                            errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "CountOfInitialPagesContainsIllegalValue");
                            throw new EndUserException("ViewingSessionProperties.countOfInitialPages does not pass test criterion.");
                        }
                    }
                    else
                    {
                        logger.Warn("ViewingSessionProperties.countOfInitialPages check failed.");
                    }

                    // The first of enabled, disabled, default or any found in the config decides
                    // the rule. any accepts everything, default accepts only "default" or an empty
                    // value, and enabled or disabled demand that exact string.
                    m = Regex.Match(applicationConfigService.ViewingSessionPropertyPageContentEncryption, @"(?<allowed>enabled|disabled|default|any)");
                    if (m.Success)
                    {
                        string psce = viewingSessionProperties.pageContentEncryption;
                        string allowed = m.Groups["allowed"].Value;
                        if (allowed != "any")
                        {
                            if (allowed == "default")
                            {
                                if (psce != allowed)
                                {
                                    if (!String.IsNullOrEmpty(psce))
                                    {
                                        errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "PageContentEncryptionContainsIllegalValue");
                                        throw new EndUserException("ViewingSessionProperties.pageContentEncryption does not pass test criterion.");
                                    }
                                }
                            }
                            else if (viewingSessionProperties.pageContentEncryption != allowed)
                            {
                                errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "PageContentEncryptionContainsIllegalValue");
                                throw new EndUserException("ViewingSessionProperties.pageContentEncryption does not pass test criterion.");
                            }
                        }
                    }
                    else
                    {
                        logger.Warn("ViewingSessionProperties.pageContentEncryption check failed.");
                    }

                    // Uses the same min and max parsing as countOfInitialPages, applied to
                    // render.html5.rasterResolution; for example, "min=72 max=0" accepts any
                    // resolution of 72 or more.
                    m = Regex.Match(applicationConfigService.Html5RenderRasterResolution, @"min *= *(?<min>\d+).*max *= *(?<max>\d+)");
                    if (m.Success)
                    {
                        string min = m.Groups["min"].Value;
                        string max = m.Groups["max"].Value;
                        int moo = 0;
                        int amax = 0;
                        Int32.TryParse(min, out moo);
                        Int32.TryParse(max, out amax);
                        if ((viewingSessionProperties.render.html5.rasterResolution < moo) || ((amax > 0) && (viewingSessionProperties.render.html5.rasterResolution > amax)))
                        {
                            errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "RasterResolutionContainsIllegalValue");
                            throw new EndUserException("ViewingSessionProperties.render.html5.rasterResolution does not pass test criterion.");
                        }
                    }
                    else
                    {
                        logger.Warn("ViewingSessionProperties.render.html5.rasterResolution check failed.");
                    }

                    // A missing svgMaxImageSize takes the configured value. A negative one is
                    // rejected with status 480 and a structured error that names the field and the
                    // expected lower bound.
                    if (viewingSessionProperties.render.html5.svgMaxImageSize == null)
                    {
                        viewingSessionProperties.render.html5.svgMaxImageSize = applicationConfigService.Html5RenderSvgMaxImageSize;
                    }
                    else if(viewingSessionProperties.render.html5.svgMaxImageSize < 0)
                    {
                        errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "svgMaxImageSizeIllegalValue");
                        throw new EndUserException(480, new Error {
                                ErrorCode = "InvalidInput",
                                ErrorDetails = new ErrorDetails {
                                    In = Parts.Body,
                                    At = "render.html5.svgMaxImageSize",
                                    Expected = new ErrorExpected {
                                        Type = DataTypes.Integer, 
                                        GreaterThanOrEqualTo = 0,
                                    }
                                }
                            });
                    }

                    // A missing vectorTolerance takes the configured value. A given one must lie
                    // between VectorToleranceMin and VectorToleranceMax inclusive, and both bounds
                    // are echoed in the error.
                    if(viewingSessionProperties.render.html5.vectorTolerance == null)
                    {
                        viewingSessionProperties.render.html5.vectorTolerance = applicationConfigService.Html5RenderVectorTolerance;
                    }
                    else if(viewingSessionProperties.render.html5.vectorTolerance < viewingSessionProperties.render.html5.VectorToleranceMin || 
                             viewingSessionProperties.render.html5.vectorTolerance > viewingSessionProperties.render.html5.VectorToleranceMax)
                    {
                        errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "vectorToleranceIllegalValue");
                        throw new EndUserException(480, new Error {
                                ErrorCode = "InvalidInput",
                                ErrorDetails = new ErrorDetails {
                                    In = Parts.Body,
                                    At = "render.html5.vectorTolerance",
                                    Expected = new ErrorExpected {
                                        Type = DataTypes.Number,
                                        GreaterThanOrEqualTo = viewingSessionProperties.render.html5.VectorToleranceMin,
                                        LessThanOrEqualTo = viewingSessionProperties.render.html5.VectorToleranceMax
                                    }
                                }
                            });
                    }

                    if(viewingSessionProperties.render.html5.timeZone != null)
                    {
                        // timeZone is optional, but when sent it must equal one entry of
                        // ValidValuesForEmailTimeZone, as Array.IndexOf uses plain equality. The
                        // whole list is returned in the error as the allowed values.
                        if(Array.IndexOf(DocumentHtml5RenderProperties.ValidValuesForEmailTimeZone, viewingSessionProperties.render.html5.timeZone) < 0)
                        {
                            errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "timeZoneIllegalValue");
                            throw new EndUserException(480, new Error {
                                ErrorCode = "InvalidInput",
                                ErrorDetails = new ErrorDetails {
                                    In = Parts.Body,
                                    At = "render.html5.timeZone",
                                    Expected = new ErrorExpected {
                                        Enum = DocumentHtml5RenderProperties.ValidValuesForEmailTimeZone
                                    }
                                }
                            });
                        }
                    }

                    // With any, nothing is checked. With true or false, alwaysUseRaster must equal
                    // that boolean, so config "false" rejects a request that asks for raster.
                    m = Regex.Match(applicationConfigService.Html5RenderAcceptableRasterValue, @"(?<allowed>any|true|false)");
                    if (m.Success)
                    {
                        string allowed = m.Groups["allowed"].Value;
                        if ((allowed != "any") && (viewingSessionProperties.render.html5.alwaysUseRaster != (allowed == "true" ? true : false)))
                        {
                            errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "AlwaysUseRasterContainsIllegalValue");
                            throw new EndUserException("ViewingSessionProperties.render.html5.alwaysUseRaster does not pass test criterion.");
                        }
                    }
                    else
                    {
                        logger.Warn("ViewingSessionProperties.render.html5.alwaysUseRaster check failed.");
                    }

                    // With none or full, the request's serverCaching must match exactly. With any,
                    // an empty value becomes "full", so caching defaults to on. If the config does
                    // not match the pattern, serverCaching is left as sent.
                    m = Regex.Match(applicationConfigService.ViewingSessionPropertyServerCaching, @"(?<allowed>any|none|full)");
                    if (m.Success)
                    {
                        string allowed = m.Groups["allowed"].Value;
                        if (allowed != "any")
                        {
                            if (viewingSessionProperties.serverCaching != allowed)
                            {
                                errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "ServerCachingContainsIllegalValue");
                                throw new EndUserException("ViewingSessionProperties.serverCaching does not pass test criterion.");
                            }
                        }
                        else if (String.IsNullOrEmpty(viewingSessionProperties.serverCaching))
                        {
                            viewingSessionProperties.serverCaching = "full";
                        }
                    }
                    else
                    {
                        logger.Warn("ViewingSessionProperties.serverCaching check failed.");
                    }

                    // Runs after the serverCaching default is applied, so under any an omitted
                    // serverCaching counts as full. A non-zero minSecondsAvailable is accepted
                    // only together with serverCaching none.
                    if(viewingSessionProperties.serverCaching != "none" && viewingSessionProperties.minSecondsAvailable != 0)
                    {
                        errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "InputNotSupportedWithServerCachingEnabled");
                        throw new EndUserException(480, new Error {
                            ErrorCode = "InputNotSupportedWithServerCachingEnabled",
                            ErrorDetails = new ErrorDetails {
                                In = Parts.Body,
                                At = "minSecondsAvailable"
                            }
                        });
                    }

                    // serverSideSearch defaults to enabled
                    if(viewingSessionProperties.serverSideSearch == null)
                    {
                        viewingSessionProperties.serverSideSearch = "enabled";
                    }
                    else if(viewingSessionProperties.serverSideSearch != "enabled" &&
                            viewingSessionProperties.serverSideSearch != "disabled")
                    {
                        // Any value other than enabled or disabled, including a different letter
                        // case, is rejected, and the two allowed values are listed in the error.
                        errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "InvalidInput");
                        throw new EndUserException(480, new Error {
                            ErrorCode = "InvalidInput",
                            ErrorDetails = new ErrorDetails {
                                In = Parts.Body,
                                At = "serverSideSearch",
                                Expected = new ErrorExpected {
                                    Enum = new[]{"enabled", "disabled"}
                                }
                            }
                        });
                    }

                    // This range check runs before the raise below, so the value sent must lie
                    // between 0 and ViewingSessionMinSecondsAvailableMax inclusive.
                    if ((viewingSessionProperties.minSecondsAvailable < 0) || (viewingSessionProperties.minSecondsAvailable > applicationConfigService.ViewingSessionMinSecondsAvailableMax))
                    {
                        errorReportingService.ReportErrorOnThread(MiveNia.ResourceType.ViewingSession, "None", 100, "MinSecondsAvailableContainsIllegalValue");
                        throw new EndUserException(480, new Error {
                                ErrorCode = "InvalidInput",
                                ErrorDetails = new ErrorDetails {
                                    In = Parts.Body,
                                    At = "minSecondsAvailable",
                                    Expected = new ErrorExpected {
                                        Type = DataTypes.Integer,
                                        GreaterThanOrEqualTo = 0,
                                        LessThanOrEqualTo = applicationConfigService.ViewingSessionMinSecondsAvailableMax
                                    }
                                }
                            });
                    }
                    // Values under the session timeout are raised to it. Example: with a timeout
                    // of 1200 seconds, 0 and 300 both become 1200, while 1800 stays as sent.
                    if (viewingSessionProperties.minSecondsAvailable < applicationConfigService.ViewingSessionTimeoutSeconds)
                    {
                        viewingSessionProperties.minSecondsAvailable = applicationConfigService.ViewingSessionTimeoutSeconds;
                    }

                    //Format of allowedClientFileFormats must be checked.
                    foreach (var allowedClientFileFormat in viewingSessionProperties.allowedClientFileFormats)
                    {
                        // pdf is the only accepted entry, compared case-sensitively, so "PDF" is
                        // rejected. An empty list passes and leaves client file retrieval disabled
                        // as set above. Unlike the other checks, no error is reported on the
                        // thread here.
                        if (allowedClientFileFormat != "pdf")
                            throw new EndUserException(480, new Error {
                                ErrorCode = "InvalidInput",
                                ErrorDetails = new ErrorDetails {
                                    In = Parts.Body,
                                    At = "allowedClientFileFormats",
                                    Expected = new ErrorExpected {
                                        Flags = new[]{"pdf"}
                                    }
                                }
                            });
                    }

                    // Create affinity token based on various session info
                    viewingSessionProperties.affinityToken = CreateAffinityToken(context);

                    //  Create object:
                    //      This will throw if something fails.
                    ViewingSession viewingSession = Kernel.Get<IViewingSessionPropertiesRepository>().CreateViewingSession(viewingSessionProperties, prefix);
                    // The affinity token was set on the properties before CreateViewingSession, so
                    // it is part of the data the repository received; the timer is then tied to
                    // the new session.
                    timer.AssociateWithViewingSession(viewingSession);

                    // cache in MRU
                    var recentDocs = Kernel.Get<IRecentDocumentRepository>();

                    // Records the internal id, the current UTC time and the caller's externalId in
                    // the recent-documents repository.
                    HistoricalViewingSessionData recentDocument = new HistoricalViewingSessionData(viewingSession.Id, DateTime.UtcNow, viewingSessionProperties.externalId);
                    recentDocs.AddRecentDocument(recentDocument);

                    // The public id is built from the request context and the internal id, and is
                    // assigned after creation; it is the id returned to the client.
                    string publicId = CreateExternalId(context, viewingSession.Id);
                    viewingSession.PublicId = publicId;

                    logger.Info("Document rosetta: Source='{0}', ExternalID={1}, InternalID={2}, encoded={3}", viewingSessionProperties.externalId, publicId, viewingSession.Id, CommonCode.Encoder.EncodeURLString(publicId));

                    Service.Domain.IViewingSessionService viewingSessionService = Kernel.Get<IViewingSessionService>();
                    
                    // Async request for preprocessing
                    viewingSessionService.TryAcquireDocument(viewingSession);
                    // The reply below does not depend on any result from these two calls.
                    viewingSessionService.BeginMakingWatermarkDataAvailable(viewingSession);

                    // The reply includes the token only when CreateAffinityToken produced a
                    // non-empty one; otherwise the body holds just viewingSessionId.
                    string response = String.Format(postResponse, publicId);
                    // If there is an affinity token send that in the response, otherwise keep responses the same
                    if (!String.IsNullOrEmpty(viewingSessionProperties.affinityToken))
                    {
                        logger.Info("Affinity Token='{0}'", viewingSessionProperties.affinityToken);
                        response = String.Format(postResponseWithToken, publicId, viewingSessionProperties.affinityToken);
                    }
                    context.Response.ContentType = "application/json;charset=utf-8";
                    context.Response.StatusCode = 200;
                    context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    context.Response.Write(response);
                    timer.LabelAsSuccessful();
                }
                catch (EndUserException euex)
                {
                    RespondWithEndUserException(logger, context, euex, true);
                }
            }
            else
            {
                // Thrown outside the try, so it is not answered through
                // RespondWithEndUserException; the timer begun above is still disposed by the
                // using block.
                throw new InvalidOperationException("Must use POST");
            }
        }
    }

}
