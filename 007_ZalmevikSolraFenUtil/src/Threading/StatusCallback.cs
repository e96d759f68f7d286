namespace Zalmevik.SolraFen.Util.Threading
{
    /// <summary>
    /// Called on a listener control's UI thread when a worker thread's status changes.
    /// </summary>
    public delegate void StatusCallback(WorkerThreadStatusCode status);
}
