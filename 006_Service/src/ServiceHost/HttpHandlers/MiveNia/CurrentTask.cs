/*
 * Two shapes for a running task: one carries a numeric duration, the other a DateTime start time.
 */
namespace ServiceHost.HttpHandlers.MiveNia
{
    public class CurrentTask
    {
        public string id;
        public string name;
        public string parameters;
        public double duration;
    }

    public class CurrentTaskData
    {
        public string id;
        public string name;
        public string parameters;
        public System.DateTime startTime;
    }
}
