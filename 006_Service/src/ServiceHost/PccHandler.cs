using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MySystem.Web;
using Ninject;
using NLog;
using MiveNia;
using Service;
using Service.Domain;
using ServiceHost.HttpHandlers.MiveNia;

/// <summary>
/// Base of every handler that ApiV1 routes to: the service kernel, the URL and id helpers,
/// the viewing session checks and the error reply.
/// </summary>
internal abstract class PccHandler
{
  /* The services, bound once by ImagingServicesNinjectModule. */
  public static readonly StandardKernel Kernel = new StandardKernel(new ImagingServicesNinjectModule());

  public static IServiceConfigurationsCache ServiceConfigurationsCache { get { return Kernel.Get<IServiceConfigurationsCache>(); } }

  public static ILicenseService PccLicenseVerification { get { return Kernel.Get<ILicenseService>(); } }

  public IViewingWorkflowManager ViewingWorkflowManager { get { return Kernel.Get<IViewingWorkflowManager>(); } }

  public abstract void ProcessRequest(HttpContextBase context, Match match);

  /* Whether the errored state of a session stops this request (handlers that can still serve it override). */
  public virtual bool ShouldThrowSessionError(DocumentAbortedNotificationParameters sessionAbortProperties)
  {
    return sessionAbortProperties != null;
  }

  /* Writes the reply of an end-user error. */
  protected void RespondWithEndUserException(Logger logger, HttpContextBase context, EndUserException ex, bool logEndJobFailWithError = true, bool includeAffectedObjects = false)
  {
    if (logEndJobFailWithError)
      logger.Error(ex, "End: Failed with end-user error");
    else
      logger.Warn(ex, "End: Failed with end-user error");
    context.Response.StatusCode = ex.HttpStatus;
    context.Response.StatusDescription = ex.Message;
    context.Response.Headers.Add("Drarivan-Status-Message", ex.Message);
    context.Response.Headers.Add("Drarivan-Status-Number", ex.DrarivanErrorNumber.ToString());
    context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
    if (ex.Error != null && (ex.HttpStatus != 404 || includeAffectedObjects))
    {
      context.Response.ContentType = "application/json";
      context.Response.Write(ex.Error.ToJson());
    }
  }

  /* True when the session was stopped or errored: the error reply is written and the caller returns. */
  protected bool VerifySessionIsValid(Logger logger, ViewingSession viewingSession, HttpContextBase context)
  {
    return VerifySession(logger, viewingSession, context, true);
  }

  /* Like VerifySessionIsValid, but an errored session is still available (only a stopped one is not). */
  protected bool VerifySessionIsAvailable(Logger logger, ViewingSession viewingSession, HttpContextBase context)
  {
    return VerifySession(logger, viewingSession, context, false);
  }

  bool VerifySession(Logger logger, ViewingSession viewingSession, HttpContextBase context, bool checkErrored)
  {
    try
    {
      var repository = Kernel.Get<IViewingSessionPropertiesRepository>();
      repository.ThrowIfViewingSessionIsStopped(viewingSession.Id);
      if (checkErrored)
      {
        var abortParameters = repository.GetDocumentAbortedNotificationParameters(viewingSession.Id);
        if (ShouldThrowSessionError(abortParameters))
          repository.ThrowIfViewingSessionIsErrored(viewingSession.Id, abortParameters);
      }
      return false;
    }
    catch (EndUserException ex)
    {
      RespondWithEndUserException(logger, context, ex, false);
      return true;
    }
  }

  /* Nothing in the session properties of this source turns server-side content off. */
  protected void VerifyServerContentEnabled(ViewingSession viewingSession)
  {
  }

  /* URL ids: V1 document ids carry a "u" prefix before the URL-encoded public viewing session id. */
  protected string GetExactStringWithNoPrefixFromUrl(HttpContextBase context, Match match, string group)
  {
    return Uri.UnescapeDataString(match.Groups[group].Value);
  }

  protected string GetExactStringFromUrl(HttpContextBase context, Match match, string group)
  {
    var value = match.Groups[group].Value;
    return Uri.UnescapeDataString(value.StartsWith("u") ? value.Substring(1) : value);
  }

  protected string GetStringWithNoPrefixFromUrl(HttpContextBase context, Match match, string group)
  {
    return GetInternalViewingSessionId(GetExactStringWithNoPrefixFromUrl(context, match, group));
  }

