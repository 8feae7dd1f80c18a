/*
 * Sends NLog events at Error level or above, from all loggers, to a historical log repository.
 * Install resolves the repository from PccHandler.Kernel, registers this target and a catch-all
 * rule on the current configuration, then assigns the configuration back so NLog applies the
 * change. Write then turns each event into a HistoricalLogItem and adds it to the repository.
 */
using Ninject;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.Globalization;

namespace ServiceHost.HttpHandlers.MiveNia
{
    [Target("NLogHistoricalLogItemTarget")]
    public class NLogHistoricalLogItemTarget : Target
    {
        private readonly IHistoricalLogItemRepository historicalLogItemRepository;

        public static void Install()
        {
            IHistoricalLogItemRepository historicalLogItemRepository = PccHandler.Kernel.Get<IHistoricalLogItemRepository>();
            var targetWrapper = new NLogHistoricalLogItemTarget(historicalLogItemRepository);

            // Install expects NLog.LogManager.Configuration to already exist; the target and rule
            // are added to it rather than replacing it.
            var config = NLog.LogManager.Configuration;
            config.AddTarget("NLogHistoricalLogItemTarget", targetWrapper);

            var rule = new LoggingRule("*", LogLevel.Error, targetWrapper);
            config.LoggingRules.Add(rule);
            NLog.LogManager.Configuration = config;
        }

        public NLogHistoricalLogItemTarget(IHistoricalLogItemRepository historicalLogItemRepository)
        {
            this.historicalLogItemRepository = historicalLogItemRepository;
        }

        protected override void Write(LogEventInfo logEvent)
        {
            HistoricalLogItem historicalLogItem = new HistoricalLogItem();
            // Stored as round-trip UTC text, whatever time zone the event's own timestamp used.
            historicalLogItem.time = logEvent.TimeStamp.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            historicalLogItem.level = logEvent.Level.Name;
            historicalLogItem.message = logEvent.FormattedMessage;
            if (logEvent.Exception != null)
            {
                // Only the exception's type name and message are kept, e.g.
                // "InvalidOperationException: bad state", with no stack trace; without an
                // exception the field is left unset.
                historicalLogItem.exception = logEvent.Exception.GetType().Name + ": " + logEvent.Exception.Message;
            }
            historicalLogItemRepository.Add(historicalLogItem);
        }
    }
}
