using System;

public sealed partial class EventManager
{
    private sealed partial class TimedEvent
    {
        public bool HasAction(Action action)
        {
            return _action == action;
        }

        /// <summary>
        /// False for an event with no action, which has nothing to call and is removed.
        /// </summary>
        public bool Update()
        {
            return _action != null;
        }

        /// <summary>
        /// Calls the action once its due time is reached; the next call is due one interval after
        /// this one.
        /// </summary>
        public void Invoke(float time)
        {
            if (time >= _timeInvoke)
            {
                _timeInvoke = time + _timeInterval;
                _action();
            }
        }
    }
}
