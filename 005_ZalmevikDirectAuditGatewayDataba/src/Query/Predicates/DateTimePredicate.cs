/*
 * Models one date/time filter of an AQL query. A predicate is set up by an Init overload or by
 * Populate, which parses AQL text into a before, after or between bound, a count of recent days,
 * hours or minutes, or a named calendar period. ToAql and ToAqlDisplayString write it back with
 * UTC or local times. GetWhereClause and GetWhereClauseBigInt build conditions on the factory's
 * column as UTC text or UTC ticks, and resolve relative periods against the local clock on each
 * call. The nested DateTimeRange converts predicates to interval lists, combines them, and
 * converts them back.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;

using Zalmevik.DirectAudit.Common;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.Tables;

namespace Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates
{
    public class DateTimePredicate : Predicate
    {
        /// <summary>
        /// Selects which fields hold meaning. Before, After and Between use m_dateTime1, and
        /// Between also uses m_dateTime2. InPastPeriod uses m_numUnit and m_unit, and Predefined
        /// uses m_predefined. Rendering, SQL building and CanMerge ignore the other fields.
        /// </summary>
        public enum OperationType
        {
            Before = 0,
            After = 1,
            Between = 2,
            InPastPeriod = 3,
            Predefined = 4,
        };
        /// <summary>
        /// Unit for InPastPeriod. Day counts whole calendar days including today, while Hour and
        /// Minute count back from the current moment.
        /// </summary>
        public enum TimeUnit
        {
            Hour = 0,
            Day = 1,
            Minute = 2,
        };
        /// <summary>
        /// Named calendar periods. GetPredefinedDateTime resolves each one to a half-open local
        /// span, and weeks start on Sunday.
        /// </summary>
        public enum PredefinedTime
        {
            Today = 0,
            Yesterday = 1,
            ThisWeek = 2,
            LastWeek = 3,
            ThisMonth = 4,
            LastMonth = 5,
            ThisYear = 6,
            LastYear = 7,
        };
        protected OperationType     m_operation;
        /// <summary>
        /// Set by Populate when the matched text carries the is_not group, or through IsNegated. It
        /// is applied last: it wraps the SQL in NOT, it inverts the range in FromPredicate, and it
        /// inserts "not" in AQL.
        /// </summary>
        protected bool              m_isNegated;
        /// <summary>
        /// Fixed time for Before and After, and the start of Between. It stays MinValue until an
        /// Init sets it.
        /// </summary>
        protected DateTime          m_dateTime1         = DateTime.MinValue;
        protected DateTime          m_dateTime2         = DateTime.MinValue;
        /// <summary>
        /// Count for InPastPeriod. It starts at 1, and Init keeps it positive.
        /// </summary>
        protected int               m_numUnit           = 1;
        protected TimeUnit          m_unit;
        protected PredefinedTime    m_predefined;

        /// <summary>
        /// m_operation starts at its default, Before, so a new instance acts as "before
        /// DateTime.MinValue" until Init or Populate runs.
        /// </summary>
        public DateTimePredicate(DateTimePredicateFactory factory)
            : base(factory)
        {
        }
        /// <summary>
        /// Sets a fixed-time filter. For Before and After only dateTime1 is stored, and m_dateTime2
        /// keeps its previous value. Other operations throw ArgumentException, as does Between with
        /// a start later than its end. Equal times are accepted.
        /// </summary>
        public void Init(OperationType operation, DateTime dateTime1, DateTime dateTime2)
        {
            if (operation != OperationType.Before && operation != OperationType.After && operation != OperationType.Between)
            {
                throw new ArgumentException("This constructor is for Before, After and Between only");
            }
            if (operation == OperationType.Between && dateTime1 > dateTime2)
            {
                throw new ArgumentException("The 2nd DateTime parameter should be greater than the 1st one");
            }
            m_operation = operation;
            if (operation == OperationType.Between)
            {
                if (dateTime1 > dateTime2)
                {
                    m_dateTime1      = dateTime2;
                    m_dateTime2      = dateTime1;
                }
                else
                {
                    m_dateTime1      = dateTime1;
                    m_dateTime2      = dateTime2;
                }
            }
            else
            {
                m_dateTime1 = dateTime1;
            }
        }
        /// <summary>
        /// Sets a window that ends now. Counts of zero or less throw ArgumentException, and any
        /// TimeUnit value is stored as given.
        /// </summary>
        public void Init(int numUnit, TimeUnit unit)
        {
            if (numUnit <= 0)
            {
                throw new ArgumentException("numUnit must be > 1");
            }
            m_operation     = OperationType.InPastPeriod;
            m_numUnit       = numUnit;
            m_unit          = unit;
        }
        /// <summary>
        /// Sets a named calendar period. The span itself is computed only when SQL or a range is
        /// built, so it follows the clock at that time.
        /// </summary>
        public void Init(PredefinedTime predefined)
        {
            m_operation     = OperationType.Predefined;
            m_predefined    = predefined;
        }
        /// <summary>
        /// Narrows the base factory to DateTimePredicateFactory, the type the constructor requires,
        /// so the date/time factory's members such as DbColumn can be read.
        /// </summary>
        public new DateTimePredicateFactory Factory
        {
            get => (DateTimePredicateFactory)base.Factory;
        }

        /// <summary>
        /// Returns the lower bound of an InPastPeriod filter, read from the local clock when
        /// called. The same predicate therefore yields a later bound each time it is evaluated.
        /// </summary>
        private static DateTime GetLastPeriodDateTime(TimeUnit unit, int numUnit)
        {
            // Start time = Events in last Day/Hour/Minute.
            DateTime dt;
            if (unit == TimeUnit.Day)
            {
                // 'Today' is 00:00.0000, last day is the last day including today. numUnit=1 => last day is today.
                DateTime today = DateTime.Today;
                dt = today.AddDays(-(numUnit - 1));
            }
            else if (unit == TimeUnit.Hour)
            {
                DateTime now = DateTime.Now;
                // For example, numUnit=2 at 14:30 gives 12:30 on the same day. Unlike Day, this is
                // a rolling window that is not aligned to midnight.
                dt = now.AddHours(-numUnit);
            }
            else
            {
                // Every unit other than Day and Hour counts minutes back from now.
                dt = DateTime.Now.AddMinutes(-numUnit);
            }
            return dt;
        }
        // Get DateTime range defined by the predefined type.
        private static void GetPredefinedDateTime(PredefinedTime predefined, out DateTime from, out DateTime to)
        {
            // An enum value not listed below leaves both bounds at MinValue, which is an empty
            // span.
            from = to = DateTime.MinValue;
            // All spans are half-open, from inclusive and to exclusive, and are built from local
            // midnight. The where-clause builders compare with >= from and < to.
            DateTime today = DateTime.Today;
            switch (predefined)
            {
                case PredefinedTime.Today:
                    from = today;
                    to = today.AddDays(1);
                    break;
                case PredefinedTime.Yesterday:
                    from = today.AddDays(-1);
                    to = today;
                    break;
                case PredefinedTime.ThisWeek:
                    {
                        // Steps back day by day to the most recent Sunday, which is today itself
                        // on a Sunday. For example, on a Wednesday it steps back three days, and
                        // the span runs seven days from that Sunday.
                        DateTime day = today;
                        while (day.DayOfWeek != DayOfWeek.Sunday)
                        {
                            day = day.AddDays(-1);
                        }
                        from = day;
                        to = day.AddDays(7);
                        break;
                    }
                case PredefinedTime.LastWeek:
                    {
                        DateTime day = today;
                        while (day.DayOfWeek != DayOfWeek.Sunday)
                        {
                            day = day.AddDays(-1);
                        }
                        // Covers the seven days before this week's Sunday and ends at that
                        // Sunday's midnight.
                        from = day.AddDays(-7);
                        to = day;
                        break;
                    }
                case PredefinedTime.ThisMonth:
                    // Stepping back today.Day - 1 days lands on the 1st. For example, on the 17th
                    // it subtracts 16 days, and adding the month's length then gives the 1st of
                    // the next month.
                    from = today.AddDays(-(today.Day - 1));
                    to = from.AddDays(DateTime.DaysInMonth(today.Year, today.Month));
                    break;
                case PredefinedTime.LastMonth:
                    // AddMonths(-1) from the 1st lands on the 1st of the previous month, whatever
                    // that month's length.
                    to = today.AddDays(-(today.Day - 1));
                    from = to.AddMonths(-1);
                    break;
                case PredefinedTime.ThisYear:
                    // The Local kind makes ToUniversalTime convert these bounds the same way as
                    // the DateTime.Today-based ones.
                    from = new DateTime(today.Year, 1, 1, 0, 0, 0, DateTimeKind.Local);
                    to = new DateTime(today.Year + 1, 1, 1, 0, 0, 0, DateTimeKind.Local);
                    break;
                case PredefinedTime.LastYear:
                    from = new DateTime(today.Year - 1, 1, 1, 0, 0, 0, DateTimeKind.Local);
                    to = new DateTime(today.Year, 1, 1, 0, 0, 0, DateTimeKind.Local);
                    break;
            }
        }


        /// <summary>
        /// Reports whether another predicate selects the same filter. It must be a
        /// DateTimePredicate with the same operation, the same parameters for that operation and
        /// the same negation. Predefined and InPastPeriod compare the stored settings, not the
        /// resolved times.
        /// </summary>
        override public bool CanMerge(Predicate predicate)
        {
            bool canMerge = false;
            if (predicate is DateTimePredicate)
            {
                DateTimePredicate other = (DateTimePredicate)predicate;
                if (this.m_operation == other.m_operation)
                {
                    switch (this.m_operation)
                    {
                        case OperationType.Before:
                        case OperationType.After:
                            // Before and After do not compare m_dateTime2, which they do not use.
                            canMerge = (this.m_dateTime1 == other.m_dateTime1) && (this.m_isNegated == other.m_isNegated);
                            break;
                        case OperationType.Between:
                            canMerge = (this.m_dateTime1 == other.m_dateTime1) && 
                                       (this.m_dateTime2 == other.m_dateTime2) &&
                                       (this.m_isNegated == other.m_isNegated);
                            break;
                        case OperationType.InPastPeriod:
                            canMerge = (this.m_numUnit == other.m_numUnit) && 
                                       (this.m_unit == other.m_unit) &&
                                       (this.m_isNegated == other.m_isNegated);
                            break;
                        case OperationType.Predefined:
                            canMerge = (this.m_predefined == other.m_predefined) && (this.m_isNegated == other.m_isNegated);
                            break;
                    }
                }
            }
            return canMerge;
        }
        /// <summary>
        /// Parses one AQL date/time predicate into this instance. It tries the before, after,
        /// between, in-past and predefined patterns from AqlRules in that order, and the first
        /// pattern that matches decides the operation. Text that matches none of them throws
        /// AqlBadFormatException.
        /// </summary>
        override public void Populate(string aqlPredicate)
        {
            bool matched = false;
            Match matchPredicate = Regex.Match(aqlPredicate, AqlRules.DATETIME_BEFORE_PATTERN);
            if (matchPredicate.Success)
            {
                matched = true;
                // DateTime.Parse follows the current culture and converts a time carrying a UTC
                // marker to local time. Text it cannot read throws FormatException out of
                // Populate.
                DateTime dateTime = DateTime.Parse(matchPredicate.Groups["time"].Value);
                Init(OperationType.Before, dateTime, DateTime.MinValue);
            }
            else
            {
                matchPredicate = Regex.Match(aqlPredicate, AqlRules.DATETIME_AFTER_PATTERN);
                if (matchPredicate.Success)
                {
                    matched = true;
                    DateTime dateTime = DateTime.Parse(matchPredicate.Groups["time"].Value);
                    Init(OperationType.After, dateTime, DateTime.MinValue);
                }
                else
                {
                    matchPredicate = Regex.Match(aqlPredicate, AqlRules.DATETIME_BETWEEN_PATTERN);
                    if (matchPredicate.Success)
                    {
                        matched = true;
                        // The time group captures twice in the between pattern: captures[0] is the
                        // start and captures[1] is the end.
                        CaptureCollection captures = matchPredicate.Groups["time"].Captures;
                        DateTime dateTime1 = DateTime.Parse(captures[0].Value);

                        DateTime dateTime2 = DateTime.MinValue;
                        try
                        {
                            dateTime2 = DateTime.Parse(captures[1].Value);
                        }
                        catch (FormatException)
                        {
                            // An end bound that does not parse but starts with 9999-12-31 is read
                            // as DateTime.MaxValue, the open end that the where-clause builders
                            // test for. Any other unreadable end is rethrown.
                            string end = captures[1].Value;
                            if (!String.IsNullOrEmpty(end) && end.StartsWith("9999-12-31"))
                            {
                                dateTime2 = DateTime.MaxValue;
                            }
                            else
                            {
                                throw;
                            }
                        }
                        // A date-only end bound covers the whole day. For example, 2020-05-01
                        // becomes 2020-05-01 23:59:59, and 9999-12-31 the end of time as above.
                        if (dateTime2.TimeOfDay == TimeSpan.Zero && 
                            captures[1].Value.IndexOf(':') == -1)
                        {
                            dateTime2 = dateTime2.Add(new TimeSpan(23, 59, 59));
                        }
                        Init(OperationType.Between, dateTime1, dateTime2);
                    }
                    else
                    {
                        matchPredicate = Regex.Match(aqlPredicate, AqlRules.DATETIME_PAST_PATTERN);
                        if (matchPredicate.Success)
                        {
                            matched = true;
                            string period = matchPredicate.Groups["period"].Value;
                            // Splits the period text into its first run of digits and one of day,
                            // hour or minute. For example, "12 hour" gives number 12 and unit
                            // hour.
                            Match subMatch = Regex.Match(period, "(?<number>\\d+)\\s*(?<unit>day|hour|minute)");
                            // A count too large for int makes int.Parse throw OverflowException,
                            // and Init rejects a count of 0.
                            int number = int.Parse(subMatch.Groups["number"].Value);
                            string unit = subMatch.Groups["unit"].Value;
                            TimeUnit timeUnit;
                            // Any unit other than day or hour becomes Minute.
                            if (string.Compare(unit, "day", true) == 0)
                            {
                                timeUnit = TimeUnit.Day;
                            }
                            else
                            {
                                if (string.Compare(unit, "hour", true) == 0)
                                {
                                    timeUnit = TimeUnit.Hour;
                                }
                                else
                                {
                                    timeUnit = TimeUnit.Minute;
                                }
                            }
                            Init(number, timeUnit);
                        }
                        else
                        {
                            matchPredicate = Regex.Match(aqlPredicate, AqlRules.DATETIME_PREDEFINE_PATTERN);
                            if (matchPredicate.Success)
                            {
                                matched = true;
                                string predefined = matchPredicate.Groups["predefined"].Value;
                                PredefinedTime predefinedType;
                                // Names are compared ignoring case. Any text not matched by the
                                // earlier branches is taken as LastYear.
                                if (string.Compare(predefined, "today", true) == 0)
                                {
                                    predefinedType = PredefinedTime.Today;
                                }
                                else if (string.Compare(predefined, "yesterday", true) == 0)
                                {
                                    predefinedType = PredefinedTime.Yesterday;
                                }
                                else if (string.Compare(predefined, "this week", true) == 0)
                                {
                                    predefinedType = PredefinedTime.ThisWeek;
                                }
                                else if (string.Compare(predefined, "last week", true) == 0)
                                {
                                    predefinedType = PredefinedTime.LastWeek;
                                }
                                else if (string.Compare(predefined, "this month", true) == 0)
                                {
                                    predefinedType = PredefinedTime.ThisMonth;
                                }
                                else if (string.Compare(predefined, "last month", true) == 0)
                                {
                                    predefinedType = PredefinedTime.LastMonth;
                                }
                                else if (string.Compare(predefined, "this year", true) == 0)
                                {
                                    predefinedType = PredefinedTime.ThisYear;
                                }
                                else
                                {
                                    predefinedType = PredefinedTime.LastYear;
                                }
                                Init(predefinedType);
                            }
                        }
                    }
                }
            }
            // matchPredicate is the last match tried, which is the successful one whenever a
            // pattern matched. A failed match has no successful groups, so negation is set only on
            // a match.
            if (matchPredicate.Groups["is_not"].Success)
            {
                m_isNegated = true;
            }
            if (!matched)
            {
                string message = string.Format("invalid predicate '{0}'", aqlPredicate);
                throw new AqlBadFormatException(new AqlBadFormatError(0, message));
            }
        }
        /// <summary>
        /// Writes the predicate as AQL with times in UTC in the universal sortable "u" form,
        /// yyyy-MM-dd HH:mm:ssZ. DateTime.Parse in Populate reads that form back as the same
        /// instant, but fractions of a second are dropped.
        /// </summary>
        override public string ToAql(bool fullName)
        {
            return GetAql(fullName, m_dateTime1.ToUniversalTime().ToString("u"),
                m_dateTime2.ToUniversalTime().ToString("u"));
        }
        /// <summary>
        /// Writes the same AQL with local times and no zone marker, using the same pattern as
        /// DateTimeCustomeFormat.Format.
        /// </summary>
        override public string ToAqlDisplayString(bool fullName)
        {
            return GetAql(fullName, m_dateTime1.ToString("yyyy-MM-dd HH:mm:ss"),
                m_dateTime2.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        // Toggle displays the utc time and non utc time
        private string GetAql(bool fullName, string dateTime1, string dateTime2)
        {
            string aql = null;
            // With fullName, the keyword is prefixed by the target keyword and a dot. The second
            // time text is used only by Between.
            string keywordFullName = (fullName ? Factory.TargetKeyword + "." : string.Empty) + Factory.Keyword;
            // A null format argument renders as empty text. Non-negated predicates therefore read
            // "keyword is before time", and negated ones read "keyword is not before time".
            string is_not = "not ";
            switch (m_operation)
            {
                case OperationType.Before:
                    aql = string.Format("{0} is {2}before {1}", keywordFullName, dateTime1, m_isNegated ? is_not : null);
                    break;
                case OperationType.After:
                    aql = string.Format("{0} is {2}after {1}", keywordFullName, dateTime1, m_isNegated ? is_not : null);
                    break;
                case OperationType.Between:
                    aql = string.Format("{0} is {3}between {1} and {2}", keywordFullName, dateTime1, dateTime2, m_isNegated ? is_not : null);
                    break;
                case OperationType.InPastPeriod:
                    string unit = null;
                    switch (m_unit)
                    {
                        case TimeUnit.Day:
                            unit = "day";
                            break;
                        case TimeUnit.Hour:
                            unit = "hour";
                            break;
                        case TimeUnit.Minute:
                            unit = "minute";
                            break;
                    }
                    // {1:d} writes the count as a plain integer, and the unit stays singular, for
                    // example "... is in_past 3 hour".
                    aql = string.Format("{0} is {3}in_past {1:d} {2}", keywordFullName, m_numUnit, unit, m_isNegated ? is_not : null);
                    break;
                case OperationType.Predefined:
                    string predefined = null;
                    switch (m_predefined)
                    {
                        case PredefinedTime.Today:
                            predefined = "today";
                            break;
                        case PredefinedTime.Yesterday:
                            predefined = "yesterday";
                            break;
                        case PredefinedTime.ThisWeek:
                            predefined = "this week";
                            break;
                        case PredefinedTime.LastWeek:
                            predefined = "last week";
                            break;
                        case PredefinedTime.ThisMonth:
                            predefined = "this month";
                            break;
                        case PredefinedTime.LastMonth:
                            predefined = "last month";
                            break;
                        case PredefinedTime.ThisYear:
                            predefined = "this year";
                            break;
                        case PredefinedTime.LastYear:
                            predefined = "last year";
                            break;
                    }
                    // For example, a negated LastWeek predicate gives "... is not in last week".
                    aql = string.Format("{0} is {2}in {1}", keywordFullName, predefined, m_isNegated ? is_not : null);
                    break;
            }
            return aql;
        }
        /// <summary>
        /// Builds the SQL condition on the factory's column against quoted UTC times in the
        /// sortable "s" form, yyyy-MM-ddTHH:mm:ss, without fractions of a second. Before and After
        /// compare strictly, and relative periods are resolved against the clock at call time.
        /// </summary>
        override public string GetWhereClause()
        {
            // A factory without a column gets 1=2, a condition that no row satisfies. This return
            // also skips the negation wrap below.
            if (this.Factory.DbColumn == null)
            {
                return "1=2";
            }
            string whereClause = null;
            switch (m_operation)
            {
                case OperationType.Before:
                    whereClause = SqlHelper.Build(Factory.DbColumn, "<", "'" + m_dateTime1.ToUniversalTime().ToString("s") + "'");
                    break;
                case OperationType.After:
                    whereClause = SqlHelper.Build(Factory.DbColumn, ">", "'" + m_dateTime1.ToUniversalTime().ToString("s") + "'");
                    break;
                case OperationType.Between:
                    // The end is tested against DateTime.MaxValue by formatting both values after
                    // the same UTC conversion with default ToString, which shows no fractions of a
                    // second.
                    if (m_dateTime2.ToUniversalTime().ToString().Equals(DateTime.MaxValue.ToUniversalTime().ToString()))
                    {
                        // With an open end, the column must be at or before the start second,
                        // where .999 takes in its fractions. Session.EndTime must also be at or
                        // after the start, or null.
                        whereClause = SqlHelper.Build(Factory.DbColumn, "<=", "'" + m_dateTime1.ToUniversalTime().ToString("s") + ".999'",
                                                      "AND",
                                                      "(",
                                                      Session.EndTime, ">=", "'" + m_dateTime1.ToUniversalTime().ToString("s") + "'",
                                                      "OR",
                                                      Session.EndTime, "is", "null",
                                                      ")");
                    }
                    else
                    {
                        // Both bounds are exclusive, so rows exactly at the start or end time are
                        // left out.
                        whereClause = SqlHelper.Build(Factory.DbColumn, ">", "'" + m_dateTime1.ToUniversalTime().ToString("s") + "'",
                                                      "AND",
                                                      Factory.DbColumn, "<", "'" + m_dateTime2.ToUniversalTime().ToString("s") + "'");
                    }
                    break;
                case OperationType.InPastPeriod:
                    DateTime dt = GetLastPeriodDateTime(m_unit, m_numUnit);
                    // There is no upper bound, so rows dated after now also match.
                    whereClause = SqlHelper.Build(Factory.DbColumn, ">=", "'" + dt.ToUniversalTime().ToString("s") + "'");
                    break;
                case OperationType.Predefined:
                    DateTime from, to;
                    GetPredefinedDateTime(m_predefined, out from, out to);
                    // The half-open span from GetPredefinedDateTime: from is included and to is
                    // excluded.
                    whereClause = SqlHelper.Build(Factory.DbColumn, ">=", "'" + from.ToUniversalTime().ToString("s") + "'",
                                                  "AND",
                                                  Factory.DbColumn, "<", "'" + to.ToUniversalTime().ToString("s") + "'");
                    break;
            }
            // Negation wraps the whole condition, as in NOT (a AND b), so Between and Predefined
            // spans are inverted as a unit.
            if (m_isNegated && !String.IsNullOrEmpty(whereClause))
            {
                whereClause = String.Format("NOT ({0})", whereClause);
            }
            return whereClause;
        }
        /// <summary>
        /// Builds the same conditions as GetWhereClause for a column holding UTC tick counts, the
        /// 100-nanosecond units of DateTime. The values keep their full precision and are passed to
        /// SqlHelper.Build as numbers.
        /// </summary>
        override public string GetWhereClauseBigInt()
        {
            string whereClause = null;
            switch (m_operation)
            {
                case OperationType.Before:
                    whereClause = SqlHelper.Build(Factory.DbColumn, "<", m_dateTime1.ToUniversalTime().Ticks);
                    break;
                case OperationType.After:
                    whereClause = SqlHelper.Build(Factory.DbColumn, ">", m_dateTime1.ToUniversalTime().Ticks);
                    break;
                case OperationType.Between:
                    if (m_dateTime2.ToUniversalTime().ToString().Equals(DateTime.MaxValue.ToUniversalTime().ToString()))
                    {
                        // The open-end case compares Session.EndTime with ticks too. Here the
                        // start bound is the exact tick count, with no .999 added.
                        whereClause = SqlHelper.Build(Factory.DbColumn, "<=", m_dateTime1.ToUniversalTime().Ticks,
                          "AND",
                          "(",
                          Session.EndTime, ">=", m_dateTime1.ToUniversalTime().Ticks,
                          "OR",
                          Session.EndTime, "is", "null",
                          ")");
                    }
                    else
                    {
                        whereClause = SqlHelper.Build(Factory.DbColumn, ">", m_dateTime1.ToUniversalTime().Ticks,
                                                      "AND",
                                                      Factory.DbColumn, "<", m_dateTime2.ToUniversalTime().Ticks);
                    }                    
                    break;
                case OperationType.InPastPeriod:
                    DateTime dt = GetLastPeriodDateTime(m_unit, m_numUnit);
                    whereClause = SqlHelper.Build(Factory.DbColumn, ">=", dt.ToUniversalTime().Ticks);
                    break;
                case OperationType.Predefined:
                    DateTime from, to;
                    GetPredefinedDateTime(m_predefined, out from, out to);
                    whereClause = SqlHelper.Build(Factory.DbColumn, ">=", from.ToUniversalTime().Ticks,
                                                  "AND",
                                                  Factory.DbColumn, "<", to.ToUniversalTime().Ticks);
                    break;
            }
            if (m_isNegated && !String.IsNullOrEmpty(whereClause))
            {
                whereClause = String.Format("NOT ({0})", whereClause);
            }
            return whereClause;
        }

        /// <summary>
        /// Clones the factory first and builds the copy on that clone, then copies this predicate's
        /// state onto the new instance.
        /// </summary>
        public override object Clone()
        {
            DateTimePredicateFactory factory = (DateTimePredicateFactory)Factory.Clone();
            DateTimePredicate clone = new DateTimePredicate(factory);
            CloneBaseMembersTo(clone);
            return clone;
        }

        /// <summary>
        /// Copies base members, negation and the operation's parameters by replaying the matching
        /// Init overload, so Between's order check runs again on the copied times.
        /// </summary>
        protected virtual void CloneBaseMembersTo(Predicate predicateClone)
        {
            base.CloneBaseMembersTo(predicateClone);
            DateTimePredicate clone = (DateTimePredicate)predicateClone;
            // Init does not touch m_isNegated, so copying it before the Init call below keeps it.
            clone.m_isNegated = m_isNegated;
            switch (m_operation)
            {
                case OperationType.Before:
                case OperationType.After:
                case OperationType.Between:
                    clone.Init(m_operation, m_dateTime1, m_dateTime2);
                    break;
                case OperationType.InPastPeriod:
                    clone.Init(m_numUnit, m_unit);
                    break;
                case OperationType.Predefined:
                    clone.Init(m_predefined);
                    break;
            }
        }

        public OperationType FilterType
        {
            get => m_operation;
        }
        public DateTime FirstTime
        {
            get => m_dateTime1;
        }
        /// <summary>
        /// Set only by Between. For other operations it holds whatever an earlier Init left, which
        /// is DateTime.MinValue on a fresh instance.
        /// </summary>
        public DateTime SecondTime
        {
            get => m_dateTime2;
        }
        public int UnitNumber
        {
            get => m_numUnit;
        }
        public TimeUnit Unit
        {
            get => m_unit;
        }
        public PredefinedTime Predefined
        {
            get => m_predefined;
        }
        public bool IsNegated
        {
            get => m_isNegated;
            // Every later AQL, SQL and range result reads m_isNegated when called, so setting it
            // after Populate changes them all.
            set => m_isNegated = value;
        }

        /// <summary>
        /// A combination of multiple DateTime ranges. The DateTime ranges are ordered and disjoint.
        /// </summary>
        public class DateTimeRange
        {
            /// <summary>
            /// One interval whose bounds are put in order on construction. The And and Or tests
            /// treat both ends as included, so intervals that only touch count as overlapping.
            /// </summary>
            class RangeItem
            {
                public DateTime Start;
                public DateTime End;
                public RangeItem(DateTime start, DateTime end)
                {
                    // Reversed bounds are swapped, so a RangeItem is never inverted.
                    if (start <= end)
                    {
                        this.Start = start;
                        this.End = end;
                    }
                    else
                    {
                        this.Start = end;
                        this.End = start;
                    }
                }
            }

            /// <summary>
            /// The intervals of this range. And and Or build new lists rather than editing this
            /// one, though ranges can share RangeItem objects.
            /// </summary>
            LinkedList<RangeItem> m_list = new LinkedList<RangeItem>();
            /// <summary>
            /// Instances come only from Empty and All, or from And and Or.
            /// </summary>
            private DateTimeRange() { }

            /// <summary>
            /// Returns a new empty range on each read, so a caller's changes do not reach other
            /// callers.
            /// </summary>
            public static DateTimeRange Empty
            {
                get => new DateTimeRange();
            }

            /// <summary>
            /// Returns one interval from DateTime.MinValue to DateTime.MaxValue, again new on each
            /// read.
            /// </summary>
            public static DateTimeRange All
            {
                get
                {
                    DateTimeRange range = new DateTimeRange();
                    range.m_list.AddLast(new RangeItem(DateTime.MinValue, DateTime.MaxValue));
                    return range;
                }
            }

            /// <summary>
            /// Empties this instance in place, unlike And and Or, which return new ranges.
            /// </summary>
            public void Clear()
            {
                this.m_list.Clear();
            }

            /// <summary>
            /// Intersects the range with one interval and returns a new range. Nodes are compared
            /// with the interval in list order: covered nodes are kept whole, overlaps are clipped
            /// and disjoint nodes are dropped. The walk stops once a node reaches past the
            /// interval's end. For example, {[1,3],[5,8]} And [2,6] gives {[2,3],[5,6]}.
            /// </summary>
            public DateTimeRange And(DateTime start, DateTime end)
            {
                LinkedList<RangeItem> newList = new LinkedList<RangeItem>();
                RangeItem rangeItem = new RangeItem(start, end);
                bool added = false;
                for (LinkedListNode<RangeItem> node = m_list.First; !added && node != null; node = node.Next)
                {
                    // The interval covers the whole node, so the node is kept as is and the walk
                    // continues.
                    if (rangeItem.Start <= node.Value.Start && rangeItem.End >= node.Value.End)
                    {
                        newList.AddLast(node.Value);
                    }
                    else if (rangeItem.Start >= node.Value.Start && rangeItem.End <= node.Value.End)
                    {
                        // The node holds the whole interval, so the intersection is the interval
                        // itself and no later node can overlap it.
                        newList.AddLast(rangeItem);
                        added = true;
                    }
                    else if (rangeItem.Start <= node.Value.Start && rangeItem.End <= node.Value.End && rangeItem.End >= node.Value.Start)
                        // RangeItem                    D                  E
                        // node.Value           A               B                 C
                        {
                            // The interval ends inside this node, so the node's start up to the
                            // interval's end is kept.
                            newList.AddLast(new RangeItem(node.Value.Start, rangeItem.End));
                            added = true;
                        }
                        else if (rangeItem.Start >= node.Value.Start && rangeItem.End >= node.Value.End && rangeItem.Start <= node.Value.End)
                            // RangeItem                    D                  E
                            // node.Value           A               B                 C
                            {
                                // The interval starts inside this node, so the interval's start up
                                // to the node's end is kept, and later nodes may still overlap.
                                newList.AddLast(new RangeItem(rangeItem.Start, node.Value.End));
                            }
                }
                DateTimeRange newDateTimeRange = new DateTimeRange();
                newDateTimeRange.m_list = newList;
                return newDateTimeRange;
            }

            /// <summary>
            /// Intersects with every interval of another range and appends the pieces in the order
            /// of that range's intervals. An empty argument gives an empty range.
            /// </summary>
            public DateTimeRange And(DateTimeRange range)
            {
                DateTimeRange newDateTimeRange = new DateTimeRange();
                foreach (RangeItem item in range.m_list)
                {
                    DateTimeRange tmpRange = And(item.Start, item.End);
                    foreach (RangeItem newItem in tmpRange.m_list)
                    {
                        newDateTimeRange.m_list.AddLast(newItem);
                    }
                }
                return newDateTimeRange;
            }

            /// <summary>
            /// Unions one interval into the range and returns a new range whose list starts with
            /// the interval being added. Nodes it covers are dropped, and nodes overlapping its
            /// start widen it. For example, {[1,3]} Or [2,6] first heads the list with [2,6], then
            /// node [1,3] widens it to {[1,6]}.
            /// </summary>
            public DateTimeRange Or(DateTime start, DateTime end)
            {
                LinkedList<RangeItem> newList = new LinkedList<RangeItem>();
                RangeItem rangeItem = new RangeItem(start, end);
                newList.AddLast(rangeItem);
                bool added = false;
                for (LinkedListNode<RangeItem> node = m_list.First; node != null; node = node.Next)
                {
                    // Once a node has absorbed the interval, the remaining nodes are copied
                    // unchanged.
                    if (added)
                    {
                        newList.AddLast(node.Value);
                    }
                    else if (rangeItem.Start <= node.Value.Start && rangeItem.End >= node.Value.End)
                    {
                        // skip
                    }
                    else if (rangeItem.Start >= node.Value.Start && rangeItem.End <= node.Value.End)
                    {
                        newList.AddLast(node.Value);
                        added = true;
                    }
                    else if (rangeItem.Start <= node.Value.Start && rangeItem.End <= node.Value.End && node.Value.Start <= rangeItem.End) {
                        // RangeItem         D                  E 
                        // node.Value               A               B                 C
                        newList.AddLast(new RangeItem(rangeItem.Start, node.Value.End));
                        added = true;
                    }
                    else if (rangeItem.Start >= node.Value.Start && rangeItem.End >= node.Value.End && rangeItem.Start <= node.Value.End)
                    // RangeItem                    D                  E
                    // node.Value           A               B                 C
                    {
                        // An item overlapping on the left extends the interval being added, which
                        // heads the new list.
                        rangeItem = newList.First.Value = new RangeItem(node.Value.Start, rangeItem.End);
                    }
                    else
                    {
                        // A node that does not touch the interval is copied after it.
                        newList.AddLast(node.Value);
                    }
                }
                DateTimeRange newDateTimeRange = new DateTimeRange();
                newDateTimeRange.m_list = newList;
                return newDateTimeRange;
            }

            /// <summary>
            /// Folds each interval of another range in with Or. With an empty argument, this same
            /// instance is returned rather than a copy.
            /// </summary>
            public DateTimeRange Or(DateTimeRange range)
            {
                DateTimeRange tmpRange = this;
                foreach (RangeItem item in range.m_list)
                {
                    tmpRange = tmpRange.Or(item.Start, item.End);
                }
                return tmpRange;
            }

            /// <summary>
            /// convert datetime predicate to datetime range
            /// </summary>
            /// <param name="predicate"></param>
            /// <param name="negate">Will produce a range that is the opposite of predicate</param>
            /// <returns></returns>
            public static DateTimeRange FromPredicate(DateTimePredicate predicate, bool negate)
            {
                // XOR with the predicate's own flag means a negated predicate converted with
                // negate set gives the plain range. For example, "not before T" with negate true
                // gives [MinValue, T].
                negate ^= predicate.m_isNegated;
                // Each case builds its intervals with Or on an empty range. The ends are
                // inclusive, so "before T" becomes [MinValue, T] and "after T" becomes [T,
                // MaxValue].
                DateTimeRange range = Empty;
                switch (predicate.m_operation)
                {
                    case OperationType.Before:
                        if (negate)
                        {
                            range = range.Or(predicate.m_dateTime1, DateTime.MaxValue);
                        }
                        else
                        {
                            range = range.Or(DateTime.MinValue, predicate.m_dateTime1);
                        }
                        break;
                    case OperationType.After:
                        if (negate)
                        {
                            range = range.Or(DateTime.MinValue, predicate.m_dateTime1);
                        }
                        else
                        {
                            range = range.Or(predicate.m_dateTime1, DateTime.MaxValue);
                        }
                        break;
                    case OperationType.Between:
                        if (negate)
                        {
                            // The opposite of between is two pieces: everything up to the start,
                            // and everything from the end on.
                            range = range.Or(DateTime.MinValue, predicate.m_dateTime1);
                            range = range.Or(predicate.m_dateTime2, DateTime.MaxValue);
                        }
                        else
                        {
                            range = range.Or(predicate.m_dateTime1, predicate.m_dateTime2);
                        }
                        break;
                    case OperationType.InPastPeriod:
                        if (negate)
                        {
                            // The past-period start is read from the clock now, so converting the
                            // same predicate later gives a later bound.
                            range = range.Or(DateTime.MinValue, GetLastPeriodDateTime(predicate.m_unit, predicate.m_numUnit));
                        }
                        else
                        {
                            range = range.Or(GetLastPeriodDateTime(predicate.m_unit, predicate.m_numUnit), DateTime.MaxValue);
                        }
                        break;
                    case OperationType.Predefined:
                        if (negate)
                        {
                            // When negated, the predefined span becomes everything up to from,
                            // plus everything from to onward.
                            DateTime from;
                            DateTime to;
                            GetPredefinedDateTime(predicate.m_predefined, out from, out to);
                            range = range.Or(DateTime.MinValue, from);
                            range = range.Or(to, DateTime.MaxValue);
                        }
                        else
                        {
                            DateTime from;
                            DateTime to;
                            GetPredefinedDateTime(predicate.m_predefined, out from, out to);
                            range = range.Or(from, to);
                        }
                        break;
                }
                return range;
            }

            /// <summary>
            /// Convert DateTime range to DateTime predicates that are in OR relation
            /// </summary>
            /// <param name="factory">The factory of date time predicate, all output predicates use this factory</param>
            /// <returns></returns>
            public DateTimePredicate[] ToPredicate(DateTimePredicateFactory factory)
            {
                // Builds one predicate per interval, in list order, all sharing the given factory.
                // An empty range yields an empty array.
                List<DateTimePredicate> predicates = new List<DateTimePredicate>();
                foreach (RangeItem item in m_list)
                {
                    // An interval spanning all times needs no condition, so no predicate is built
                    // for it.
                    if (item.Start == DateTime.MinValue && item.End == DateTime.MaxValue)
                    {
                        continue;
                    }
                    else if (item.Start == DateTime.MinValue)
                    {
                        DateTimePredicate p = new DateTimePredicate(factory);
                        // An interval open at the start becomes Before its end.
                        p.Init(OperationType.Before, item.End, DateTime.MinValue);
                        predicates.Add(p);
                    }
                    else if (item.End == DateTime.MaxValue)
                    {
                        DateTimePredicate p = new DateTimePredicate(factory);
                        // An interval open at the end becomes After its start.
                        p.Init(OperationType.After, item.Start, DateTime.MinValue);
                        predicates.Add(p);
                    }
                    else
                    {
                        DateTimePredicate p = new DateTimePredicate(factory);
                        // A bounded interval becomes Between. Init does not reject it, because
                        // RangeItem keeps Start no later than End.
                        p.Init(OperationType.Between, item.Start, item.End);
                        predicates.Add(p);
                    }
                }
                return predicates.ToArray();
            }
        }
    }
}
