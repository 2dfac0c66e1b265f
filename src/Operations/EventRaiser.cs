/*
 * Extension methods that invoke an event handler only when it has subscribers, wrapping a raw
 * value in EventArgs<T> where the handler expects it. Because the handler arrives as a parameter,
 * the null check and the call see the same delegate even if the event changes in between.
 */
using System;

namespace Manager.Operations
{
    public static class EventRaiser
    {
        public static void Raise(this EventHandler handler, object sender)
        {
            if (handler != null)
                handler(sender, EventArgs.Empty);
        }

        public static void Raise<T>(this EventHandler<EventArgs<T>> handler, object sender, T value)
        {
            if (handler != null)
                handler(sender, new EventArgs<T>(value));
        }

        public static void Raise<T>(this EventHandler<T> handler, object sender, T value) where T : EventArgs
        {
            if (handler != null)
                handler(sender, value);
        }

        /// <summary>
        /// An already built EventArgs&lt;T&gt; is handed on as is rather than wrapped a second
        /// time.
        /// </summary>
        public static void Raise<T>(this EventHandler<EventArgs<T>> handler, object sender, EventArgs<T> value)
        {
            if (handler != null)
                handler(sender, value);
        }
    }
}
