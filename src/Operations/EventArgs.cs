/*
 * Wraps one value of any type as event data, set only by the constructor.
 */
using System;

namespace Manager.Operations
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
