using System;

namespace Service.Domain.ConversionTasks
{
    // A task that produces data for its subscribers.
    interface IObservableTask<T> : IObservable<T>, ITask
    {
    }

    // A task that consumes the data of the task it subscribes to.
    interface IObserverTask<T> : IObserver<T>, ITask
    {
    }

    // A task that consumes U and produces T.
    interface IConversionTask<T, U> : IObservable<T>, IObserver<U>, ITask
    {
    }
}
