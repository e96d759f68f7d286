namespace Zalmevik.Cfw
{
    /// <summary>
    /// Whether a command-line option takes an argument.
    /// </summary>
    public enum Argument
    {
        None,
        Required,
        Optional
    }
}
