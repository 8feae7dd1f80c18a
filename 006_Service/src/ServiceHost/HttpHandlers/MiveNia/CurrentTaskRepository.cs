/*
 * Keeps a thread-shared table of running tasks, keyed by their timer, and moves each finished task
 * into the historical repository. Add gives each entry a sequential id and a UTC start time.
 * Remove turns the entry into a HistoricalTask with its elapsed time before dropping it.
 * ReadAllTasks takes a snapshot of the table and reports how long each task has been running. The
 * dictionary and the id counter are shared state, and they are read or changed only while holding
 * mutex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using NLog;

namespace ServiceHost.HttpHandlers.MiveNia
{
    class CurrentTaskRepository : ICurrentTaskRepository
    {
        static Logger logger = LogManager.GetCurrentClassLogger();

        readonly IHistoricalTaskRepository historicalTaskRepository;
        /// <summary>
        /// Next id to hand out, starting at 0. It is read and incremented only under mutex, so two
        /// concurrent Adds never get the same id.
        /// </summary>
        int taskIdSequenceNumber;
        object mutex = new Object();
        /// <summary>
        /// Keyed by timer instance. Adding the same timer twice makes Dictionary.Add throw.
        /// </summary>
        Dictionary<IStatisticsTimer, CurrentTaskData> items =
            new Dictionary<IStatisticsTimer, CurrentTaskData>();

        public CurrentTaskRepository(IHistoricalTaskRepository historicalTaskRepository)
        {
            this.historicalTaskRepository = historicalTaskRepository;
        }

        public void Add(IStatisticsTimer statisticsTimer)
        {
            CurrentTaskData currentTaskData = new CurrentTaskData();
            currentTaskData.name = statisticsTimer.TaskName;
            currentTaskData.parameters = statisticsTimer.TaskParameters;
            currentTaskData.startTime = DateTime.UtcNow;

            lock (mutex)
            {
                currentTaskData.id = taskIdSequenceNumber.ToString();
                taskIdSequenceNumber += 1;
                items.Add(statisticsTimer, currentTaskData);
            }
        }

        public void Remove(IStatisticsTimer statisticsTimer)
        {
            lock (mutex)
            {
                CurrentTaskData currentTask;
                // An unknown timer leaves currentTask null, so nothing goes to history and the
                // Remove below logs an error.
                items.TryGetValue(statisticsTimer, out currentTask);
                if (currentTask != null)
                {
                    HistoricalTask historicalTask = new HistoricalTask();
                    historicalTask.id = currentTask.id;
                    historicalTask.name = currentTask.name;
                    historicalTask.parameters = currentTask.parameters;
                    // The "o" round-trip ISO 8601 format keeps the UTC kind and full precision in
                    // the text.
                    historicalTask.startTime = currentTask.startTime.ToString("o", CultureInfo.InvariantCulture);
                    // Fractional seconds, so a task that ran 1500 ms gives 1.5.
                    historicalTask.duration = (DateTime.UtcNow - currentTask.startTime).TotalSeconds;
                    
                    // This runs while mutex is still held, so the historical repository's Add
                    // executes inside this lock.
                    historicalTaskRepository.Add(historicalTask);
                }
                
                if (items.Remove(statisticsTimer) == false)
                {
                    logger.Error("Unable to remove a current task");
                }
            }
        }

        public IEnumerable<CurrentTask> ReadAllTasks()
        {
            CurrentTaskData[] itemsCopy = null;
            lock (mutex)
            {
                // The values are copied under the lock so the loop below runs without holding it.
                // The copied array still refers to the same CurrentTaskData objects.
                itemsCopy = items.Values.ToArray();
            }
            
            // One timestamp for all entries, so every duration is measured against the same
            // instant.
            DateTime now = DateTime.UtcNow;

            CurrentTask[] result = new CurrentTask[itemsCopy.Length];
            for (int itemIndex = 0; itemIndex < itemsCopy.Length; itemIndex ++)
            {
                CurrentTaskData source = itemsCopy[itemIndex];
                CurrentTask target = new CurrentTask();
                result[itemIndex] = target;
                target.id = source.id;
                target.name = source.name;
                target.parameters = source.parameters;
                target.duration = (now - source.startTime).TotalSeconds;
            }
            
            return result;
        }
    }
}
