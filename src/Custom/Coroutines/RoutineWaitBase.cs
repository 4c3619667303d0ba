using UnityEngine;
using System.Collections;

namespace Custom.Coroutines {
    /// <summary>
    /// Base passive routine wait.
    /// </summary>
    public class RoutineWaitBase:IEnumerator {
        /// <summary>
        /// Initializes a new instance of the <see cref="Custom.Coroutines.RoutineWaitBase"/> class.
        /// </summary>
        public RoutineWaitBase() {
        }
        /// <summary>
        /// Reset the enumerator.
        /// </summary>
        public void Reset() {
            OnReset();
        }
        /// <summary>
        /// Moves to next state.
        /// </summary>
        /// <returns><c>true</c> if iterator has more iterations, <c>false</c> otherwise.</returns>
        public bool MoveNext() {
            // Each poll of MoveNext runs the subclass's KeepWaiting, so side effects such as
            // starting work happen on the first poll.
            return KeepWaiting;
        }
        /// <summary>
        /// Gets the current.
        /// </summary>
        /// <value>The current.</value>
        public object Current { get { return null; } }

        /// <summary>
        /// Gets a value indicating whether waiting has ended
        /// </summary>
        /// <value><c>true</c> if keep waiting; otherwise, <c>false</c>.</value>
        protected virtual bool KeepWaiting { get { return false; } }
        
        /// <summary>
        /// Performs custom Reset
        /// </summary>
        protected virtual void OnReset() { }
    }
}
