/*
 * Runs a repeated HTTP download test from the Inspector context menu. TestDownload records the
 * main thread in EventManager, then hands a task to the thread pool whose callback pushes
 * OnTestDownLoad back onto the main thread. OnTestDownLoad starts ie_TestDownLoad. On the first
 * run it builds one request and one file handler, and on later runs it resets them. It then pumps
 * the request with MoveNext once per frame while ie_DownLoadProgress mirrors the progress, and
 * logs the result. The two routine fields and downLoadTestCounter are shared by every run, and a
 * successful run schedules the next one until the counter reaches downLoadTestCount.
 */
using Custom.Coroutines;
using System.Collections;
using System.Diagnostics;
using UnityEngine;
using UThreadPools;

public class DownLoadTest : MonoBehaviour
{

    /// <summary>
    /// Copied from the file handler every frame by ie_DownLoadProgress while a download is running,
    /// and it keeps its last value after the run ends.
    /// </summary>
    public float progress;

    /// <summary>
    /// Total runs per test: TestDownload sets the counter to 1 and each successful run below the
    /// limit adds one, so with 10 the runs are counted 1 through 10.
    /// </summary>
    public int downLoadTestCount = 10;

    public int downLoadTestCounter;

    /// <summary>
    /// Created on the first run and reused afterwards. It is also the target of TestCancelDownLoad,
    /// so cancelling only does something once a run has started.
    /// </summary>
    RoutineFileDownLoad m_RoutineFileDownLoad;
    RoutineHttpRequest m_RoutineHttpRequest;

    [ContextMenu("TestDownLoad")]
    void TestDownload()
    {
        Custom.Diagnostics.Bootstrap.CheckSignature();
        // Initialize records the current thread as the main thread. This must happen here, on the
        // main thread and before the pool task, so that PushMainThreadEvent can tell the pool
        // thread apart and queue the callback.
        EventManager.Instance.Initialize(null);

        // Outside play mode only the two setup calls above run and no download starts.
        if(Application.isPlaying)
        {
            // Restarting the counter lets the context menu begin a fresh series of runs.
            downLoadTestCounter = 1;
            UThreadPooling.AddTask(100, new UThreadTask(_Start, null));
        }
    }

    [ContextMenu("TestCancelDownLoad")]
    void TestCancelDownLoad()
    {
        if (m_RoutineFileDownLoad != null)
        {
            m_RoutineFileDownLoad.Cancel();
        }
    }

    void _Start(object o)
    {
         // Routing through PushMainThreadEvent makes OnTestDownLoad run on the main thread: it is
         // queued for EventManager.Update when called from another thread, or run at once if
         // already there.
         EventManager.PushMainThreadEvent(OnTestDownLoad);
    }

    void OnTestDownLoad()
    {
        // string.Replace swaps every occurrence of "Data", so a path ending in "Game_Data" becomes
        // "Game_www", and a path without it is used unchanged.
        var url = Application.dataPath.Replace("Data", "www");
        Coroutines.Start(ie_TestDownLoad(url), Coroutines.UpdateType.UpdateLoopSlow);
    }

    [ContextMenu("TestPath")]
    void TestPath()
    {
        UnityEngine.Debug.Log(Application.dataPath);
        UnityEngine.Debug.Log(Application.persistentDataPath);
    }

    IEnumerator ie_DownLoadProgress()
    {
        // Ends when the handler reports completion; each run starts a new copy of this loop.
        while (m_RoutineFileDownLoad != null && !m_RoutineFileDownLoad.IsCompleted())
        {
            progress = m_RoutineFileDownLoad.GetProgress();
            yield return null;
        }
    }

    IEnumerator ie_TestDownLoad(string savePath)
    {
        UnityEngine.Debug.Log("downLoadTestCounter:" + downLoadTestCounter.ToString());//测试运行次数
        UnityEngine.Debug.Log("downLoadWaitTime:" + Coroutines.ElapsedTimeSingle.ToString());//测试制造大量协程的等待时间

        // The request and handler are built only once, and later runs reset both so state from the
        // previous download does not carry over.
        if (m_RoutineHttpRequest == null)
        {
            m_RoutineHttpRequest = new RoutineHttpRequest();
            m_RoutineHttpRequest.BufferCapacity = 32768;
            m_RoutineHttpRequest.Timeout = 15;//http时候对应的是这个时间
            m_RoutineHttpRequest.ReadWriteTimeout = 30;//resume的时候对应的是这个时间，超过这个时间将挂起...
            m_RoutineHttpRequest.RequestTryCount = 4;
            m_RoutineFileDownLoad = new RoutineFileDownLoad(32768);
            m_RoutineHttpRequest.DownloadHandler = m_RoutineFileDownLoad;
        }
        else 
        {
            m_RoutineHttpRequest.Reset();
            m_RoutineFileDownLoad.Reset();
        }

        //保存文件..
        m_RoutineHttpRequest.UriString = "http://downloads.example/static/index.js";
        // The file stream is opened after the reset, so each run writes to savePath again.
        m_RoutineFileDownLoad.OpenFileStream(savePath);

        m_RoutineHttpRequest.DownloadHandler = m_RoutineFileDownLoad;

        Coroutines.Start(ie_DownLoadProgress(), Coroutines.UpdateType.UpdateLoopSlow);

        var stopwatch = new Stopwatch();
        stopwatch.Start();

        // Each MoveNext advances the request one step, and yielding between steps spreads the
        // download over frames until MoveNext returns false.
        while (m_RoutineHttpRequest.MoveNext())
        {
            yield return null;
        }
        stopwatch.Stop();
        // Minutes and Seconds are TimeSpan components, not totals, so a run of 1 h 2 min 5 s logs
        // 2:5.
        UnityEngine.Debug.Log("downLoadTimeTotal:"+ stopwatch.Elapsed.Minutes +":"+stopwatch.Elapsed.Seconds);
        UnityEngine.Debug.Log("HasError:"+m_RoutineHttpRequest.HasError);

        UnityEngine.Debug.Log(m_RoutineFileDownLoad.ContentLength);
        UnityEngine.Debug.Log(m_RoutineFileDownLoad.ContentReceived);

        m_RoutineHttpRequest.LogInfo();

        //真机上可能会报错.服务器设置等原因造成的报错之类的..
        if (!m_RoutineHttpRequest.HasError && downLoadTestCounter < downLoadTestCount)
        {
            // A run that ends with an error stops the series; otherwise the counter climbs until
            // it equals downLoadTestCount.
            downLoadTestCounter++;
            yield return new RoutineWait(1d);//测试多个请求相对独立.
            // This starts a new ie_TestDownLoad coroutine and the current one then ends, so runs
            // follow each other instead of nesting.
            OnTestDownLoad();//这里用来更新...
        }

        yield break;
    }
}
