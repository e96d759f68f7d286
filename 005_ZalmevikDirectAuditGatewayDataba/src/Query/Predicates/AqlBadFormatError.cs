namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// Where and why AQL text could not be read.
    /// </summary>
    public class AqlBadFormatError
    {
        public AqlBadFormatError(int position, string text)
        {
            Position = position;
            Text = text;
        }

        public int Position { get; private set; }

        public string Text { get; private set; }

        public override string ToString()
        {
            return string.Format("{0} (at {1})", Text, Position);
        }
    }
}
