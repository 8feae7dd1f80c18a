using System;
using MiveNia;
#pragma warning disable CS1998
namespace Service.Domain.ConversionTasks
{

    // T is the output type, as in IObservable<T>
    // U is the input type, as in IObserver<U>
    internal abstract class AbstractConversionTask<T, U> : IConversionTask<T, U>, IObservable<T>, IObserver<U>, ITask
    {
        /// <summary>
        /// Holds the subscribers to this task's output. Subscribe, Update and EndTransmission all
        /// hand off to it, so derived classes publish only through these three methods.
        /// </summary>
        readonly TaskProvider<T> taskObservers = new TaskProvider<T>();

        protected AbstractConversionTask()
        {
        }

        // This method is in IObservable.
        public IDisposable Subscribe(IObserver<T> observer)
        {
            return taskObservers.Subscribe(observer);
        }

        public void Update(T data)
        {
            taskObservers.Update(data);
        }

        public void EndTransmission()
        {
            taskObservers.EndTransmission();
        }

        // End IObservable interface implementation.

        // IObserver<U> implementation.
        public abstract void Start(ViewingSession viewingSession, string sessionDistinguisher, string conversionGroupName, ConversionOptions options);
        /// <summary>
        /// Input arrives through these IObserver&lt;U&gt; members, and each derived class
        /// implements them.
        /// </summary>
        public abstract void OnNext(U value);
        public abstract void OnError(Exception error);
        public abstract void OnCompleted();
    }
}