  protected string GetStringFromUrl(HttpContextBase context, Match match, string group)
  {
    return GetInternalViewingSessionId(GetExactStringFromUrl(context, match, group));
  }

  protected string GetExactViewingSessionIdFromV2Url(Match match)
  {
    return Uri.UnescapeDataString(match.Groups["ViewingSessionId"].Value);
  }

  /* The internal id of a public viewing session id, or the id itself when it is not one. */
  protected string GetInternalViewingSessionId(string publicViewingSessionId)
  {
    var config = Kernel.Get<IApplicationConfig>();
    try
    {
      return CommonCode.Encoder.ExtractPrivateViewingSessionId(publicViewingSessionId, config.ViewingSessionIdEncryptionKey, config.ViewingSessionIdEncryptionIv);
    }
    catch (EndUserException)
    {
      return publicViewingSessionId;
    }
  }

  protected string CreateExternalId(HttpContextBase context, string viewingSessionId)
  {
    var config = Kernel.Get<IApplicationConfig>();
    return CommonCode.Encryptor.EncryptValue(viewingSessionId, config.ViewingSessionIdEncryptionKey, config.ViewingSessionIdEncryptionIv);
  }

  /* The public id of a child session (an attachment) listed under its parent's public id. */
  protected string CreateExternalId(string parentViewingSessionId, string viewingSessionId)
  {
    return CreateExternalId((HttpContextBase)null, viewingSessionId);
  }

  /* The token a load balancer uses to send a session's requests to this instance. */
  protected string CreateAffinityToken(HttpContextBase context)
  {
    var token = context.Request.Headers["Drarivan-Affinity-Token"];
    if (!String.IsNullOrEmpty(token))
      return token;
    using (var sha = SHA256.Create())
    {
      var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Guid.NewGuid().ToString("N")));
      return Convert.ToBase64String(hash, 0, 18).Replace('+', '-').Replace('/', '_');
    }
  }

  /* The SharePoint ticket format is not part of this source: a SharePoint licence cannot create sessions here. */
  protected void AuthenticateRequest(Logger logger, HttpContextBase context, string json)
  {
    logger.Warn("SharePoint authentication is not available");
    throw new EndUserException("Not authorized", 403);
  }

  protected string GetContentDisposition(string filename)
  {
    var asciiName = Regex.Replace(filename, @"[^\x20-\x7e]|[""\\]", "_");
    return String.Format("attachment; filename=\"{0}\"; filename*=UTF-8''{1}", asciiName, Uri.EscapeDataString(filename));
  }

  /* Page content encryption: AES-CBC with the session's secret key and the client's iv ("h-h-h-h"). */
  protected void EncryptResponse(Stream data, string iv, string secretKey, Stream output)
  {
    using (var aes = CreateAes(Convert.FromBase64String(secretKey), iv))
    using (var encryptor = aes.CreateEncryptor())
    {
      var crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
      data.CopyTo(crypto);
      crypto.FlushFinalBlock();
    }
  }

  protected void EncryptResponse(string data, string iv, string secretKey, Stream output)
  {
    using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(data)))
    {
      EncryptResponse(stream, iv, secretKey, output);
    }
  }

  /* The session's secret key, encrypted with the key shared with the client. */
  protected string EncryptSessionKey(string secretKey, string iv, byte[] predefinedKey)
  {
    using (var aes = CreateAes(predefinedKey, iv))
    using (var encryptor = aes.CreateEncryptor())
    {
      var key = Encoding.ASCII.GetBytes(secretKey);
      return Convert.ToBase64String(encryptor.TransformFinalBlock(key, 0, key.Length));
    }
  }

  static System.Security.Cryptography.Aes CreateAes(byte[] key, string iv)
  {
    var parts = iv.Split('-');
    if (parts.Length != 4)
      throw new ArgumentException("Invalid value", "iv");
    var ivBytes = new byte[16];
    for (int i = 0; i < 4; i++)
    {
      var value = Convert.ToUInt32(parts[i], 16);
      for (int b = 0; b < 4; b++)
        ivBytes[i * 4 + b] = (byte)(value >> (24 - 8 * b));
    }
    var aes = System.Security.Cryptography.Aes.Create();
    aes.Mode = CipherMode.CBC;
    aes.Padding = PaddingMode.PKCS7;
    aes.Key = key;
    aes.IV = ivBytes;
    return aes;
  }
}
