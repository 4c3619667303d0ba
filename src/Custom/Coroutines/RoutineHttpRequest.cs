/*
 * Runs one HTTP GET or POST on a UThreadPooling worker and exposes it as a coroutine: the first
 * MoveNext queues the task, and later calls return true while it runs and HasTimeOut has not
 * fired. On the worker, onRun repeats the attempts that cycleDecision allows, and dispatcher
 * builds each HttpWebRequest. read then either collects the body in a growing buffer or streams it
 * to a download handler. Status, description and response text go into a NameValueCollection that
 * the Try/Read methods query after IsDone. The volatile m_taskError and m_restartTime carry state
 * from the worker to the main thread.
 */
using UnityEngine;

using UThreadPools;
using System.Collections.Specialized;

using System.Threading;
using System.Net;

// 
// Multi-threaded routine to download http files or get http server information
//
namespace Custom.Coroutines
{
    /// <summary>
    /// Asyncronous http connection Coroutine.
    /// - Demo:
    ///     void WaitRequest () {
    ///         {
    ///             RoutineHttpRequest request = new RoutineHttpRequest (uri);
    ///             while (request.MoveNext ())
    ///             {
    ///                 yield return new WaitForSeconds (0.1f);
    ///             }
    ///  
    ///             if (!request.HasError) {
    ///                 if (request.TryGetResponseValues (new char[] { ',' }, out values)) {
    ///                     UnityEngine.Debug.Log (values [0] + "  " + values [1] + "  " + values [2]);
    ///                     request.Dispose ();
    ///                 }
    ///             }
    ///         }
    /// 
    ///         {
    ///             RoutineHttpRequest request = new RoutineHttpRequest (uri, RoutineHttpRequest.HttpMethod.GET);
    ///             while (!request.IsDone) {
    ///                 yield return new WaitForSeconds (0.1f);
    ///             }                   
    /// 
    ///             if (!request.HasError) {
    ///                 if (request.TryGetResponseValues (new char[] { ',' }, out values)) {
    ///                     UnityEngine.Debug.Log (values [0] + "  " + values [1] + "  " + values [2]);
    /// 
    ///                     request.LogInfo ();
    ///                     request.Dispose ();
    ///                 }
    ///             }
    ///         }
    ///     }
    ///     
    /// </summary>
    public class RoutineHttpRequest : RoutineWaitBase
    {
        /// <summary>
        /// onRun handles only these two values; any other value ends the worker at once with
        /// HasError set.
        /// </summary>
        public enum HttpMethod
        {
            POST = 0,
            GET = 1
        }
        private System.Uri m_uri;
        private HttpMethod m_httpMethod = HttpMethod.GET;
        /// <summary>
        /// Results of the latest attempt, keyed by looked-up strings. The worker thread writes them
        /// and the Try/Read methods read them, so read them only once IsDone is true.
        /// </summary>
        private NameValueCollection m_resultNameValues;
        private UThreadTask m_task;
        /// <summary>
        /// Milliseconds, passed straight to HttpWebRequest.Timeout; together with
        /// m_readWriteTimeout it also sets the stall limit in maxTimeout.
        /// </summary>
        private int m_timeout = 15 * 1000;
        private int m_readWriteTimeout = 20 * 1000;
        private bool m_useSingleThreadPool = true;
        private bool m_allowRedirect = false;
        private DecompressionMethods m_decompressMethod = DecompressionMethods.None;
        private bool m_keepAlive = true;
        /// <summary>
        /// Upper bound on the cycle counter in cycleDecision, counting the first attempt. With the
        /// default 0 or with 1 no retry happens, and with 3 at most three attempts run in all.
        /// </summary>
        private int m_tryCount = 0;
        /// <summary>
        /// Created on the first retry and only ever waited on with a timeout. Nothing in this class
        /// signals it, so each WaitOne lasts its full delay.
        /// </summary>
        private System.Threading.AutoResetEvent m_autoResetEvent;
        private URLForm m_formFields;
        /// <summary>
        /// True only when the last failure was a WebException that carried no HTTP response;
        /// decisionMaker then judges by m_lastWebExceptionStatus instead of m_statusCode.
        /// </summary>
        private bool m_lastWebErrorCheck = false;
        private WebExceptionStatus m_lastWebExceptionStatus;
        private IDownloadHandlerHttpRequest m_downloadHandler;
        /// <summary>
        /// Read block of m_bufferSize bytes. It is allocated on the first read and reused across
        /// attempts, so a later BufferCapacity change does not resize it.
        /// </summary>
        private byte[] m_buffer;
        /// <summary>
        /// Accumulates the whole body when no download handler is set. It only grows, by doubling,
        /// and keeps its size across attempts and resets.
        /// </summary>
        private byte[] m_bufferCopy;
        private int m_bufferSize = 1024;
        private bool m_taskStarted = false;
        private HttpStatusCode m_statusCode;
        /// <summary>
        /// The worker writes it after each attempt and HasError reads it on the main thread, hence
        /// volatile. True means the last attempt failed.
        /// </summary>
        private volatile bool m_taskError = false;
        private string m_formContentType = ResourceStrings.LookupString (-768010202);

