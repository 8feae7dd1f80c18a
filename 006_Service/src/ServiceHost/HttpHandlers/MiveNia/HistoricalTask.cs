/*
 * Record of a past task: ID, name, parameters, start time as a string, and a numeric duration.
 */
namespace ServiceHost.HttpHandlers.MiveNia
{
    public class HistoricalTask
    {
        public string id;
        public string name;
        public string parameters;
        public string startTime;
        public double duration;
    }
}
