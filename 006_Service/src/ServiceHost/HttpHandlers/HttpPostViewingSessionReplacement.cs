/*
 * Replaces a viewing session with a new one built from the old session's creation properties,
 * optionally with a new password, then stops the old session and returns the new public id as
 * JSON. The request body may carry only a password: ValidateInput uses CompareProperties to check
 * every other property against a freshly constructed ViewingSessionProperties. The new session
 * reuses the old one's uploaded document file when there is one; otherwise it tries to acquire the
 * document itself. The old session is stopped only after the new session, its recent-document
 * record and its watermark work have been set up.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using MySystem.Web;
using Service.Domain;
using NLog;
using Ninject.Parameters;
using ServiceHost.HttpHandlers.MiveNia;
using MiveNia;
using CommonCode;
using Newtonsoft.Json;
using System.Collections;
using System.Reflection;
using System.IO;

 
class HttpPostViewingSessionReplacement : PccHandler
{
    private static Logger logger = NLog.LogManager.GetCurrentClassLogger();

    public override void ProcessRequest(HttpContextBase context, Match match)
    {
        using (var timer = Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|Http|PostViewingSessionReplacement", "Http|PostViewingSessionReplacement");
            if (context.Request.HttpMethod != "POST")
            {
                throw new InvalidOperationException("Must use POST");
            }

            string viewingSessionId = GetStringFromUrl(context, match, "ViewingSessionId");

            string requetsBody;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                requetsBody = (reader.ReadToEnd());
            }

            try
            {
                string urlPath;
                IViewingSessionPropertiesRepository viewingSessionRepo;
                ViewingSession viewingSession;
                ViewingSessionProperties propertiesFromCache;
                ViewingSessionProperties newProperties;
                // The body is deserialized here and again below for validation. A body that yields
                // null is allowed, because both the password check and ValidateInput treat null as
                // no input.
                ViewingSessionProperties inputProperties = JsonConvert.DeserializeObject<ViewingSessionProperties>(requetsBody);
                string drarivanPlbPrefix = context.Request.Headers["Drarivan-PLB-Prefix"];
                DocumentAbortedNotificationParameters parameters;
                Service.Domain.ViewingSession newViewingSession;
                string viewingSessionIdToReturn;
                IViewingSessionService viewingSessionService;

                logger.ReqInput(JsonConvert.SerializeObject(inputProperties));
                urlPath = String.Format("ViewingSessionId='{0}', prefix='{1}'", viewingSessionId, drarivanPlbPrefix);

                timer.LabelAsExternalTask("POST ViewingSessionReplacement", urlPath, ApiV1.ConstructHttpMetricName(context, "viewingsession_id_replacement"));

                viewingSessionRepo = Kernel.Get<IViewingSessionPropertiesRepository>();
                viewingSession = viewingSessionRepo.GetViewingSession(viewingSessionId);
                timer.AssociateWithViewingSession(viewingSession);

                // A true result from the availability check ends the request, and nothing more is
                // written here.
                if (VerifySessionIsAvailable(logger, viewingSession, context))
                {
                    return;
                }

                propertiesFromCache = JsonConvert.DeserializeObject<ViewingSessionProperties>(requetsBody);

                // This runs before anything is created, so a rejected body leaves no new session
                // behind.
                ValidateInput(viewingSession, propertiesFromCache);

                // The JSON round trip gives a separate properties object, so the password and
                // serverCaching changes below do not alter the old session's creation properties.
                newProperties = JsonConvert.DeserializeObject<ViewingSessionProperties>(JsonConvert.SerializeObject(viewingSession.GetCreationProperties()));

                // A null or empty input password clears the password instead of keeping the old
                // one.
                if ( inputProperties != null && !String.IsNullOrEmpty(inputProperties.password) )
                {
                    newProperties.password = inputProperties.password;
                }
                else
                {
                    newProperties.password = null;
                }

                // For backward compatability reasons, set serverCaching create property to "none".
                newProperties.serverCaching = "none";

                // The new session is created under the same Drarivan-PLB-Prefix header value that
                // appears in the metric label.
                newViewingSession = viewingSessionRepo.CreateViewingSession(newProperties, drarivanPlbPrefix);

                IRecentDocumentRepository recentDocumentRepo = Kernel.Get<IRecentDocumentRepository>();
                // The recent-document entry is keyed by the new session's id and carries the
                // externalId copied from the old creation properties.
                HistoricalViewingSessionData data = new HistoricalViewingSessionData(newViewingSession.Id, DateTime.UtcNow, newProperties.externalId);
                recentDocumentRepo.AddRecentDocument(data);

                viewingSessionService = Kernel.Get<IViewingSessionService>();

                var documentFileRepo = Kernel.Get<IDocumentFileRepository>();
                // When the old session already has an uploaded file, the new session is associated
                // with the same file id and extension instead of acquiring the document again.
                if (documentFileRepo.DocumentIsUploaded(viewingSession.Id))
                {
                    string sourceDocId = documentFileRepo.GetDocumentFileId(viewingSession.GetDocument());
                    string sourceDocumentExtension = viewingSession.GetSourceDocumentExtension();
                    documentFileRepo.Associate(newViewingSession, sourceDocId, ref sourceDocumentExtension);
                }
                else                
                {
                    viewingSessionService.TryAcquireDocument(newViewingSession);
                }

                viewingSessionService.BeginMakingWatermarkDataAvailable(newViewingSession);

                parameters = new DocumentAbortedNotificationParameters
                {
                    httpStatus = 480,
                    endUserMessage = "Session is stopped",
                    serverLogMessage = "The viewing session is replaced on request from the client"
                };

                // The old session is stopped with a 480 status and messages saying it was
                // replaced. This happens after all new-session setup, so an exception thrown
                // earlier leaves the old session running.
                viewingSessionRepo.StopViewingSession(viewingSessionId, parameters);

                // The public id is stored on the new session and is the value returned as
                // viewingSessionId in the body.
                viewingSessionIdToReturn = CreateExternalId(context, newViewingSession.Id);
                newViewingSession.PublicId = viewingSessionIdToReturn;

                string output = String.Format("{{\"viewingSessionId\":\"{0}\"}}", viewingSessionIdToReturn);
                context.Response.ContentType = @"application/json;charset=utf-8";
                context.Response.StatusCode = 200;
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
                context.Response.Write(output);

                timer.LabelAsSuccessful();
            }
            catch (EndUserException ex)
            {
                RespondWithEndUserException(logger, context, ex, true);
            }
        }
    }


    /// <summary>
    /// Reports PropertyNotReplaceable to the session and throws a 480 EndUserException that points
    /// at the named property in the body.
    /// </summary>
    private void ThrowPropertyNotReplaceableException( ViewingSession viewingSession, string propertyName)
    {
        viewingSession.ReportError("PropertyNotReplaceable", 100);

        throw new EndUserException(480, new Service.Domain.Error() {
            ErrorCode = "PropertyNotReplaceable",
            ErrorDetails = new ErrorDetails {  In = Parts.Body, At = propertyName }
        });
    }


    // NOTE: There is no stack-overflow about deep comparison of objects where the objects have to be handled as indivivual JTokens like here
    private  string CompareProperties(object value1, object value2, string topLevelPropertyName)
    {
        // Returns topLevelPropertyName when the two values differ and an empty string when they
        // match. It recurses with the same name, so any nested difference is reported against the
        // top-level property. Two nulls match, while one null against a non-null value does not.
        if (value1 == null || value2 == null)
        {
            if (!Equals(value1, value2))
            {
                return topLevelPropertyName;
            }
        }
        else if (value1 is IEnumerable)
        {
            // Sequences, strings included because they are IEnumerable, are compared element by
            // element, with value2 cast to IEnumerable as well.
            var firstEnumerator = ((IEnumerable)value1).GetEnumerator();
            var secondEnumerator = ((IEnumerable)value2).GetEnumerator();

            bool enum1Move, enum2Move;

            // The non-short-circuit & advances both enumerators on every pass, so when the loop
            // stops the flags show whether one sequence still had items. For [1,2] against [1],
            // the second pass leaves enum1Move true, and the check below reports a difference.
            while ((enum1Move = firstEnumerator.MoveNext()) & (enum2Move = secondEnumerator.MoveNext()))
            {
                if (!string.IsNullOrEmpty(CompareProperties(firstEnumerator.Current, secondEnumerator.Current, topLevelPropertyName)))
                {
                    return topLevelPropertyName;
                }
            }

            if (enum1Move || enum2Move)
            {
                return topLevelPropertyName;
            }
        }
        else if (!value1.GetType().IsValueType)
        {
            // Other reference types are compared through every public property of value1's type,
            // read by reflection, and each property is compared recursively.
            var value1Properties = value1.GetType().GetProperties();

            foreach (var valueProperty in value1Properties)
            {
                if (!string.IsNullOrEmpty(CompareProperties(valueProperty.GetValue(value1, null), valueProperty.GetValue(value2, null), topLevelPropertyName)))
                {
                    return topLevelPropertyName;
                }
            }
        }
        else if (!Equals(value1, value2))
        {
            // Value types are compared with Equals on their boxed values, so boxed 1 against boxed
            // 2 returns the name here.
            return topLevelPropertyName;
        }
        return "";
    }


    private void ValidateInput( ViewingSession viewingSession, ViewingSessionProperties inputProps)
    {
        // A null body passes, because only a supplied property can be rejected.
        if (inputProps == null)
        {
            return;
        }

        // A default-constructed instance is the baseline: any property other than password whose
        // input value differs from its default throws PropertyNotReplaceable. So {"password":"x"}
        // passes, while setting any other property to a non-default value fails on the first such
        // property found.
        var viewingSessionProperties = new ViewingSessionProperties();

        var viewingSessionTypeProperties = viewingSessionProperties.GetType().GetProperties();

        foreach (var prop in viewingSessionTypeProperties)
        {
            if (string.Equals(prop.Name, "password"))
            {
                continue;
            }

            if (!string.IsNullOrEmpty(this.CompareProperties(prop.GetValue(viewingSessionProperties, null), prop.GetValue(inputProps, null), prop.Name)))
            {
                ThrowPropertyNotReplaceableException(viewingSession, prop.Name);
            }
        }
    }
}
