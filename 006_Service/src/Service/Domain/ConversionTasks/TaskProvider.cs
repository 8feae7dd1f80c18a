/*
 * Implements IObservable<T> over a dictionary that maps each observer to the unsubscriber returned
 * for it. Update pushes a value to every current observer. EndTransmission completes and removes
 * all of them. Disposing a returned unsubscriber removes just its observer from the same shared
 * dictionary.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Service.Domain.ConversionTasks
{
    internal class TaskProvider<T> : IObservable<T>
    {
        /// <summary>
        /// The value for each key lets a repeated Subscribe return the unsubscriber already handed
        /// out.
        /// </summary>
        private Dictionary<IObserver<T>, IDisposable> observers;

        public TaskProvider()
        {
            observers = new Dictionary<IObserver<T>, IDisposable>();
        }

        public IDisposable Subscribe(IObserver<T> observer) // Subscribe to receive notifications.
        {
            IDisposable unsubscriber = null;
            // Subscribing the same observer twice returns the existing unsubscriber, so it still
            // gets one notification per Update.
            if (!observers.ContainsKey(observer))
            {
                unsubscriber = new Unsubscriber(observers, observer);
                observers.Add(observer, unsubscriber);
            }
            else
            {
                unsubscriber = observers[observer];
            }

            return unsubscriber;
        }

        public void Update(T data)
        {
            foreach (var val in observers.Keys)
            {
                // A null value is delivered as OnError with a plain Exception instead of OnNext;
                // the observers shown in this document ignore OnError.
                if (data == null)
                    val.OnError(new Exception());
                else
                    val.OnNext(data);
            }
        }

        public void EndTransmission()
        {
            // Iterates over a snapshot because Dispose removes entries from the live dictionary;
            // the ContainsKey check skips observers removed in the meantime.
            foreach (var observer in observers.Keys.ToArray())
            {
                if (observers.ContainsKey(observer))
                {
                    observer.OnCompleted();
                    observers[observer].Dispose();
                }
            }

            // After this, Update reaches no one until observers subscribe again.
            observers.Clear();
        }

        private class Unsubscriber : IDisposable
        {
            private Dictionary<IObserver<T>, IDisposable> _observers;
            private IObserver<T> _observer;

            public Unsubscriber(Dictionary<IObserver<T>, IDisposable> observers, IObserver<T> observer)
            {
                this._observers = observers;
                this._observer = observer;
            }

            public void Dispose()
            {
                // Safe to call twice or after EndTransmission; it removes only if the observer is
                // still present.
                if (_observer != null && _observers.ContainsKey(_observer))
                    _observers.Remove(_observer);
            }
        }
    }
}
