/*
 * Gives derived tasks their observer plumbing: Subscribe, Update and EndTransmission all forward
 * to one private TaskProvider, so a subclass only implements Start and calls Update and
 * EndTransmission to publish its results.
 */
using System;

namespace Service.Domain.ConversionTasks
{
    /// <summary>
    /// Encapsulates basic transmission functionality so the implemnent can focus on logic.
    /// </summary>
    internal abstract class AbstractObservableTask<T> : IObservableTask<T>
    {
        /// <summary>
        /// One provider per task instance, shared by every subscriber.
        /// </summary>
        private readonly TaskProvider<T> taskObservers = new TaskProvider<T>();

        public IDisposable Subscribe(IObserver<T> observer)
        {
            return this.taskObservers.Subscribe(observer);
        }

        public abstract void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options);

        public void Update(T data)
        {
            this.taskObservers.Update(data);
        }

        public void EndTransmission()
        {
            this.taskObservers.EndTransmission();
        }
    }
}
