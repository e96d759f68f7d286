namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// One AQL condition on one keyword, built by the factory that owns the keyword. Declared in
    /// this namespace it hides System.Predicate&lt;T&gt; for the files here.
    /// </summary>
    public abstract class Predicate : Filter
    {
        private PredicateFactory m_factory;

        protected Predicate(PredicateFactory factory)
        {
            m_factory = factory;
        }

        public PredicateFactory Factory
        {
            get { return m_factory; }
        }

        /// <summary>
        /// Reads the predicate's own AQL text, for example <c>user = "bob"</c>.
        /// </summary>
        public abstract void Populate(string aqlPredicate);

        public abstract override string ToAql(bool fullName);

        public virtual string ToAqlDisplayString(bool fullName)
        {
            return ToAql(fullName);
        }

        public abstract bool CanMerge(Predicate predicate);

        public abstract override string GetWhereClause();

        public override string GetWhereClauseBigInt()
        {
            return GetWhereClause();
        }

        public abstract override object Clone();

        protected virtual void CloneBaseMembersTo(Predicate predicateClone)
        {
        }
    }
}