        /// <summary>
        /// Leaves m_uri null; set UriString or UriInstance before the routine is first moved.
        /// </summary>
        public RoutineHttpRequest () {
            m_resultNameValues = new NameValueCollection ();

            createTask ();
        }

        public RoutineHttpRequest (string uri) {
            m_uri = new System.Uri (uri);
            m_resultNameValues = new NameValueCollection ();

            createTask ();
        }

        public RoutineHttpRequest (string uri, HttpMethod httpMethod) {
            m_uri = new System.Uri (uri);
            m_httpMethod = httpMethod;
            m_resultNameValues = new NameValueCollection ();
            createTask ();
        }

        /// <summary>
        /// formFields go into a POST body, or, for any other method, onto the query string; see
        /// dispatcher.
        /// </summary>
        public RoutineHttpRequest (string uri, HttpMethod httpMethod, URLForm formFields) {
            m_formFields = formFields;
            m_uri = new System.Uri (uri);
            m_httpMethod = httpMethod;
            m_resultNameValues = new NameValueCollection ();
            createTask ();
        }

        // Url de destino
        public string UriString {
            set {
                m_uri = new System.Uri (value);
            }
        }

        // Url de destino
        public System.Uri UriInstance {
            set {
                m_uri = value;
            }
        }

        // Descarga segundo plano
        public bool UseSingleThreadPool {
            set {
                this.m_useSingleThreadPool = value;
            }
        }

        // Permitir redireccionar
        public bool AllowRedirect {
            set {
                this.m_allowRedirect = value;
            }
        }

        // Descomprimir en linea
        public DecompressionMethods DecompressMethod {
            set {
                this.m_decompressMethod = value;
            }
        }

        // Mantener viva la conexion con la url
        public bool KeepAlive {
            set {
                this.m_keepAlive = value;
            }
        }

        // Campos de formulario
        public URLForm FormFields {
            get {
                return m_formFields;
            }

            set {
                m_formFields = value;
            }
        }

        // Manejador de descargas
        public IDownloadHandlerHttpRequest DownloadHandler {
            get {
                return m_downloadHandler;
            }

            set {
                m_downloadHandler = value;
            }
        }

        // Hay un error?
        public bool HasError {
            get {
                return this.m_taskError;
            }
        }

        // Finalizo?
        public bool IsDone {
            // Only KeepWaiting sets m_taskStarted, so this stays false until MoveNext has been
            // called at least once.
            get {
                return (this.m_taskStarted && !m_task.IsExecuting);
            }
        }

        // Asignar capacidad de buffer
        public int BufferCapacity {
            set {
                this.m_bufferSize = value;
            }
        }


        public int RequestTryCount {
            set {
                m_tryCount = value;
            }
        }

        // Tiempo maximo de espera al iniciar la descarga, en base al tiempo de conexion
        private float maxTimeout () {
            // Stall limit passed to HasTimeOut: both network timeouts converted from milliseconds,
            // plus 15 of slack. With the defaults, (15000 + 20000) / 1000 + 15 = 50.
            return (m_timeout + this.m_readWriteTimeout) / 1000f + 15f;
        }

        // Tiempo maximo en milisegundos que el servidor tiene para responder a la solicitud.
        public int Timeout {
            set {
                // The value is multiplied by 1000 before it reaches HttpWebRequest.Timeout, which
                // counts milliseconds, so 15 gives 15000.
                this.m_timeout = value * 1000;
            }
        }

