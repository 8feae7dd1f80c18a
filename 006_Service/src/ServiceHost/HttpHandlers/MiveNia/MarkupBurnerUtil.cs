/*
 * Chooses the markup burner for a session. When restriction properties disable burners, the
 * kernel's "Canned" binding is used; otherwise, including when there are no restriction
 * properties, the "Backend" binding is used.
 */
using Ninject;
using Service.Domain;

namespace ServiceHost.HttpHandlers.MiveNia
{
	internal class MarkupBurnerUtil
	{
		internal static IMarkupBurnerService GetMarkupBurnerServiceForViewingSession(ViewingSession viewingSession)
		{
			var restrictionProperties = viewingSession.GetRestrictionProperties();
			var markupBurnerType = restrictionProperties != null && restrictionProperties.markupBurnersDisabled ? "Canned" : "Backend";

			return PccHandler.Kernel.Get<IMarkupBurnerService>(markupBurnerType);
		}
	}
}
