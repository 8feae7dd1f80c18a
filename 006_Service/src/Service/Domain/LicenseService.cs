/*
 * Tracks licence state, refreshed by a background task that asks a licence service for client
 * viewer attributes. The status, the older-style attributes and the newer attributes are shared
 * fields guarded by one lock and replaced together in UpdateLicenseStatus. VerifyLicenseIsValid
 * starts a refresh on a deep check or while the status is still "none", marking it "pending" and
 * answering true at once. Otherwise only "licensed" or "pending" count as valid.
 * IsSharepointLicense and IsFeatureLicensed read only stored results, so they report nothing
 * licensed until a refresh has finished.
 */
using MiveNia;
using CommonCode;
using NLog;
using System.Security.Cryptography;

namespace Service.Domain
{
	class LicenseService : ILicenseService
	{
		private static Logger logger = LogManager.GetCurrentClassLogger();
		private readonly IApplicationConfig applicationConfig;
		private readonly IPccLicenseService pccLicenseService;
		private LicenseAttributes licenseAttributes = null;
		private EvoLicenseAttributes evoLicenseAttributes = null;
		/// <summary>
		/// Sent with every licence request.
		/// </summary>
		private readonly int productCode = 24;
		private readonly byte[] baseKey =  new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};
		/// <summary>
		/// Set in the constructor to the major and minor parts of this assembly's version.
		/// </summary>
		private string pccisVersion = string.Empty;
		/// <summary>
		/// Written values are "none", "pending", "licensed", "not licensed" and "error".
		/// </summary>
		private string status = "none";
		private object mutex = new object ();

		public LicenseService(IApplicationConfig applicationConfig, IPccLicenseService pccLicenseService)
		{
			this.applicationConfig = applicationConfig;
			this.pccLicenseService = pccLicenseService;
			this.pccisVersion = this.GetType().Assembly.GetName().Version.ToString(2);
		}

		public bool VerifyLicenseIsValid(bool useDeepCheck = false)
		{	
			// This local shadows the field; the value is read under the lock.
			var status = GetLicenseStatus();
			if (useDeepCheck || status == "none")
			{
				// use background task for server status refresh
				this.BackgroundLicenseStatusUpdate();
				// The caller is answered at once while the refresh runs on another thread.
				return true;
			}
			return (status == "licensed" || status == "pending");
		}

		public bool IsSharepointLicense()
		{
			// 2414 is the code the background update adds when the SharePoint-restricted flag is
			// set.
			return (GetLicenseStatus() == "licensed" && ModuleIsAvailable(GetLicenseAttributes().f, 2414));
		}

		public bool IsFeatureLicensed(LicenseFeature feature){

			bool result = false;
			lock (this.mutex) {
				if(this.evoLicenseAttributes != null){
					// Any feature not listed here leaves the result false.
					switch(feature){
						case LicenseFeature.Core:
							result = this.evoLicenseAttributes.data.prizmDocEnabled;
							break;
						case LicenseFeature.FormExtraction:
							result = this.evoLicenseAttributes.data.prizmDocFormExtractionEnabled;
							break;						
						case LicenseFeature.MsOfficeConversion:
							result = this.evoLicenseAttributes.data.prizmDocMSOCSConversionEnabled;
							break;
						case LicenseFeature.SharePoint:
							result = this.evoLicenseAttributes.data.prizmDocSharePointRestricted;
							break;
					}
				}
				return result;
			}
		}	

