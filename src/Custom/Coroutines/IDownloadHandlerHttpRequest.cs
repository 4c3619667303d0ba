namespace Custom.Coroutines
{
    /// <summary>
    /// Receives the body of a RoutineHttpRequest as it is read, on the request's pool thread.
    /// </summary>
    public interface IDownloadHandlerHttpRequest
    {
        /// <summary>False stops the transfer.</summary>
        bool ReceiveData(byte[] data, int dataLength);
        /// <summary>Called before a new attempt, so partial data can be dropped.</summary>
        void OnRetry();
        /// <summary>Called when an attempt ends, whether it succeeded or not.</summary>
        void CompleteContent();
        void ReceiveContentLengthHeader(long contentLength);
        bool IsCanceled();
    }
}