        // Tiempo maximo en milisegundos que el servidor tiene para responder al stream.
        public int ReadWriteTimeout {
            set {
                // Also multiplied by 1000, so a value of 20 yields the default 20000 for
                // HttpWebRequest.ReadWriteTimeout.
                this.m_readWriteTimeout = value * 1000;
            }
        }

        /// <summary>
        /// Crea la tarea
        /// </summary>
        private void createTask () {
            // One task object per instance, reused by every run; OnReset and KeepWaiting reset it
            // instead of creating a new one.
            m_task = new UThreadTask (onRun, null, false);
        }

        protected override void OnReset () {
            // A running task cannot be reset: the call only logs the URI and leaves flags and
            // results as they are.
            if (m_task.IsExecuting) {
                Debug.Log (ResourceStrings.LookupString (-768010162) + m_uri.AbsoluteUri);
                return;
            }

            // Clearing m_taskStarted lets the next MoveNext queue the task again through
            // KeepWaiting.
            this.m_taskStarted = false;

            this.m_taskError = false;
            this.m_resultNameValues.Clear ();

            m_task.Reset (false);
        }
        protected override bool KeepWaiting {
            get {
                bool keepWaiting = false;
                if (!m_taskStarted) {
                    // Drops a restart flag left over from a previous run, so stale state does not
                    // reset the new run's timer.
                    this.m_restartTime = false;

                    if (!m_task.IsExecuting) {
                        m_task.Reset ();
                        // Añadir tarea
                        if (this.m_useSingleThreadPool) {
                            UThreadPooling.AddTask (4, m_task);
                        } else {
                            UThreadPooling.AddTask (
                                4,
                                5,
                                m_task);
                        }
                    }

                    m_taskStarted = true;
                }

                if (m_taskStarted) {
                    // The worker sets m_restartTime on each attempt and each block read, so the
                    // start time moves forward while data keeps arriving and only a stall counts
                    // toward maxTimeout.
                    if (m_restartTime) {
                        m_task.ResetStartTime ();
                        this.m_restartTime = false;
                    }

                    // Returns false, which ends the coroutine, once the task stops or
                    // HasTimeOut(maxTimeout()) returns true.
                    if (m_task.IsExecuting && !m_task.HasTimeOut (maxTimeout ())) {
                        keepWaiting = true;
                    }
                }

                return keepWaiting;
            }
        }

        /// <summary>
        /// Volatile because the worker thread writes it while the coroutine's thread reads and
        /// clears it.
        /// </summary>
        private volatile bool m_restartTime = false;


        /// <summary>
        /// Analiza valores en una key de respuesta
        /// </summary>
        /// <param name="splitChar">carácter de análisis de separación</param>
        /// <param name="values">valores resultates del análisis</param>
        /// <returns></returns>
        public bool TryGetResponseValues (char[] splitChar, out string[] values) {
            bool isSuccess = false;
            values = null;
            string textValues;
            // The response key holds the body text on success and a status or error message
            // otherwise, so check HasError first.
            if (TryReadString (ResourceStrings.LookupString (-768010098), out textValues)) {
                // For example, a body of a,b,c split on ',' gives three values.
                values = textValues.Split (splitChar);
                isSuccess = true;
            }

            return isSuccess;
        }

        /// <summary>
        /// Lee un valor string e una key de respuesta
        /// </summary>
        /// <param name="key">Key de respuesta</param>
        /// <param name="value">Valor string</param>
        /// <returns>True si busqueda fue existosa</returns>
        public bool TryReadString (string key, out string value) {
            bool isSuccess = false;
            value = null;
            try {
                // NameValueCollection.Get returns null for a missing key and joins several values
                // stored under one key with commas.
                value = m_resultNameValues.Get (key);
                if (value != null) {
                    isSuccess = true;
                }
            } catch {
                Debug.Log (ResourceStrings.LookupString (-768010063));
            }

            return isSuccess;
        }

