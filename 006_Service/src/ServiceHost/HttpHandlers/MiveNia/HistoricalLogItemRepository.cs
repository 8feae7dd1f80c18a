/*
 * Keeps log items in an in-memory list shared by all callers and guarded by a single lock. Item
 * times are strings compared as text against thresholds formatted as round-trip UTC, so stored
 * times must use that same format for the comparisons to follow time order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq.Expressions;
using Service.Domain;

namespace ServiceHost.HttpHandlers.MiveNia
{
    public class HistoricalLogItemRepository : IHistoricalLogItemRepository
    {
        readonly object mutex = new object();

        readonly List<HistoricalLogItem> items = new List<HistoricalLogItem>();

        #region Public Methods
        public HistoricalLogItemRepository()
        { }

        public void Add(HistoricalLogItem logItem)
        {
            lock (mutex)
            {
                items.Add(logItem);
            }
        }

        public void DeleteOldLogItems(DateTime threshold)
        {
            var thresholdAsString = threshold.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

            lock (mutex)
            {
                // Only items strictly earlier than the threshold are removed; an item at exactly
                // the threshold stays.
                items.RemoveAll(candidate => candidate.time.CompareTo(thresholdAsString) < 0);
            }
        }

        public ReadOnlyCollection<HistoricalLogItem> ReadLogItems(DateTime startTime, DateTime endTime)
        {
            string startTimeAsString = startTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            string endTimeAsString = endTime.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

            lock (mutex)
            {
                // Both bounds are inclusive. FindAll copies the matches, so the returned read-only
                // list stays stable after the lock is released.
                return items.FindAll(candidate =>
                {
                    if (candidate.time.CompareTo(startTimeAsString) < 0)
                        return false; // Candidate is before startTime

                    if (candidate.time.CompareTo(endTimeAsString) > 0)
                        return false; // Candidate is after endTime

                    return true;
                }).AsReadOnly();
            }
        }
        #endregion Public Methods
    }
}
