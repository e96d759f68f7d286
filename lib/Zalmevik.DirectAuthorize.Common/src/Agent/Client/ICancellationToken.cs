namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// Lets the caller of a long task stop it: the task calls ThrowIfCancellationRequested
    /// between its steps.
    /// </summary>
    public interface ICancellationToken
    {
        void ThrowIfCancellationRequested();
    }
}