        /// <summary>
        /// Lee un valor en una key de respuesta
        /// </summary>
        /// <typeparam name="T">Tipo de valor</typeparam>
        /// <param name="key">Key de respuesta</param>
        /// <param name="value">Valor de ouput</param>
        /// <returns></returns>
        public bool TryReadValue<T> (string key, out T value) {
            bool isSuccess = false;
            T result = default (T);
            try {
                object stored = m_resultNameValues.Get (key);
                if (stored != null) {
                    // Stored values are strings, so this parses them. A value that cannot be
                    // converted throws; the exception is logged, value stays default(T) and the
                    // method returns false.
                    result = (T)System.Convert.ChangeType (stored, typeof (T));
                    isSuccess = true;
                }
            } catch {
                Debug.Log (ResourceStrings.LookupString (-768010063));
            }

            value = result;
            return isSuccess;
        }

        /// <summary>
        /// Lee la Key en una posición de la respuesta
        /// </summary>
        /// <param name="index">posición de la Key a leer</param>
        /// <returns>Lectura de la Key</returns>
        public string ReadKey (int index) {
            string key = string.Empty;

            if (index >= 0 && index < m_resultNameValues.Count) {
                key = m_resultNameValues.GetKey (index);
            }

            return key;
        }

        /// <summary>
        /// Read the values from a response index
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public string ReadValues (int index) {
            string value = string.Empty;

            if (index >= 0 && index < m_resultNameValues.Count) {
                value = m_resultNameValues.Get (index);
            }

            return value;
        }

        /// <summary>
        /// Log responses in console
        /// </summary>
        public void LogInfo () {
            int count = m_resultNameValues.Count;
            // Count is read once. Call this only after IsDone, because the worker clears and
            // refills the collection while it runs.
            for (int i = 0; i < count; i++) {
                Debug.Log (ReadKey (i) + ResourceStrings.LookupString (-768010068) + ReadValues (i));
            }
        }

        /// <summary>
        /// Tarea asyncorina
        /// </summary>
        /// <param name="state"></param>
        private void onRun (object state) {
            int cycle = 0;
            while (cycleDecision (ref cycle)) {
                // Sets the flag before each attempt, so time spent in the previous attempt and in
                // the retry delay is not counted against the new one.
                m_restartTime = true;

                switch (m_httpMethod) {
                    case HttpMethod.POST:
                        // requestMethod returns true on failure, so its result is the error flag
                        // itself; a later successful attempt clears it.
                        m_taskError = requestMethod (ResourceStrings.LookupString (-768010027));
                        break;
                    case HttpMethod.GET:
                        m_taskError = requestMethod (ResourceStrings.LookupString (-768010024));
                        break;

                    default:
                        m_taskError = true;
                        return;
                }
            }
        }

        private bool cycleDecision (ref int cycle) {
            bool cycleAction = false;
            // variable de control
            if (cycle == 0) {
                ++cycle;
                cycleAction = true;
            } else if (m_taskError) {
                ++cycle;
                if (cycle <= m_tryCount && decisionMaker ()) {
                    if (m_autoResetEvent == null) {
                        m_autoResetEvent = new AutoResetEvent (false);
                    } //fin

                    // Linear backoff clamped to 100..2000 ms. Cycle 2 waits 200 ms and cycle 3
                    // waits 400 ms; from cycle 12 on (200 * 11 = 2200) the wait is held at 2000.
                    int ms = 200 * (cycle - 1);
                    if (ms < 100) {
                        ms = 100;
                    } else if (ms > 2000) {
                        ms = 2000;
                    } //fin

                    m_autoResetEvent.WaitOne (ms);
                    cycleAction = true;

                    Debug.Log (ResourceStrings.LookupString (-768010034) + cycle.ToString ());
                }
            }

            return cycleAction;
        }

        /// <summary>
        /// Al parecer si se puede volver a intentar la conexión
        /// </summary>
        /// <returns></returns>
        private bool decisionMaker () {
            bool accepted = false;
            try {
                if (m_lastWebErrorCheck) {
                    // Only these connection-level failures are retried; a timeout is not. A
                    // protocol error that carries a response is judged by its status code below.
                    if (m_lastWebExceptionStatus == WebExceptionStatus.ConnectionClosed ||
                        m_lastWebExceptionStatus == WebExceptionStatus.NameResolutionFailure ||
                        m_lastWebExceptionStatus == WebExceptionStatus.ConnectFailure ||
                        m_lastWebExceptionStatus == WebExceptionStatus.SecureChannelFailure) {
                        accepted = true;
                    } //fin
                } else {
                    // Reached for HTTP responses, whether they came back through GetResponse or
                    // inside a WebException. Only 504 and 408 count as transient.
                    if (m_statusCode == HttpStatusCode.GatewayTimeout ||
                        m_statusCode == HttpStatusCode.RequestTimeout) {
                        accepted = true;
                    } //fin
                } //fin

                if (accepted) {
                    // The handler hears of the retry before the delay and before the next attempt
                    // starts.
                    if (m_downloadHandler != null) {
                        m_downloadHandler.OnRetry ();
                    } //fin
                } //fin
            } catch (System.Exception ex) {
                accepted = false;

                Debug.LogException (ex);
            } //fin

            return accepted;
        }

