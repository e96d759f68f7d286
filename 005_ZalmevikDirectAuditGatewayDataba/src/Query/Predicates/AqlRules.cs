namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    /// <summary>
    /// The regular expressions of the AQL language. A predicate is a keyword, optionally prefixed
    /// by its target key ("wingui.user"), an operator and its values, as the predicates' ToAql
    /// methods write them.
    /// </summary>
    public static class AqlRules
    {
        /// <summary>
        /// A keyword, optionally with its target key.
        /// </summary>
        public const string KEYWORD = @"(?:(?<target>[A-Za-z_]\w*)\.)?(?<keyword>[A-Za-z_]\w*)";

        /// <summary>
        /// <c>keyword = "a" , "b"</c> (any of), <c>!=</c> (none of) or <c>*=</c> (all of). Values are
        /// quoted, or doubly quoted to keep a phrase; commas, AND or OR may stand between them.
        /// </summary>
        public const string AD_STRING_EQUAL_PATTERN = @"^\s*" + KEYWORD + @"\s*(?:(?<string_not_equal>!=)|(?<string_contain_all_equal>\*=)|=)\s*" + STRING_VALUE + @"(?:\s*(?:,|\bAND\b|\bOR\b)?\s*" + STRING_VALUE + @")*\s*$";

        private const string STRING_VALUE = "\"\"?(?<string>[^\"]*)\"\"?";

        private const string DATETIME_VALUE = "\"?(?<time>[0-9][^\"]*?)\"?";

        private const string DATETIME_IS = @"^\s*" + KEYWORD + @"\s+(?i:is)\s+(?<is_not>(?i:not)\s+)?";

        public const string DATETIME_BEFORE_PATTERN = DATETIME_IS + @"(?i:before)\s+" + DATETIME_VALUE + @"\s*$";

        public const string DATETIME_AFTER_PATTERN = DATETIME_IS + @"(?i:after)\s+" + DATETIME_VALUE + @"\s*$";

        public const string DATETIME_BETWEEN_PATTERN = DATETIME_IS + @"(?i:between)\s+" + DATETIME_VALUE + @"\s+(?i:and)\s+" + DATETIME_VALUE + @"\s*$";

        public const string DATETIME_PAST_PATTERN = DATETIME_IS + @"(?i:in_past)\s+(?<period>\d+\s*(?:day|hour|minute)s?)\s*$";

        public const string DATETIME_PREDEFINE_PATTERN = DATETIME_IS + @"(?i:in)\s+(?<predefined>(?i:today|yesterday|this\s+week|last\s+week|this\s+month|last\s+month|this\s+year|last\s+year))\s*$";
    }
}
