/*
 * Declares the contracts for looking up a service's registration settings and for issuing HTTP
 * requests to a registered service. It also declares the base operations shared by the conversion
 * service clients and a Parts enum naming three parts of an HTTP request.
 */
using System.Collections.Specialized;
using System.IO;
using Ninject;
using MiveNia;
using Service.Domain;
using Service.Domain.ConversionStrategies;
using Service.Domain.ConversionTasks;
using Service.Infrastructure;
using MySystem.Web;

#region Domain

#region ServiceRegistration
#region ServiceRegistrationConfiguration

#region

namespace Service.Domain
{
	interface IServiceConfigurationsCache
	{
		ServiceRegistrationConfiguration GetServiceConfiguration(string serviceName);
	}
}
#endregion
#endregion ServiceRegistrationConfiguration
#endregion ServiceRegistration

#region ConversionServiceClientInterfaces

#region Infrastructure

#region IServiceHttpRequest

#region interface

namespace Service.Domain
{
	/// <summary>
	/// Offers three request forms: buffered responses built from a JSON body or a Stream body, and
	/// a streamed response. EndResponse takes a streamed response back with an optional body.
	/// affinityToken and loggingOptions default to null in all four members.
	/// </summary>
	interface IServiceHttpRequest
	{
		CachedHttpResponse IssueRequest(ServiceRegistrationConfiguration reg, string httpMethod, string uriString, string jsonBody, long timeout, string affinityToken = null, RequestLoggingOptions loggingOptions = null);
		CachedHttpResponse IssueRequestWithStream(ServiceRegistrationConfiguration reg, string httpMethod, string uriString, Stream body, string contentType, long timeout, string affinityToken = null, RequestLoggingOptions loggingOptions = null);
		IStreamedHttpResponse IssueRequestForStream(ServiceRegistrationConfiguration reg, string httpMethod, string uriString, NameValueCollection headers, string jsonBody, long timeout, string affinityToken = null, RequestLoggingOptions loggingOptions = null);
		void EndResponse(IStreamedHttpResponse response, string body = null, RequestLoggingOptions loggingOptions = null);
	}
}

#endregion
#endregion // IServiceHttpRequest

#endregion Infrastructure

#region RasterConversionService

#region interface

namespace MiveNia
{
	/// <summary>
	/// Extended by the raster, PDF, PDF processing, vector, office, HTML, email and document
	/// conversion client interfaces.
	/// </summary>
	interface IPccBaseConversionService
	{
		string RequestServerStatus();
		string GetIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string intermediateExtension);
		string GetAlternateIntermediatePageFileName(Page page, ViewingSessionProperties viewingSessionProperties, string extension);
		/// <summary>
		/// The ref parameters let the implementation replace the caller's page number, page and
		/// file name variables in place.
		/// </summary>
		void MoveToNextIntermediateFile(Document redirectedDocument, ref int pageNumber, ref Page page, ref string intermediateFileName,
			ViewingSessionProperties viewingSessionProperties, string extension);
	}
}

namespace Service.Domain
{
	/// <summary>
	/// QueryString is 0 and is therefore the default value.
	/// </summary>
	public enum Parts
	{
		QueryString,
		Headers,
		Body
	}
}

#endregion

#endregion RasterConversionService

#endregion ConversionServiceClientInterfaces

#endregion Domain
