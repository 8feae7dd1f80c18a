/*
 * PdfProcessingServiceInfo polls a PDF processing service for its status and version and caches
 * both under a lock, so other threads can read them. RefreshStatus does the blocking network call
 * and writes results only through SetStatus and SetServerProperties. GetStatus copies those cached
 * values into an instance-info object. The status reads "unknown" until the first refresh. The
 * version is copied only after a refresh has succeeded. PccisInfo and PccisInstanceInfo are plain
 * data holders: an overall status plus a list of per-instance records.
 */
using Service.Infrastructure;
using CommonCode;
using MiveNia;
using ServiceHost.HttpHandlers;
using System;
using System.Collections.Generic;

namespace Service.Domain
{
    public class PccisInfo
    {
        public string serviceStatus;
        /// <summary>
        /// The list starts empty rather than null, so callers can add instances straight after
        /// construction.
        /// </summary>
        public List<PccisInstanceInfo> instances = new List<PccisInstanceInfo>();
    }

    public class PccisInstanceInfo
    {
        public string serviceStatus;
        public string pccisVersion;
        public string runtimeVersion;
        public string operatingSystem;
        public string startTime;
        public string instanceId;
    }

    internal class PdfProcessingServiceInfo : IPdfProcessingServiceInfo
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly object mutex = new object();
        private readonly MiveNia.IPccPdfProcessingService pccPdfProcessingService;

        /// <summary>
        /// Set to true only by a successful refresh and never reset, so the last known version
        /// keeps being reported after the service later becomes unavailable or errors.
        /// </summary>
        private bool propertiesAreKnown = false;
        /// <summary>
        /// Takes one of "unknown" (before any refresh), "unavailable", "error" or "running".
        /// </summary>
        private string pdfProcessingServiceStatus = "unknown";
        private string pdfProcessingServiceVersionNumber;

        public PdfProcessingServiceInfo(MiveNia.IPccPdfProcessingService pccPdfProcessingService)
        {
            this.pccPdfProcessingService = pccPdfProcessingService;
        }

        /// <summary>
        /// The lock is taken only inside the setters, never around the network call, so GetStatus
        /// callers do not wait on a slow or hanging request.
        /// </summary>
        public void RefreshStatus()
        {
            string serviceResponse;
            try
            {
                serviceResponse = pccPdfProcessingService.RequestServerStatus();
            }
            catch (System.Net.WebException e)
            {
                // Only a socket error with this code under a WebException maps to "unavailable";
                // every other WebException, and any other exception type, maps to "error" and
                // leaves the version untouched.
                if (e.InnerException is System.Net.Sockets.SocketException socketException && socketException.ErrorCode == 10061)
                {
                    // Connection refused: Nothing is listening on the despired socket.
                    SetStatus("unavailable");

                    // While this might be a valid situation, we don't expect to see it.
                    // If PCCIS is running, we expect PdfProcessingService to be running as well.
                }
                else
                {
                    SetStatus("error");
                }

                return;
            }
            catch (Exception)
            {
                SetStatus("error");
                return;
            }

            var infoObject = Newtonsoft.Json.JsonConvert.DeserializeObject<MiveNia.PdfProcessingInfoResponse>(serviceResponse);
            // Status and version are written under separate locks, so a reader can briefly see
            // "running" alongside the previous version.
            SetStatus("running");
            SetServerProperties(infoObject.data.pdfcsVersion);
        }

        /// <summary>
        /// Leaves pdfProcessingServiceVersion as the caller set it until some refresh has
        /// succeeded.
        /// </summary>
        public void GetStatus(ServiceHost.HttpHandlers.MiveNia.PccisInstanceInfoInternal instanceInfo)
        {
            lock (mutex)
            {
                instanceInfo.pdfProcessingServiceStatus = pdfProcessingServiceStatus;
                if (propertiesAreKnown)
                {
                    instanceInfo.pdfProcessingServiceVersion = pdfProcessingServiceVersionNumber;
                }
            }
        }

        private void SetStatus(string status)
        {
            lock (mutex)
            {
                pdfProcessingServiceStatus = status;
            }
        }

        private void SetServerProperties(string versionNumber)
        {
            lock (mutex)
            {
                pdfProcessingServiceVersionNumber = versionNumber;
                propertiesAreKnown = true;
            }
        }
    }
}
