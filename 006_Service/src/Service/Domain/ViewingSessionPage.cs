/*
 * Tracks named per-page signals, such as a page-failure marker, for a viewing session. A local set
 * guarded by a lock holds them, and when resources are not kept in RAM they are also kept in the
 * group state repository, keyed by document ID and page number. SetSignal and GetSignalState
 * consult the local set first and fall back to the repository, caching positive results.
 * WaitForSignal polls GetSignalState. SetFailed stores a JSON failure message and then raises the
 * failure signal, which ThrowIfFailed reads back.
 */
using Newtonsoft.Json;
using Ninject;
using MiveNia;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Service.Domain
{
    /// <summary>
    /// Encapsulates an individual page within a ViewingSession,
    /// providing methods for setting and reading page signals
    /// in both RAM and GroupState storage modes.
    /// </summary>
    internal class ViewingSessionPage
    {
        /// <summary>
        /// Prefix for the stored failure message; the caller's extension is appended, so each
        /// extension has its own message key.
        /// </summary>
        private const string pageFailedMessageName = "PageFailedMessage.";

        private const string pageFailedSignalName = "PageFailed.";

        private IApplicationConfig                       applicationConfig;
        private IGroupStateRepository                    groupStateRepository;
        private object                                   mutex      = new object();
        public  ViewingSession                           ViewingSession            { get; private set; }
        public  int                                      ZeroBasedPageNumber       { get; private set; }

        /// <summary>
        /// Local cache of signals seen or set. Names are only ever added. Every access happens
        /// under mutex.
        /// </summary>
        private HashSet<string>                          signals    = new HashSet<string>();

        public ViewingSessionPage(ViewingSession parent, int zeroBasedPageNumber, IApplicationConfig applicationConfig, IGroupStateRepository groupStateRepository)
        {
            this.ViewingSession       = parent;
            this.ZeroBasedPageNumber  = zeroBasedPageNumber;
            this.applicationConfig    = applicationConfig;
            this.groupStateRepository = groupStateRepository;
        }

        /// <summary>
        /// With countOfInitialPages = 5, pages 15 and above return true and page 14 returns false.
        /// </summary>
        public bool MayBeRetried()
        {
            int retryWithBatchSize = 10;

            var properties = this.ViewingSession.GetCreationProperties();

            if (this.ZeroBasedPageNumber >= properties.countOfInitialPages + retryWithBatchSize)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when this call is the one that set the signal. In RAM mode the local
        /// set is the only store.
        /// </summary>
        public bool SetSignal(string signalName)
        {
            lock (mutex)
            {
                if (signals.Contains(signalName))
                { 
                    return false; 
                }

                if (applicationConfig.ResourcesAreStoredInRam)
                {
                    signals.Add(signalName);
                    return true;
                }
            }

            // The repository call runs outside the lock, so other threads are not blocked on it.
            // When two callers race, the repository's result decides which one gets true.
            var page = new Page(this.ViewingSession.GetDocument().DocumentID, this.ZeroBasedPageNumber);

            var haveSetExportPropertyFirstTime = groupStateRepository.SignalProperty(page, signalName);

            lock (mutex)
            {
                if (!signals.Contains(signalName))
                {
                    signals.Add(signalName);
                }
            }

            return haveSetExportPropertyFirstTime;
        }

        /// <summary>
        /// Returns as soon as the signal is seen. Otherwise it throws TimeoutException once the
        /// budget runs out. checkForCancel may be null.
        /// </summary>
        public void WaitForSignal(string signalName, int timeoutMilliseconds, Action checkForCancel)
        {
            if (GetSignalState(signalName))
            {
                return;
            }

            // The timer starts only after the first check misses, so immediate hits are not timed.
            // The using block disposes it even when an exception is thrown.
            using (var exportPageTimer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                exportPageTimer.Begin("Time|ViewingSession|DelayForPropertyToSignal");

                // Polls every 50 ms. With a budget of 120 it checks at 120, 70 and 20, and after
                // the budget reaches -30 it throws. A budget of 0 or less throws right after the
                // initial check.
                while (timeoutMilliseconds > 0)
                {
                    if (GetSignalState(signalName))
                    {
                        return;
                    }

                    checkForCancel?.Invoke();

                    int sleepInterval = 50;
                    Thread.Sleep(sleepInterval);

                    timeoutMilliseconds -= sleepInterval;
                }

                throw new TimeoutException("Timeout error, waiting for signal '" + signalName + "'");
            }
        }

        /// <summary>
        /// In RAM mode the local set is authoritative. Otherwise a miss queries the repository
        /// again on every call, because only positive results are cached.
        /// </summary>
        public bool GetSignalState(string signalName)
        {
            bool isSignaled;

            lock (mutex)
            {
                isSignaled = this.signals.Contains(signalName);

                if (isSignaled)
                {
                    return isSignaled;
                }

                if (applicationConfig.ResourcesAreStoredInRam)
                {
                    return false;
                }
            }

            var page = new Page(this.ViewingSession.GetDocument().DocumentID, this.ZeroBasedPageNumber);

            isSignaled = this.groupStateRepository.PropertyIsSignaled(page, signalName);

            if (isSignaled)
            {
                lock (mutex)
                {
                    if (!this.signals.Contains(signalName))
                    {
                        this.signals.Add(signalName);
                    }
                }
            }

            return isSignaled;
        }

        /// <summary>
        /// Returns normally unless the failure signal for this extension is set.
        /// </summary>
        public void ThrowIfFailed(string desiredExtension)
        {
            if (GetSignalState(pageFailedSignalName + desiredExtension))
            {
                ViewingSession.ReportError("PageFailedFromCache", 10);

                var page = new Page(this.ViewingSession.GetDocument().DocumentID, this.ZeroBasedPageNumber);

                var jsonMessage = this.groupStateRepository.ReadString(page, pageFailedMessageName + desiredExtension, 0, null);

                // If the message is missing, empty or deserializes to null, the parameterless
                // EndUserException below is thrown instead.
                if (false == string.IsNullOrEmpty(jsonMessage))
                {
                    var message = JsonConvert.DeserializeObject<PageFailedMessage>(jsonMessage);

                    if (null != message)
                    {
                        throw new EndUserException(message.endUserMessage, message.httpStatus, message.drarivanErrorNumber);
                    }
                }

                throw new EndUserException();
            }
        }

        /// <summary>
        /// The message is written before the signal is raised, so a reader that sees the signal can
        /// find it. It goes to the repository even in RAM mode, where ThrowIfFailed also reads it.
        /// </summary>
        internal void SetFailed(string desiredExtension, PageFailedMessage message)
        {
            var serializedMessage = JsonConvert.SerializeObject(message);

            var page = new Page(this.ViewingSession.GetDocument().DocumentID, this.ZeroBasedPageNumber);

            this.groupStateRepository.WriteStringIfNull(page, pageFailedMessageName + desiredExtension, serializedMessage);

            this.SetSignal(pageFailedSignalName + desiredExtension);
        }
    }
}
