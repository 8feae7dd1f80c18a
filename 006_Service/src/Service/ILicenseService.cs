/*
 * Declares licence checks: overall validity, SharePoint licensing and individual licensed
 * features.
 */
namespace Service
{
	interface ILicenseService
	{
		bool IsFeatureLicensed(LicenseFeature feature);
		bool IsSharepointLicense();
		bool VerifyLicenseIsValid(bool useDeepCheck = false);
	}
}
