/*
 * Runs queued tasks on one background thread that it starts on demand, lets go idle, and ends
 * after a long quiet period. Enqueue adds a task unless it is already pending, then starts or
 * wakes the thread; Run drains pending in batches, puts persistent uncancelled tasks back, and
 * waits on wakeEvent between passes. With stayAwake set the thread never goes idle and polls every
 * waitInterval milliseconds.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using UnityEngine;

internal sealed class TaskWorker
{
    /// <summary>
    /// These three flags are read and written by both the enqueuing thread and the worker thread.
    /// </summary>
    private volatile bool keepRunning;

    private volatile bool isActive;

    private volatile bool hasStopped;

    private readonly AutoResetEvent wakeEvent;

    private Thread thread;

    private readonly bool stayAwake;

    private readonly int waitInterval;

    private int threadId;

    private ThreadingCollections.ConcurrentList<UThreadPools.UThreadTask> pending;

    private List<UThreadPools.UThreadTask> batch;

    internal TaskWorker()
    {
        wakeEvent = new AutoResetEvent(false);
        waitInterval = 100;
        stayAwake = false;
        InitQueues();
    }

    internal TaskWorker(bool stayAwake, int interval)
    {
        wakeEvent = new AutoResetEvent(false);
        waitInterval = interval;
        this.stayAwake = stayAwake;
        InitQueues();
    }

    public int PendingCount()
    {
        return pending.Count;
    }

    private void InitQueues()
    {
        pending = new ThreadingCollections.ConcurrentList<UThreadPools.UThreadTask>();
        batch = new List<UThreadPools.UThreadTask>(16);
    }

    internal void Enqueue(UThreadPools.UThreadTask task, int index)
    {
        // A task already in pending is not added a second time; the duplicate is only logged with
        // its callback name.
        if (!pending.Contains(task))
        {
            pending.Add(task);
            EnsureRunning(index);
        }
        else
        {
            Debug.Log(ResourceStrings.LookupString(-768003965) + task.GetCallbackName());
        }
    }

    private void EnsureRunning(int index)
    {
        // A new thread is created on the first call or after the previous one has left Run;
        // threadId is read before Start and later passed to each task.
        if (thread == null || hasStopped)
        {
            hasStopped = false;
            keepRunning = true;
            isActive = true;
            thread = new Thread(new ThreadStart(Run));
            thread.Name = ResourceStrings.LookupString(-768003888) + index.ToString();
            thread.IsBackground = true;
            threadId = thread.ManagedThreadId;
            thread.Start();
            return;
        }
        else if (!isActive && !stayAwake)
        {
            // An idle worker that is not in stayAwake mode is woken by setting the event; an
            // active worker picks the task up on its next pass.
            isActive = true;
            wakeEvent.Set();
            return;
        }
    }

    private void Run()
    {
        do
        {
            if (pending.Count > 0)
            {
                ProcessPending();
            }
            wakeEvent.WaitOne(waitInterval);
            // After a short wait with nothing pending, the worker marks itself inactive and waits
            // up to 60 seconds, and exits only if no Enqueue reactivated it and nothing arrived.
            if (!stayAwake && pending.Count == 0)
            {
                isActive = false;
                // A task added before isActive was cleared sent no signal, so the count is read
                // again before the long wait.
                if (pending.Count == 0)
                {
                    wakeEvent.WaitOne(60000);
                }
                if (!isActive && pending.Count == 0)
                {
                    keepRunning = false;
                }
            }
        }
        while (keepRunning);
        hasStopped = true;
    }

    private void ProcessPending()
    {
        batch.Clear();
        // Pending items are moved into the reused batch list so tasks run outside the shared
        // collection; if the move fails, a message is logged and nothing runs.
        if (pending.TryAddToListAndClear(batch))
        {
            int count = batch.Count;
            for (int i = 0; i < count; i++)
            {
                UThreadPools.UThreadTask item = batch[i];
                if (item != null)
                {
                    item.InvokeOnThread(threadId);
                    // A persistent task goes back into pending after each run until it is
                    // cancelled, so it repeats once per pass.
                    if (item.IsPersistent() && !item.IsCancelled())
                    {
                        pending.Add(item);
                    }
                }
            }
            batch.Clear();
            return;
        }
        else
        {
            Debug.Log(ResourceStrings.LookupString(-768003891));
            return;
        }
    }

    /// <summary>
    /// Aborts a live thread and closes the event; any exception is logged rather than thrown.
    /// </summary>
    internal void Stop()
    {
        try
        {
            if (thread != null && thread.IsAlive)
            {
                thread.Abort();
                wakeEvent.Close();
            }
        }
        catch (Exception exception)
        {
            Debug.LogException(exception);
        }
    }
}
