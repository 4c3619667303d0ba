/*
 * Acts as a lazily created hub that survives scene loads and runs registered callbacks on Unity's
 * main thread. Callers add delegates for OnGUI, Update and application quit, or timed callbacks
 * kept in a list. From other threads they can push actions, which are queued under threadLock.
 * Each Update runs the update delegates, then the timed callbacks, then sets the coroutine clock
 * and runs the coroutine update loop, and last drains the thread queue; FixedUpdate runs the
 * coroutine physics loop. Initialize must be called on the main thread first so
 * PushMainThreadEvent can tell threads apart. Once ApplicationQuit has run, the static add and
 * remove calls return without doing anything.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Custom.Coroutines;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed partial class EventManager : MonoBehaviour
{
    /// <summary>
    /// Set by the Instance getter. PushMainThreadEvent reads this field directly, so an instance
    /// must already exist before another thread pushes.
    /// </summary>
    private static EventManager _instance;

    private sealed partial class TimedEvent
    {
        private double _timeInterval;

        private double _timeInvoke;

        private Action _action;

        public TimedEvent(double time, double timeInterval, Action action)
        {
            this._timeInterval = timeInterval;
            // The first due time is one interval after creation: created at Time.time 10 with
            // interval 2, it is due at 12.
            this._timeInvoke = time + timeInterval;
            this._action = action;
        }
    }

    private GUISkin _skin;

    private Action _OnGUIEvent;

    private Action _OnUpdateEvent;

    private Action _OnApplicationQuitEvent;

    /// <summary>
    /// Static, so it stays set for the rest of the process; once true, the static add and remove
    /// methods ignore every call.
    /// </summary>
    private static bool isQuit = false;

    private List<TimedEvent> _timedCallBacks;

    private Queue<Action> _mainThreadEvents;

    private Coroutines _coroutines;

    public EventManager()
    {
        // The collections are created in the constructor, so they exist as soon as AddComponent
        // returns inside Instance.
        _timedCallBacks = new List<TimedEvent>();
        _mainThreadEvents = new Queue<Action>();
        this._coroutines = Coroutines.Instance;
    }
    /// <summary>
    /// Zero until Initialize runs.
    /// </summary>
    private static int mainThreadId = 0;
    /// <summary>
    /// Guards _mainThreadEvents, which other threads fill and Update drains.
    /// </summary>
    private static object threadLock = new object();

    public void Initialize(GUISkin skin)
    {
        mainThreadId = Thread.CurrentThread.ManagedThreadId;
        _skin = skin;
    }

    private void AddOnGuiEvent(Action action)
    {
        _OnGUIEvent += action;
    }

    private void RemoveOnGuiEvent(Action action)
    {
        _OnGUIEvent -= action;
    }

    private void AddOnUpdateEvent(Action action)
    {
        _OnUpdateEvent += action;
    }

    private void RemoveOnUpdateEventInternal(Action action)
    {
        _OnUpdateEvent -= action;
    }

    private void AddOnApplicationQuitEvent(Action action)
    {
        _OnApplicationQuitEvent += action;
    }

    private void RemoveOnApplicationQuitEvent(Action action)
    {
        _OnApplicationQuitEvent -= action;
    }

    public static EventManager Instance
    {
        get
        {
            if (_instance == null)
            {
                // Reuses an EventManager already in the scene before creating a new GameObject.
                // Both are Unity calls and belong on the main thread.
                _instance = (EventManager)FindObjectOfType(typeof(EventManager));
                if (_instance == null)
                {
                    var go = new GameObject("EventManager");
                    _instance = (EventManager)go.AddComponent(typeof(EventManager));
                }
            }
            return _instance;
        }
    }

    void Awake()
    {
        // Keeps the manager, and everything registered on it, alive across scene loads such as the
        // one in ReloadScene.
        GameObject.DontDestroyOnLoad(gameObject);
    }

    internal static void ReloadScene()
    {
        // Stops every running routine before the active scene is loaded again; the manager itself
        // survives the load.
        Instance._coroutines.StopAllRoutines();

        var scene = SceneManager.GetActiveScene();
        var sceneName = scene.name;
        UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName);
    }

    #region 事件控制

    public static void ApplicationQuit()
    {
        try
        {
            // Quit handlers run first, and only outside the editor is the process window closed
            // afterwards.
            if (Instance._OnApplicationQuitEvent != null)
            {
                Instance._OnApplicationQuitEvent();
            }

            if (!Application.isEditor)
            {
                var process = System.Diagnostics.Process.GetCurrentProcess();
                process.CloseMainWindow();
                process.Close();
            }
        }
        catch (Exception ex)
        {
            Debug.Log("EventManager_Exception_ApplicationQuit:" + ex.ToString());
        }
        // Set after the try block, so later registrations are ignored even if a handler or the
        // close throws.
        isQuit = true;
    }

    public static void AddOnGUIEvent(
        Action action, bool skipOnContains = true)
    {
        if (isQuit)
        {
            return;
        }
        // Delegate removal drops only the last matching copy. Remove-then-add therefore keeps a
        // single copy only if earlier adds of the same action also used this flag.
        if (skipOnContains)
        {
            Instance.RemoveOnGuiEvent(action);
        }
        Instance.AddOnGuiEvent(action);
    }

    public static void RemoveOnGUIEvent(Action action)
    {
        if (isQuit)
        {
            return;
        }
        Instance.RemoveOnGuiEvent(action);
    }

    public static void AddOnUpdateEvent(
        Action action, bool skipOnContains = true)
    {
        if (isQuit)
        {
            return;
        }
        if (skipOnContains)
        {
            Instance.RemoveOnUpdateEventInternal(action);
        }
        Instance.AddOnUpdateEvent(action);
    }

    public static void RemoveOnUpdateEvent(Action action)
    {
        if (isQuit)
        {
            return;
        }
        Instance.RemoveOnUpdateEventInternal(action);
    }

    public static void AddOnUpdateTimedEvent(
        double timeInterval, Action action)
    {
        if (isQuit)
        {
            return;
        }
        // Timed events are not checked for duplicates, so adding the same action twice gives two
        // entries.
        Instance._timedCallBacks.Add(
            new TimedEvent(Time.time, timeInterval, action));
    }

    public static void RemoveOnUpdateTimedEvent(Action action)
    {
        if (isQuit)
        {
            return;
        }
        var list = Instance._timedCallBacks;
        // Only the first entry holding the action is removed.
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].HasAction(action))
            {
                list.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// 脱离主线程的使用，并且希望放到主线程来执行的情况下，
    /// 使用此方法，将回调函数推送到EventManager的事件队列中，
    /// 由其Update函数来处理.
    /// </summary>
    public static void PushMainThreadEvent(Action callBack)
    {
        // Only calls from other threads are queued; a call from the main thread is logged and
        // its callback run at once. Before Initialize the id is still zero and matches no
        // thread, so every call is queued.
        if (Thread.CurrentThread.ManagedThreadId != mainThreadId)
        {
            // The same lock is held while Update drains the queue, so a push from another thread
            // waits until draining ends.
            lock (threadLock)
            {
                _instance._mainThreadEvents.Enqueue(callBack);
            }
        }
        else
        {
            Debug.Log("PushMainThreadEvent:BEINVOKED___" + callBack.Method.Name);
            callBack();
        }
    }

    public static void AddOnApplicationQuitEvent(
        Action action, bool skipOnContains = true)
    {
        if (isQuit)
        {
            return;
        }
        if (skipOnContains)
        {
            Instance.RemoveOnApplicationQuitEvent(action);
        }
        Instance.AddOnApplicationQuitEvent(action);
    }

    #endregion

    void OnGUI()
    {
        // The skin is applied on every GUI pass, before the GUI handlers draw.
        GUI.skin = _skin;

        if (_OnGUIEvent != null)
            _OnGUIEvent();
    }

    void Update()
    {
        _InvokeOnUpdateEvent();
        _OnUpdateTimedEvent();
        _coroutines.SetElapsedTime(Time.time);//先设置好每次update的时间,保证同步..
        _coroutines.UpdateLoop();

        // The thread queue is drained after the coroutine loop, so a pushed callback runs at the
        // end of this frame's Update.
        _ExecuteMainThreadEvents();
    }

    /// <summary>
    /// 执行脱离主线程的请求.
    /// </summary>
    void _ExecuteMainThreadEvents()
    {
        try
        {
            // Callbacks run while the lock is held. If one throws, the catch below ends the drain
            // and the remaining entries stay queued for the next Update.
            lock (threadLock)
            {
                while (_mainThreadEvents.Count > 0)
                {
                    var fn = _mainThreadEvents.Dequeue();
                    if (fn != null)
                    {
                        fn();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Debug.Log(ex.ToString());
        }
    }

    void FixedUpdate()
    {
        _coroutines.PhysicsLoop();
    }

    void _InvokeOnUpdateEvent()
    {
        try
        {
            if (_OnUpdateEvent != null)
            {
                // An exception in one subscriber skips the subscribers after it for this frame.
                _OnUpdateEvent();
            }
        }
        catch (Exception ex)
        {
            Debug.Log("EventManager_Exception__onupdateEvent:" + ex.ToString());
        }
    }

    void _OnUpdateTimedEvent()
    {
        // A throw ends the pass, and the timed events after it wait until the next frame.
        try
        {
            float time = Time.time;
            for (int i = 0; i < _timedCallBacks.Count; i++)
            {
                var @event = _timedCallBacks[i];
                if (@event.Update())
                {
                    @event.Invoke(time);
                }
                else
                {
                    // An event whose Update returns false is removed, and i-- keeps the index
                    // right: removing B from [A, B, C] at i = 1 sets i to 0, then the loop's ++
                    // visits C at index 1.
                    _timedCallBacks.RemoveAt(i--);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.Log("EventManager_Exception__onupdateTimedEvent:" + ex.ToString());
        }
    }
}
