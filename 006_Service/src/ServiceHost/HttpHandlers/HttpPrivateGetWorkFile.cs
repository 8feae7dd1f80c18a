/*
 * Internal POST endpoint that maps a viewing session to the internal id of its document's work
 * file. The JSON body has the shape {"data":{"viewingSessionId":...}}, described by the two
 * classes below. The id is converted with GetInternalViewingSessionId, the session is looked up
 * and validated, and the document repository supplies the internal id, which is returned as
 * {"data":{"workfileId":...}}.
 */
using MySystem.Web;
using System;
using NLog;
using Service.Domain;
using System.Text.RegularExpressions;
using Ninject.Parameters;
using Newtonsoft.Json;
using MiveNia;
using ServiceHost.HttpHandlers.MiveNia;
using System.Text;
using System.IO;
using CommonCode;

/// <summary>
/// Inner object of the request body, holding the viewing session id as sent by the caller.
/// </summary>
public class PrivateGetWorkFilePropertiesData
{
    public PrivateGetWorkFilePropertiesData()
    {

    }
    public String viewingSessionId { get; set; }
}

/// <summary>
/// Top-level request body. The handler reads input.data.viewingSessionId directly, so the body must
/// include data.
/// </summary>
public class PrivateGetWorkFileProperties
{
    public PrivateGetWorkFileProperties()
    {

    }
    public PrivateGetWorkFilePropertiesData data { get; set; }      
}

 
class HttpPrivateGetWorkFile : PccHandler
{
    private static Logger logger = LogManager.GetCurrentClassLogger();

    public override void ProcessRequest(HttpContextBase context, Match match)
    {
        using (var timer = Kernel.Get<IStatisticsTimer>())
        {
            timer.Begin("Time|Http|HttpPrivateGetWorkFile");
            if (context.Request.HttpMethod != "POST")
            {
                throw new InvalidOperationException("Must use POST");
            }

            string requetsBody;
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                requetsBody = (reader.ReadToEnd());
            }
            logger.ReqInput(requetsBody);


            // Parsing and id conversion happen before the try, so errors raised here are not
            // handled by RespondWithEndUserException.
            PrivateGetWorkFileProperties input = JsonConvert.DeserializeObject<PrivateGetWorkFileProperties>(requetsBody);

            string viewingSessionId = GetInternalViewingSessionId(input.data.viewingSessionId);

            string urlPath = String.Format("ViewingSessionId='{0}'", viewingSessionId);

            timer.LabelAsExternalTask("POST PrivateGetWorkFile", urlPath, ApiV1.ConstructHttpMetricName(context, "private_getworkfileid"));

            try
            {                
                ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository viewingSessionRepo = Kernel.Get<ServiceHost.HttpHandlers.MiveNia.IViewingSessionPropertiesRepository>();

                ViewingSession viewingSession = viewingSessionRepo.GetViewingSession(viewingSessionId);

                timer.AssociateWithViewingSession(viewingSession);

                if (VerifySessionIsValid(logger, viewingSession, context))
                {
                    return;
                }

                var document = viewingSession.GetDocument();
                var documentRepo = Kernel.Get<IDocumentRepository>();
                string workFileId = documentRepo.GetInternalId(document);               

                // The response is built as a literal JSON string around the id returned by the
                // document repository.
                string output = "{ \"data\": { \"workfileId\": \"" + workFileId + "\" } }";
                context.Response.Write(output);
                context.Response.ContentType = @"application/json;charset=utf-8";
                context.Response.StatusCode = 200;
                context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            }
            catch (EndUserException ex)
            {
                RespondWithEndUserException(logger, context, ex, true);
            }
        }
    }
}
