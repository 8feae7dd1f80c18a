/*
 * Holds the latest heartbeat of a single instance. WriteHeartbeat replaces the stored info with
 * the caller's object, keeps the start time from the first heartbeat and stamps lastHeartbeat with
 * the current UTC time, all under mutex. Read returns a one-element sequence holding the stored
 * object.
 */
using System;
using System.Collections.Generic;

namespace ServiceHost.HttpHandlers.MiveNia
{
    class PccisInfoRepository : IPccisInfoRepository
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private PccisInstanceInfoInternal instanceInfo;
        private Object mutex = new Object();

        public PccisInfoRepository()
        {
        }

        /// <summary>
        /// The caller's object is modified and kept as the stored info, not copied; one UtcNow
        /// value serves as both start time and heartbeat time on the first call.
        /// </summary>
        public void WriteHeartbeat(PccisInstanceInfoInternal instanceInfo)
        {
            DateTime now = System.DateTime.UtcNow;

            lock (mutex)
            {
                if (this.instanceInfo == null)
                {
                    // This is the first heartbeat -> this.startTime is empty
                    instanceInfo.startTime = now;
                }
                else
                {
                    // Not first heartbeat -> restore saved startTime
                    instanceInfo.startTime = this.instanceInfo.startTime;
                }
                this.instanceInfo = instanceInfo;
                this.instanceInfo.lastHeartbeat = now;
            }
        }

        public IEnumerable<PccisInstanceInfoInternal> Read()
        {
            // Before any heartbeat has arrived, the single element is null.
            PccisInstanceInfoInternal[] returnValue = new PccisInstanceInfoInternal[1];

            lock (mutex)
            {
                returnValue[0] = instanceInfo; // This is just a reference
            }

            return returnValue;
        }
    }
}
