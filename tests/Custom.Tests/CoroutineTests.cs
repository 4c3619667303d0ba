using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Custom.Coroutines;
using UnityEngine;
using Xunit;

/// <summary>
/// Runs frames of the engine stand-in, whose EventManager feeds Time.time to the coroutines and
/// steps them. Time only grows across tests, so each test counts from its own start.
/// </summary>
public class CoroutineTests
{
    public CoroutineTests()
    {
        EventManager.Instance.Initialize(new GUISkin());
    }

    /// <summary>
    /// Each frame advances time by deltaTime, 0.3 s unless given, so Frames(4) moves time 1.2 s.
    /// </summary>
    private static void Frames(int count, float deltaTime = 0.3f)
    {
        for (int i = 0; i < count; i++)
        {
            EngineLoop.RunFrame(deltaTime);
        }
    }

    /// <summary>
    /// The count lives in an array so the test can read what the iterator changes. The loop never
    /// ends, so every started copy has to be stopped.
    /// </summary>
    private static IEnumerator Counting(int[] steps)
    {
        while (true)
        {
            steps[0]++;
            yield return null;
        }
    }

    [Fact]
    public void NamedRoutinesAreFoundAndStoppedByNameAndOwner()
    {
        var owner = new object();
        var unowned = new int[1];
        var owned = new int[1];
        // One name is used with and without an owner. The name alone finds both, while the owner
        // finds only its own.
        Coroutines.Start("Tick", Counting(unowned));
        Coroutines.Start("Tick", owner, Counting(owned));
        Assert.True(Coroutines.Contains("Tick"));
        Assert.True(Coroutines.Contains("Tick", owner));
        Assert.False(Coroutines.Contains("Tick", new object()));
        Assert.False(Coroutines.Contains("Tick", Coroutines.UpdateType.UpdateLoopSlow));
        Frames(1);
        Assert.Equal(1, unowned[0]);
        Assert.Equal(1, owned[0]);

        // Stopping by owner leaves the unowned routine running and listed.
        Assert.True(Coroutines.Stop("Tick", owner));
        Assert.False(Coroutines.Contains("Tick", owner));
        Assert.True(Coroutines.Contains("Tick"));
        Frames(1);
        Assert.Equal(2, unowned[0]);
        Assert.Equal(1, owned[0]);

        Assert.True(Coroutines.Stop("Tick"));
        // Stop returns false once nothing by that name is left.
        Assert.False(Coroutines.Stop("Tick"));
        Frames(1);
        Assert.Equal(2, unowned[0]);
    }

    [Fact]
    public void RoutineResumesOnlyAfterTheNestedOneEnds()
    {
        var log = new List<string>();
        IEnumerator Inner()
        {
            log.Add("inner 1");
            yield return null;
            log.Add("inner 2");
            yield return null;
        }
        IEnumerator Outer()
        {
            log.Add("outer start");
            yield return Inner();
            log.Add("outer end");
        }
        IEnumerator outer = Coroutines.Start(Outer());
        // Outer's first step and Inner's two steps take three frames. "outer end" comes a frame
        // later, after Inner has finished.
        Frames(3);
        Assert.Equal(new[] { "outer start", "inner 1", "inner 2" }, log);
        Frames(1);
        Assert.Equal(new[] { "outer start", "inner 1", "inner 2", "outer end" }, log);
        Assert.False(Coroutines.Contains(outer));
    }

    [Fact]
    public void SlowLoopStepsAtMostOncePerTenthOfASecond()
    {
        var slow = new int[1];
        var fast = new int[1];
        Coroutines.Start("SlowTick", Counting(slow), Coroutines.UpdateType.UpdateLoopSlow);
        Coroutines.Start("FastTick", Counting(fast));
        // Ten 0.02 s frames are 0.2 s: the normal loop steps every frame and the slow one at most
        // once per 0.1 s.
        Frames(10, 0.02f);
        Assert.Equal(10, fast[0]);
        Assert.InRange(slow[0], 1, 2);
        Coroutines.Stop("SlowTick", Coroutines.UpdateType.UpdateLoopSlow);
        Coroutines.Stop("FastTick");
    }

    [Fact]
    public void WaitAndActionFollowTheElapsedTimeOfTheFrames()
    {
        // The wait's deadline is set on its first step: one second after the first frame.
        IEnumerator wait = Coroutines.Start(new RoutineWait(1.0));
        Frames(4);
        Assert.True(Coroutines.Contains(wait));
        Frames(1);
        Assert.False(Coroutines.Contains(wait));

        // A looping action arms on its first step and fires on the first step past its delay.
        int fired = 0;
        var action = new RoutineAction(() => fired++, 0.5, true);
        action.Start();
        // With 0.3 s frames, a 0.5 s delay armed on frame 1 passes on frame 3, and again on frame
        // 5.
        Frames(2);
        Assert.Equal(0, fired);
        Frames(1);
        Assert.Equal(1, fired);
        Frames(3);
        Assert.Equal(2, fired);
        action.Stop();
        Frames(4);
        Assert.Equal(2, fired);
        Assert.False(Coroutines.Contains(action));

        // Stopped and started again before the next step, it stays listed once: one fire a cycle.
        action.Start();
        Frames(1);
        action.Stop();
        action.Start();
        Frames(9);
        Assert.Equal(5, fired);
        action.Stop();
        Frames(1);
    }

    [Fact]
    public void UpdateRoutineStartsAgainAfterAStop()
    {
        int polls = 0;
        // The poll always returns true, and polls counts its steps. After the Stop the count stays
        // 1 until the restart.
        var update = new RoutineUpdate(() => ++polls > 0);
        Assert.True(update.Start());
        Frames(1);
        Assert.True(update.Stop());
        Frames(1);
        Assert.Equal(1, polls);
        Assert.True(update.Start());
        Frames(1);
        Assert.Equal(2, polls);
        update.Stop();
    }

    [Fact]
    public void TimedEventFirstCallsAfterOneIntervalThenRepeatsUntilRemoved()
    {
        int calls = 0;
        Action action = () => calls++;
        // With 0.3 s frames the 1.0 s interval is first passed on the fourth frame, and again four
        // frames later.
        EventManager.AddOnUpdateTimedEvent(1.0, action);
        Frames(3);
        Assert.Equal(0, calls);
        Frames(1);
        Assert.Equal(1, calls);
        Frames(4);
        Assert.Equal(2, calls);

        EventManager.RemoveOnUpdateTimedEvent(action);
        Frames(8);
        Assert.Equal(2, calls);
    }

    [Fact]
    public void EventPushedFromAnotherThreadRunsOnTheNextFrame()
    {
        int ranOn = 0;
        var thread = new Thread(() => EventManager.PushMainThreadEvent(() => ranOn = Environment.CurrentManagedThreadId));
        thread.Start();
        // Join makes sure the push has happened before the check: the callback waits for a
        // main-thread frame.
        thread.Join();
        Assert.Equal(0, ranOn);
        Frames(1);
        Assert.Equal(Environment.CurrentManagedThreadId, ranOn);

        // Pushed from the main thread, the callback runs at once.
        bool ran = false;
        EventManager.PushMainThreadEvent(() => ran = true);
        Assert.True(ran);
    }
}
