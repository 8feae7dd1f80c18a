/*
 * Holds task history in memory behind a single lock, which add, prune and range read all take.
 * Each task is placed in time by its startTime string, compared as text against round-trip UTC
 * strings, so startTime must use that format for the ordering to hold.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using NLog;
using Service.Domain;

namespace ServiceHost.HttpHandlers.MiveNia
{
    public class HistoricalTaskRepository : IHistoricalTaskRepository
    {
        readonly object mutex = new object();

        readonly List<HistoricalTask> items = new List<HistoricalTask>();

        static NLog.Logger logger = LogManager.GetCurrentClassLogger();

        #region Public Methods
        public HistoricalTaskRepository()
        { }

        public void Add(HistoricalTask item)
        {
            lock (mutex)
            {
                items.Add(item);
            }
        }

        public void DeleteOldItems(DateTime threshold)
        {
            var thresholdAsString = threshold.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

            lock (mutex)
            {
                // Only tasks that started strictly before the threshold are removed; one that
                // started exactly at it is kept.
                items.RemoveAll(candidate => candidate.startTime.CompareTo(thresholdAsString) < 0);
            }
        }

        public ReadOnlyCollection<HistoricalTask> ReadItems(DateTime startTime, DateTime endTime)
        {
            string startTimeAsString = startTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            string endTimeAsString = endTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

            lock (mutex)
            {
                // Selects tasks whose start falls between the bounds, both inclusive; FindAll
                // returns a new list, so callers can read it after the lock is released.
                return items.FindAll(candidate =>
                {
                    if (candidate.startTime.CompareTo(startTimeAsString) < 0)
                        return false; // Candidate is before startTime

                    if (candidate.startTime.CompareTo(endTimeAsString) > 0)
                        return false; // Candidate is after endTime

                    return true;
                }).AsReadOnly();
            }
        }
        #endregion Public Methods
    }
}
