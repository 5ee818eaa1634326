using System;

namespace Elwig.Helpers.Weighing;

public interface IEventScale : IScale, IDisposable {

    /// <summary>
    /// The nested delegate's type parameter shadows the name WeighingEventArgs.
    /// </summary>
    public delegate void EventHandler<WeighingEventArgs>(object sender, WeighingEventArgs args);
    event EventHandler<WeighingEventArgs> WeighingEvent;

}
