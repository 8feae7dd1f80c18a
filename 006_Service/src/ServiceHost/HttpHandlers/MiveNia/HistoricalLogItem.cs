/*
 * One log entry, with its time, level, message and exception all held as strings.
 */
namespace ServiceHost.HttpHandlers.MiveNia
{
    public class HistoricalLogItem
    {
        public string time;
        public string level;
        public string message;
        public string exception;
    }
}
