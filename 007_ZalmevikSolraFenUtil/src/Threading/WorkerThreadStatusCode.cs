namespace Zalmevik.SolraFen.Util.Threading
{
    /// <summary>
    /// The life of a worker thread: Pending after Start, Start and Running in RunOuter, then
    /// Stopped, Aborted or Error, and always Finish at the end.
    /// </summary>
    public enum WorkerThreadStatusCode
    {
        Uninitialized = 0,
        Pending,
        Start,
        Running,
        Stopped,
        Aborted,
        Error,
        Finish,
    }
}
