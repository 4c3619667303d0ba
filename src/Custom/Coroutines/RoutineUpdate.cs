/*
 * Wraps a bool-returning callback as a coroutine that Coroutines runs in its update loop, calling
 * it each step until it returns false.
 */
using UnityEngine;

namespace Custom.Coroutines {
    public class RoutineUpdate:RoutineWaitBase {
        System.Func<bool> m_updateVoid;
        bool isActive;

        public RoutineUpdate (System.Func<bool> updateVoid) {
            m_updateVoid = updateVoid;
        }

        public bool IsActive {
            get {
                return isActive;
            }
        }

        protected override bool KeepWaiting {
            get {
                // Each step stores the callback's result, so IsActive turns false by itself when
                // the callback ends the routine.
                isActive = m_updateVoid ();
                return isActive;
            }
        }

        public bool Start () {
            if (!isActive) {
                Coroutines.Start (this, Coroutines.UpdateType.UpdateLoop);
                return true;
            }
            return false;
        }

        public bool Stop () {
            if (isActive) {
                Coroutines.Stop (this, Coroutines.UpdateType.UpdateLoop);
                isActive = false;
                return true;
            }
            return false;
        }
    }
}
