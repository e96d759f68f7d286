namespace Zalmevik.DirectAudit.GatewayDatabase.Query
{
    /// <summary>
    /// A named value of a query result row, such as a session's user or start time.
    /// </summary>
    public class Property
    {
        public Property(string name, PropertyType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; private set; }

        public PropertyType Type { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