		private void BackgroundLicenseStatusUpdate()
		{
			// Setting "pending" first means later non-deep checks see a valid state and start no
			// further refresh.
			UpdateLicenseStatus("pending", null);
			
			// The logging identifiers are captured on the calling thread so the task's log entries
			// can be tied to their parent.
			var parentGid = NlogExtensions.GetGid();
			var parentTaskId = NlogExtensions.GetTaskId();

			var task = new System.Threading.Tasks.Task(() =>
				{
					ApiV1.InitializeGlobalTimers();

					try
					{
						logger.BeginTask(LogLevel.Info, "Background License status check", parentTaskId, 0,
							null, parentGid, null, null, 0);

						// Each request gets a fresh random parameter.
						var ivParameter = CreateIvParameter();

						var r_context = pccLicenseService.RequestClientViewerLicense(pccisVersion, ivParameter, productCode);

						var evo = Newtonsoft.Json.JsonConvert.DeserializeObject<EvoLicenseAttributes>(r_context);

						var features = new System.Collections.Generic.List<int>();

						var v4 = new LicenseAttributes();

						var status = "not licensed";

						// An invalid response keeps the status "not licensed" with an empty
						// feature list.
						if (evo.data.isValid)
						{
							if (evo.data.prizmDocEnabled)
							{
								features.Add(2401);
							}

							if (evo.data.prizmDocSharePointRestricted)
							{
								features.Add( 2414);
							}

							v4.l = "ok";
							v4.f = features.ToArray();

							// A valid response without the core flag stays "not licensed", even
							// though v4 may list the SharePoint feature.
							if (evo.data.prizmDocEnabled)
							{
								status = "licensed";
							}
						}
						UpdateLicenseStatus(status, v4, evo);
						logger.Info("Background License status check: {0}", this.status);
					}
					catch (System.Exception ex)
					{
						logger.Error(ex, "Failed to get license information from License Server");
						UpdateLicenseStatus("error", null);
					}
					// EndTask runs on both the success and the failure path.
					logger.EndTask();
				});
			task.Start();

		}

		private bool ModuleIsAvailable(int[] modules, int module)
		{
			foreach (var m in modules)
			{
				if (m == module)
				{
					return true;
				}
			}
			return false;
		}

		private void UpdateLicenseStatus(string status, LicenseAttributes licenseAttributes, EvoLicenseAttributes evoLicenseAttributes = null)
		{
			lock (this.mutex)
			{
				this.status = status;
				this.licenseAttributes = licenseAttributes;
				this.evoLicenseAttributes = evoLicenseAttributes;
			}
		}

		private string GetLicenseStatus()
		{
			lock (this.mutex)
			{
				return this.status;
			}
		}

		private LicenseAttributes GetLicenseAttributes()
		{
			lock (mutex)
			{
				return licenseAttributes;
			}
		}

		/// <summary>
		/// Builds four random integers in the range [10000000, int.MaxValue) as uppercase hex
		/// joined by '-'. For example, 10000000 becomes "989680", so each part is 6 to 8 digits.
		/// </summary>
		private string CreateIvParameter()
		{
			var vScramble = new [] {
				RandomNumberGenerator.GetInt32(10000000, int.MaxValue),
				RandomNumberGenerator.GetInt32(10000000, int.MaxValue),
				RandomNumberGenerator.GetInt32(10000000, int.MaxValue),
				RandomNumberGenerator.GetInt32(10000000, int.MaxValue),
			};

			var ivParameter = string.Empty;
			for (var i = 0; i < vScramble.Length; i++)
			{
				if (i > 0)
				{
					ivParameter += "-";
				}
				ivParameter += vScramble[i].ToString("X");
			}

			return ivParameter;
		}

		private void ParseIvParameter(string ivParameter, out byte[] iv, out byte[] key)
		{
			iv = new byte[16];
			key = new byte[16];
			if (ivParameter == null)
			{
				return;
			}

			var splitted = ivParameter.Split('-');
			if (splitted == null || splitted.Length != 4)
			{
				return;
			}

			var newSplittedValues = "";
			for (var i = 0; i < 4; i++)
			{
				var value = splitted[i];
				if (value == null || value.Length == 0 || value.Length > 8)
				{
					return;
				}

				newSplittedValues += AddPaddingZeros(value);
			}

			//parse iv and key values
			for (var i = 0; i < 16; i++)
			{
				var i2 = 2 * i;
				var str2Parse = newSplittedValues.Substring(i2, 2);
				try
				{
					iv[i] = (byte) System.Convert.ToInt32(str2Parse, 16);
					key[i] = (byte) (this.baseKey[i] + iv[i]);
				}
				catch (System.Exception)
				{
					break;
				}
			}
		}

		private string AddPaddingZeros(string s)
		{
			if (s.Length == 8)
			{
				return s;
			}

			var result = "0000000" + s;
			return result.Substring(result.Length - 8);
		}

		/// <summary>
		/// Passes the input straight to the licence service.
		/// </summary>
		public void ReportData(string input)
		{
			pccLicenseService.ReportData(input);
		}
	}
}