        private void setOptionsRequest (HttpWebRequest httpWebRequest) {
            // Copies the instance settings onto each new request; every attempt in dispatcher
            // builds a fresh HttpWebRequest and calls this.
            httpWebRequest.Timeout = m_timeout;
            httpWebRequest.ReadWriteTimeout = m_readWriteTimeout;
            httpWebRequest.AutomaticDecompression = m_decompressMethod;
            httpWebRequest.AllowAutoRedirect = m_allowRedirect;
            httpWebRequest.KeepAlive = m_keepAlive;

            httpWebRequest.AllowWriteStreamBuffering = false;
        }
        /// <summary>
        /// Metodo http para solicitar datos desde la url
        /// </summary>
        /// <param name="httpMethod">Tipo de solicitud POST - GET</param>
        /// <returns>True si la solicitud fallo</returns>
        private bool requestMethod (string httpMethod) {
            bool isSuccess = false;
            try {
                // Clears results from a previous attempt so a retry does not mix old keys with new
                // ones.
                m_resultNameValues.Clear ();

                string response = dispatcher (httpMethod);

                // The body text is stored under the response key next to the status entries added
                // by read. It is empty when a download handler consumed the body.
                m_resultNameValues.Add (ResourceStrings.LookupString (-768010098), response);

                // A response that begins with the looked-up marker string counts as a failed
                // attempt even though no exception occurred.
                if (!response.StartsWith (ResourceStrings.LookupString (-768010016))) {
                    isSuccess = true;
                }

                // Makes decisionMaker read m_statusCode rather than a WebException status left
                // from an earlier attempt.
                m_lastWebErrorCheck = false;
                // released...
                releasedDownloadHandler ();
            } catch (System.Exception ex) {
                // Network failures and HTTP error responses arrive as exceptions; tryOnNetErrors
                // records what is known for decisionMaker and for the caller.
                tryOnNetErrors (ex);

                // released...
                releasedDownloadHandler ();
            }

            // Inverted: true means the attempt failed, matching how onRun stores it in
            // m_taskError.
            return !isSuccess;
        }

        /// <summary>
        /// Released...
        /// </summary>
        private void releasedDownloadHandler () {
            try {
                if (m_downloadHandler != null) {
                    // Runs after every attempt, success or failure, so within one run the handler
                    // may be completed several times.
                    m_downloadHandler.CompleteContent ();
                }
            } catch (System.Exception ex) {
                Debug.Log (ex.ToString ());
            }
        }

        /// <summary>
        /// Despachador http
        /// </summary>
        /// <param name="httpMethod"></param>
        /// <returns></returns>
        private string dispatcher (string httpMethod) {
            HttpWebRequest webRequest = null;

            // Form fields matter only when present and non-empty; otherwise the else branch
            // requests m_uri as it stands.
            if (m_formFields != null && m_formFields.Count > 0) {
                // Compared with the same looked-up string that onRun passes for POST. Any other
                // method sends the fields in the URL instead of a body.
                if (httpMethod == ResourceStrings.LookupString (-768010027)) {
                    webRequest = (HttpWebRequest)HttpWebRequest.Create (m_uri);
                    webRequest.Method = httpMethod;

                    // set options
                    setOptionsRequest (webRequest);
                    webRequest.ContentType = m_formContentType;
                    // The body is not buffered, so its length is sent ahead of it.
                    webRequest.ContentLength = System.Text.Encoding.ASCII.GetByteCount (m_formFields.ToString ());

                    // send to server
                    using (System.IO.Stream requestStream = webRequest.GetRequestStream ()) {
                        m_formFields.WriteBytesStreamASCII (requestStream);
                        requestStream.Close ();
                    }
                } else {
                    // Built from OriginalString, so the URI text is used exactly as given,
                    // followed by a looked-up separator and m_formFields.ToString().
                    string newUri = m_uri.OriginalString + ResourceStrings.LookupString (-768009964) + m_formFields.ToString ();
                    webRequest = (HttpWebRequest)HttpWebRequest.Create (newUri);
                    webRequest.Method = httpMethod;

                    // set options
                    setOptionsRequest (webRequest);
                    webRequest.ContentType = m_formContentType;
                }
            } else {
                webRequest = (HttpWebRequest)HttpWebRequest.Create (m_uri);
                webRequest.Method = httpMethod;

                // set options
                setOptionsRequest (webRequest);
            } //fin

            return readResponseText (webRequest);
        }

