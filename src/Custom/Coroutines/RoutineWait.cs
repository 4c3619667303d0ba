using UnityEngine;
using System.Collections;

namespace Custom.Coroutines {

    /// <summary>
    /// Ultra lightwight implementation of WaitForSeconds which you can yield from within a Coroutine.
    /// </summary>
    public struct RoutineWait:IEnumerator {
        /// <summary>
        /// Zero-allocation wait: the deadline is fixed on the first MoveNext, not at construction.
        /// </summary>
        bool m_waiting;
        double m_stopTime;
        double m_waitSeconds;
        /// <summary>
        /// Initializes a new instance of the <see cref="Custom.Coroutines.RoutineWait"/> struct.
        /// </summary>
        /// <param name="seconds">Tiempo en segundos para esperar ejecutar el yield return.</param>
        public RoutineWait (double seconds) {
            m_waitSeconds = seconds;
            m_stopTime = 0.0d;
            m_waiting = false;
        }
        /// <summary>
        /// Reset
        /// </summary>
        public void Reset () {
            // After Reset the next MoveNext sets a new deadline from the current elapsed time.
            m_waiting = false;
        }
        /// <summary>
        /// Proximo paso
        /// </summary>
        /// <returns>The next.</returns>
        public bool MoveNext () {
            if (!m_waiting) {
                return GetNextState();
            }
            else {
                if (Coroutines.ElapsedTime < m_stopTime)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Proximo estado
        /// </summary>
        /// <returns>The next state.</returns>
        private bool GetNextState () {
            // Uses Coroutines.ElapsedTime, so the wait follows that clock rather than Unity's
            // Time.
            m_stopTime = Coroutines.ElapsedTime + m_waitSeconds;
            return m_waiting = true;
        }

        /// <summary>
        /// Gets the current.
        /// </summary>
        /// <value>The current.</value>
        public object Current {
            get {
                return null;
            }
        }
    }
}
