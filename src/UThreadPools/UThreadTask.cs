using System;
using System.Threading;

namespace UThreadPools
{
    /// <summary>
    /// UThreadTask holds delegate and state type, A UThreadTask can be created to execute immediately or create it and set as execute it later. This can also be created as persistent, in which case it stays in execution state after its delegate has been invoked.
    /// </summary>
    public sealed class UThreadTask
    {
        /// <summary>
        /// Volatile because the worker thread and calling threads read and write these flags.
        /// </summary>
        private volatile bool m_ExecuteTask;

        private volatile bool m_CancelTask;

        private float m_CreationRealtime;

        private UThreadCallback m_Task;

        private object m_StateObject;

        private readonly bool m_IsPersistent;

        /// <summary>
        /// Constructor of task value, marked for execution
        /// </summary>
        /// <param name="callBack">Delegate to execute durring running of .net thread</param>
        /// <param name="stateObject">If delegate needs to access any lcoal variables, We can pass it here , otherwise you can set it as null</param>
        public UThreadTask(UThreadCallback callBack,object stateObject)
        {
            m_IsPersistent = false;
            m_Task = callBack;
            m_StateObject = stateObject;
            m_CreationRealtime = UnityEngine.Time.time;
            m_ExecuteTask = true;
        }

        public UThreadTask(UThreadCallback callBack, object stateObject,bool executNow)
        {
            m_IsPersistent = false;
            m_Task = callBack;
            m_StateObject = stateObject;
            m_CreationRealtime = UnityEngine.Time.time;
            // Passing false leaves IsExecuting false, so the task waits until Reset(true) arms it.
            m_ExecuteTask = executNow;
        }

        public UThreadTask(UThreadCallback callBack, bool isPersistent)
        {
            m_IsPersistent = isPersistent;
            m_Task = callBack;
            m_StateObject = null;
            m_CreationRealtime = UnityEngine.Time.time;
            m_ExecuteTask = true;
        }

        /// <summary>
        /// Whether this task was created as persistent
        /// </summary>
        internal bool IsPersistent()
        {
            return m_IsPersistent;
        }

        /// <summary>
        /// Check whether this task got canceled
        /// </summary>
        internal bool IsCancelled()
        {
            return m_CancelTask;
        }

        /// <summary>
        /// Cancell this task
        /// </summary>
        public void Cancel()
        {
            m_CancelTask = true;
        }

        internal string GetCallbackName()
        {
            // Used in log messages, and still works after Clear has nulled the delegate.
            return m_Task == null ? "<Task Not Assigned>" : m_Task.Method.Name;
        }

        /// <summary>
        /// To avoid the timeout setup last creation time could be reset
        /// </summary>
        public void ResetStartTime()
        {
            m_CreationRealtime = UnityEngine.Time.time;
        }

        /// <summary>
        /// Used to reuse the same task in pool
        /// </summary>
        /// <returns>If task is in  state of execution</returns>
        public bool Reset()
        {
            return Reset(true);
        }

        public bool Reset(bool executNow)
        {
            // Reset works only once the task has finished. It also clears the cancel flag, so a
            // cancelled task can run again.
            if (m_ExecuteTask == false)
            {
                m_CreationRealtime = UnityEngine.Time.time;
                m_ExecuteTask = executNow;
                m_CancelTask = false;
                return true;
            }
            else
            {
                UnityEngine.Debug.Log("Task is still in execution, Can't be reset ");
                return false;
            }
        }

        /// <summary>
        /// Is this task currently in execution or it's completed its task
        /// </summary>
        public bool IsExecuting
        {
            get { return m_ExecuteTask; }
        }

        /// <summary>
        /// Check this task ran over it;s allocated time or not.
        /// </summary>
        /// <param name="timeOutSeconds">Timeout time in seconds</param>
        public bool HasTimeOut(float timeOutSeconds)
        {
            // True once Time.time reaches creation time plus the timeout. For example, created at
            // 10.0 with a 5 second timeout, this turns true from 15.0 onward.
            return m_CreationRealtime + timeOutSeconds <= UnityEngine.Time.time;
        }

        /// <summary>
        /// Clears the this task body for safety
        /// </summary>
        public void Clear()
        {
            if (m_ExecuteTask == false)
            {
                m_Task = null;
                m_StateObject = null;
            }
            else
            {
                UnityEngine.Debug.Log("Can not clear UThreadTask during its execution, Abortomical operation" + GetCallbackName());
            }
        }

        /// <summary>
        /// Main function to be called from .Net thread scheduler
        /// </summary>
        /// <param name="executingThreadId">This functions works only for the .Net thread which holds this task thread Id</param>
        internal void InvokeOnThread(int executingThreadId)
        {
            try
            {
                if (Thread.CurrentThread.ManagedThreadId!= executingThreadId)
                {
                    throw new ArgumentException("Task is running On wrong thread, Dont't call directly from .Net code, Use UThreadPoolsManager.UThreadTask(yourTaak) to queue to .net threads" + GetCallbackName() ) ;
                }
                // A cancelled task skips its delegate but still completes as usual below.
                if (!m_CancelTask)
                {
                    if (m_Task != null)
                    {
                        m_Task(m_StateObject);
                    }
                    else
                    {
                        throw new ArgumentException("Delegate of this thread to execute is null");
                    }
                }
            }
            catch (System.Exception Ex)
            {
                UnityEngine.Debug.Log("Issue with Thread :"+Ex.ToString());
            }
            // Only non-persistent tasks leave the execution state. A persistent task keeps
            // IsExecuting true, so Reset and Clear refuse it. This runs even after a caught
            // exception or a cancel.
            if (m_IsPersistent==false)
            {
                m_ExecuteTask = false;
            }
        }
    }
}