        /// <summary>
        /// net errors check
        /// </summary>
        /// <param name="ex"></param>
        private void tryOnNetErrors (System.Exception ex) {
            // Reset first, so that only a WebException without a response makes decisionMaker use
            // the exception status.
            m_lastWebErrorCheck = false;
            string response = string.Empty;
            // msg error
            if (ex is WebException) {
                try {
                    WebException webException = (WebException)ex;
                    m_lastWebExceptionStatus = webException.Status;
                    m_lastWebErrorCheck = true;
                    m_resultNameValues.Add (ResourceStrings.LookupString (-768009956), webException.Status.ToString ());

                    // A WebException with a response, such as an HTTP 404 or 504, carries a status
                    // code. The cast and the stream read sit inside the inner try, so a failure
                    // there still yields a message.
                    HttpWebResponse webResponse = (HttpWebResponse)webException.Response;
                    if (webResponse != null) {
                        m_statusCode = webResponse.StatusCode;
                        // Switches decisionMaker from the exception status to m_statusCode, so 504
                        // and 408 responses become retryable.
                        m_lastWebErrorCheck = false;
                        m_resultNameValues.Add (ResourceStrings.LookupString (-768009983), ((int)webResponse.StatusCode).ToString ());
                        m_resultNameValues.Add (ResourceStrings.LookupString (-768009922), webResponse.StatusDescription);

                        using (System.IO.Stream stream = webResponse.GetResponseStream ()) {
                            using (System.IO.StreamReader streamReader = new System.IO.StreamReader (stream)) {
                                // The format takes four arguments: method name, absolute URI, the
                                // server's error body and the exception text.
                                response = string.Format (ResourceStrings.LookupString (-768009898),
                                    m_httpMethod.ToString (),
                                    m_uri.AbsoluteUri,
                                    streamReader.ReadToEnd (),
                                    ex.ToString ());
                            }
                        }
                        webResponse.Close ();
                    } else {
                        response = string.Format (ResourceStrings.LookupString (-768009898), m_httpMethod.ToString (),
                            m_uri.AbsoluteUri,
                            ResourceStrings.LookupString (-768009831),
                            ex.ToString ());
                    }
                } catch (System.Exception wex) {
                    response = string.Format (ResourceStrings.LookupString (-768009898), m_httpMethod.ToString (),
                        m_uri.AbsoluteUri,
                        ResourceStrings.LookupString (-768009819),
                        wex.ToString ());
                }
            } else {
                response = string.Format (ResourceStrings.LookupString (-768009898), m_httpMethod.ToString (),
                    m_uri.AbsoluteUri,
                    ResourceStrings.LookupString (-768009739),
                    ex.ToString ());
            }

            // Stored under the same key as a normal body, so TryGetResponseValues returns this
            // error text when the attempt failed.
            m_resultNameValues.Add (ResourceStrings.LookupString (-768010098), response);
            Debug.Log (response);
        }

        /// <summary>
        /// task upload download
        /// </summary>
        /// <param name="webRequest"></param>
        /// <returns></returns>
        private string readResponseText (WebRequest webRequest) {
            // The returned count is the number of bytes held in m_bufferCopy. It is 0 when a
            // download handler received the data or the body was empty.
            int size = read (webRequest);
            if (size > 0) {
                return System.Text.Encoding.UTF8.GetString (m_bufferCopy, 0, size);
            }

            return string.Empty;
        }

