/*
 * Declares a scale that reports weighings to subscribers through an event instead of being asked.
 */
using System;

namespace Elwig.Helpers.Weighing;

public interface IEventScale : IScale, IDisposable {

    /// <summary>
    /// This nested delegate hides System.EventHandler&lt;T&gt; within the interface, so the event
    /// below uses it.
    /// </summary>
    public delegate void EventHandler<TEventArgs>(object sender, TEventArgs args);
    event EventHandler<WeighingEventArgs> WeighingEvent;

}
