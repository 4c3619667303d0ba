namespace UThreadPools
{
    /// <summary>
    /// Body of a UThreadTask, run on a pool thread with the task's state object.
    /// </summary>
    public delegate void UThreadCallback(object stateObject);
}