        /// <summary>
        /// read stream task
        /// </summary>
        /// <param name="webRequest"></param>
        /// <returns></returns>
        private int read (WebRequest webRequest) {

            if (m_buffer == null) {
                m_buffer = new byte[this.m_bufferSize];
            } //fin 
            // No copy buffer is needed when a handler takes the data; the non-OK branch allocates
            // one if it runs.
            if (m_bufferCopy == null && m_downloadHandler == null) {
                m_bufferCopy = new byte[this.m_bufferSize];
            } //fin 

            // Marks the status as unknown until a response arrives, so a GetResponse exception
            // without a response leaves no stale code from an earlier attempt.
            m_statusCode = HttpStatusCode.Unused;

            using (HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse ()) {
                m_statusCode = webResponse.StatusCode;

                m_resultNameValues.Clear ();
                m_resultNameValues.Add (ResourceStrings.LookupString (-768009983), ((int)webResponse.StatusCode).ToString ());
                m_resultNameValues.Add (ResourceStrings.LookupString (-768009922), webResponse.StatusDescription);

                // A response that arrives without an exception but with a status other than 200 is
                // reported as text and its body is not read; requestMethod then treats that text
                // as the response.
                if (webResponse.StatusCode != HttpStatusCode.OK) {
                    byte[] arrayNewBufferCopy = System.Text.Encoding.UTF8.GetBytes (
                        ResourceStrings.LookupString (-768009709) +
                        webResponse.StatusCode.ToString ()
                    );

                    if (m_bufferCopy == null) {
                        m_bufferCopy = new byte[arrayNewBufferCopy.Length <= this.m_bufferSize ?
                            this.m_bufferSize : arrayNewBufferCopy.Length];
                    } //fin
                    // An existing buffer that is too small is doubled past the message length; for
                    // example, a 40-byte message with a 32-byte buffer gives 80 bytes.
                    if (arrayNewBufferCopy.Length > m_bufferCopy.Length) {
                        System.Array.Resize (ref this.m_bufferCopy,
                            arrayNewBufferCopy.Length * 2);
                    } //fin

                    System.Buffer.BlockCopy (
                        arrayNewBufferCopy,
                        0,
                        m_bufferCopy,
                        0,
                        arrayNewBufferCopy.Length
                    );

                    // set size
                    return arrayNewBufferCopy.Length;
                }

                //==========descarga archivos por rango===========
                using (System.IO.BufferedStream bufferedStream = new System.IO.BufferedStream (webResponse.GetResponseStream (), m_bufferSize)) {
                    // not download handler
                    if (m_downloadHandler == null) {
                        int bufferSize = m_bufferCopy.Length;
                        int total = 0;
                        int size;
                        while ((size = bufferedStream.Read (m_buffer, 0, m_buffer.Length)) > 0) {
                            this.m_restartTime = true;

                            // Grows before copying whenever the block would reach the end. With
                            // 1024-byte buffers, the first full block makes 0 + 1024 >= 1024 true
                            // and doubles the buffer to 2048, and the next doubles it to 4096.
                            if (total + size >= bufferSize) {
                                System.Array.Resize (ref m_bufferCopy, bufferSize * 2);
                                bufferSize = m_bufferCopy.Length;
                            }

                            System.Buffer.BlockCopy (m_buffer, 0, m_bufferCopy, total, size);

                            total += size;
                        }

                        // set res
                        return total;
                    }

                    // download handler
                    m_downloadHandler.ReceiveContentLengthHeader (webResponse.ContentLength);
                    int bytesRead;
                    // Each block goes to the handler until the stream ends, the handler is
                    // canceled, or ReceiveData returns false.
                    while ((bytesRead = bufferedStream.Read (m_buffer, 0, m_buffer.Length)) > 0) {
                        this.m_restartTime = true;

                        if (!m_downloadHandler.IsCanceled ()) {
                            if (!m_downloadHandler.ReceiveData (m_buffer, bytesRead)) {
                                // A refusal or a cancel is recorded under a looked-up key together
                                // with the handler's type name, and the loop stops; read still
                                // returns 0 and no exception is raised.
                                m_resultNameValues.Add (ResourceStrings.LookupString (-768009719),
                                    ResourceStrings.LookupString (-768009672) +
                                    m_downloadHandler.GetType ().FullName);

                                break;
                            }
                        } else {
                            m_resultNameValues.Add (ResourceStrings.LookupString (-768009719),
                                m_downloadHandler.GetType ().FullName);

                            break;
                        }
                    }
                }
            }

            return 0;
        }
    }
}
