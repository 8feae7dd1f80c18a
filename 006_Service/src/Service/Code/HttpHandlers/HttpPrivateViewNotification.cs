/*
 * Request parameter object for view notifications; it carries only the viewer value, as a settable
 * string.
 */
using MySystem.Web;
using NLog;
using Service.Domain;
using Ninject.Parameters;
using CommonCode;

namespace Service.Code.HttpHandlers
{
	public class ViewNotificationParameters
	{
		public ViewNotificationParameters()
		{
		}

		public string viewer { get; set; }
			
	}
}
