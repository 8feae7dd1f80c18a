/*
 * Tracks in-flight statistics timers in three sets under one lock. A task enters the secondary set
 * when it starts, MarkTaskAsExternal or MarkTaskAsInternal moves it to the external or internal
 * set, and TaskHasEnded removes it from whichever set holds it. Membership follows the timer's own
 * equality and hashing.
 */
using NLog;
using System.Collections.Generic;

internal class TaskRepository : ITaskRepository
{
    private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

    private object mutex = new object();
    private HashSet<IStatisticsTimer> externalTasks = new HashSet<IStatisticsTimer>();
    private HashSet<IStatisticsTimer> internalTasks = new HashSet<IStatisticsTimer>();
    private HashSet<IStatisticsTimer> secondaryTasks = new HashSet<IStatisticsTimer>();

    public TaskRepository()
    {
    }

    public void TaskHasStarted(IStatisticsTimer task)
    {
        lock (mutex)
        {
            secondaryTasks.Add(task);
        }
    }

    public void TaskHasEnded(IStatisticsTimer task)
    {
        lock (mutex)
        {
            // Checks all three sets, so it works whether or not the task was ever marked.
            if (externalTasks.Contains(task))
            {
                externalTasks.Remove(task);
            }
            if (internalTasks.Contains(task))
            {
                internalTasks.Remove(task);
            }
            if (secondaryTasks.Contains(task))
            {
                secondaryTasks.Remove(task);
            }
        }
    }

    public void MarkTaskAsExternal(IStatisticsTimer task)
    {
        lock (mutex)
        {
            // Adds to the external set even for a task that TaskHasStarted never saw.
            secondaryTasks.Remove(task);
            externalTasks.Add(task);
        }

        // Logged after the lock is released, so logging does not hold up other threads.
        logger.Info("{0}({1})", task.TaskName, task.TaskParameters);
    }

    public void MarkTaskAsInternal(IStatisticsTimer task)
    {
        lock (mutex)
        {
            secondaryTasks.Remove(task);
            internalTasks.Add(task);
        }
    }
}
