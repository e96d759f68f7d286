namespace Zalmevik.Cfw
{
    /// <summary>
    /// The product's event log writer; EventSource names the program its entries come from.
    /// </summary>
    public static class Event
    {
        public static string EventSource { get; set; }
    }
}
