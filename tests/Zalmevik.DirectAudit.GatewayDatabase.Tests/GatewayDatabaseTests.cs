extern alias audit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Xunit;
using Zalmevik.DirectAudit.GatewayDatabase;
using Zalmevik.DirectAudit.GatewayDatabase.Query;
using Zalmevik.DirectAudit.GatewayDatabase.Query.Predicates;
using Zalmevik.DirectAudit.GatewayDatabase.Query.TargetTypes;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tests
{
    public class InstallScriptTests
    {
        private static readonly Assembly Gateway = typeof(SqlScripts).Assembly;

        private static string Setup()
        {
            using (Stream stream = File.OpenRead(Gateway.Location))
            {
                return SqlScripts.GetSetupServerScript("Gateway", @"C:\Data", @"C:\Log") +
                       SqlScripts.GetSetupDatabaseScript("Gateway", @"C:\FullText", stream, null);
            }
        }

        [Fact]
        public void SetupScriptCreatesTheDatabaseAndAProcedureForEveryClassThatResolves()
        {
            string sql = Setup();

            Assert.Contains("CREATE DATABASE [Gateway]", sql);
            Assert.Contains("CREATE ASSEMBLY [Zalmevik.DirectAudit.GatewayDatabase.19.135.0.0]", sql);
            Assert.Contains("WITH PERMISSION_SET = EXTERNAL_ACCESS", sql);
            Assert.Contains("CREATE TABLE Query", sql);
            MatchCollection names = Regex.Matches(sql, @"EXTERNAL NAME \[Zalmevik\.DirectAudit\.GatewayDatabase\.19\.135\.0\.0\]\.\[([\w.]+)\]\.\[(\w+)\]");
            Assert.True(names.Count > 300, names.Count.ToString());
            foreach (Match name in names)
            {
                Type type = Gateway.GetType(name.Groups[1].Value);
                Assert.True(type != null, name.Groups[1].Value);
                Assert.True(type.GetMethod(name.Groups[2].Value, BindingFlags.Public | BindingFlags.Static) != null, name.Value);
            }
            Assert.Contains(names.Cast<Match>(), m => m.Groups[1].Value.EndsWith(".QueryRun"));
            HashSet<string> bound = new HashSet<string>(names.Cast<Match>().Select(m => m.Groups[1].Value + "." + m.Groups[2].Value));
            foreach (Type type in Gateway.GetTypes())
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly))
                {
                    var procedure = (Common.SqlClr.StoredProcedureAttribute)Attribute.GetCustomAttribute(method, typeof(Common.SqlClr.StoredProcedureAttribute));
                    Assert.True(procedure == null || procedure.DoNotRegister || bound.Contains(type.FullName + "." + method.Name), type.FullName);
                }
            }
        }

        [Fact]
        public void SetupScriptCreatesReferencedTablesBeforeTheirForeignKeys()
        {
            List<string> created = new List<string>();
            foreach (Match m in Regex.Matches(Setup(), @"CREATE TABLE (\w+)|REFERENCES \[(\w+)\]"))
            {
                if (m.Groups[1].Success)
                {
                    created.Add(m.Groups[1].Value);
                }
                else
                {
                    Assert.Contains(m.Groups[2].Value, created);
                }
            }
        }

        [Fact]
        public void UpgradeScriptTakesOnlyTheStepsBetweenTheVersions()
        {
            using (Stream stream = File.OpenRead(Gateway.Location))
            {
                string older = SqlScripts.GetUpgradeDatabaseScript("Gateway", stream, new Version("19.98.0.0"), new Version("19.135.0.0"), null);
                Assert.Contains("from 19.98.0.0 to 19.135.0.0", older);
                Assert.Contains("EXTERNAL NAME [Zalmevik.DirectAudit.GatewayDatabase.19.135.0.0].[Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures.QueryRun]", older);
                stream.Position = 0;
                string current = SqlScripts.GetUpgradeDatabaseScript("Gateway", stream, new Version("19.135.0.0"), new Version("19.135.0.0"), null);
                Assert.DoesNotContain("from 19.98.0.0 to 19.135.0.0", current);
            }
        }
    }

    public class AqlTests
    {
        private const int WindowsAndUnix = 1;
        private const int Unix = 2;

        private static string Utc(int year, int month, int day, int hour = 0, int minute = 0, int second = 0)
        {
            return new DateTime(year, month, day, hour, minute, second).ToUniversalTime().ToString("s");
        }

        [Fact]
        public void WindowsQueryBecomesTheWindowsSessionStatement()
        {
            AqlCommand command = AqlCommand.Parse(
                "user = \"bob\" , \"o'neil\" AND machine = \"web*\" AND time is between 2024-01-01 and 2024-01-31 AND NOT state = \"Completed\"",
                7, "Store", 3, WindowsAndUnix);

            TargetType windows = Assert.Single(command.TargetTypes, t => t is WindowsAudit);
            string sql = windows.GetSqlStatement();
            Assert.Matches(@"^WITH\s+\[AgentConnectedStatus\]\s+AS \(.*?FROM\s+\[Agent\]\s+\)\s+SELECT DISTINCT ", sql.Trim());
            Assert.Contains("[Session].[SessionType]  = 1 AND", sql);
            Assert.Contains("( [Session].[UserName]  =  N'bob' ) OR ( [Session].[UserName]  =  N'o''neil' )", sql);
            Assert.Contains("[Session].[MachineName]  LIKE  N'web%'", sql);
            Assert.Contains("[Session].[StartTime]  >  '" + Utc(2024, 1, 1) + "'  AND  [Session].[StartTime]  <  '" + Utc(2024, 1, 31, 23, 59, 59) + "'", sql);
            Assert.Contains("NOT ( [Session].[State]  IN (3) )", sql);
            Assert.Contains("7  AS  [AuditStoreId]", sql);
            Assert.Contains("ORDER BY  [Session].[StartTime]  DESC", sql);
            Assert.Contains(Tables.Session.UserName, command.GetOutputColumns());
        }

        [Fact]
        public void UnixQueryInAUnixStoreReadsTheUnixLayout()
        {
            AqlCommand command = AqlCommand.Parse(
                "shellui.user = \"root\" AND (command *= \"sudo\" , \"passwd\" OR time is not before 2024-05-01 10:00:00) AND review!=\"None\"",
                7, "Store", 3, Unix);

            TargetType unix = Assert.Single(command.TargetTypes);
            Assert.IsType<UnixAudit>(unix);
            string sql = unix.GetSqlStatement();
            Assert.Contains("[Session].[UserName]  =  N'root'", sql);
            Assert.Contains("EXISTS(SELECT 1 FROM  [RawData]  WITH (NOLOCK) WHERE  [RawData].[Session_Id]  =  [Session].[Id]  AND   CONTAINS(  [RawData].[Tag]  , N'\"sudo\"')", sql);
            Assert.Contains(") AND ( EXISTS(SELECT 1 FROM  [RawData]", sql);
            Assert.Contains(" OR (NOT ( [Session].[StartTime]  <  '" + Utc(2024, 5, 1, 10) + "' ))", sql);
            Assert.Contains("NOT ( [Status].[State]  IN (0)  OR  [Status].[State]  IS NULL )", sql);
            Assert.Contains("LEFT JOIN  [Command]  ON  [Session].[Id]  =  [Command].[Session_Id]", sql);
        }

        [Fact]
        public void FullTextKeywordsPastPeriodAndPhrases()
        {
            AqlCommand command = AqlCommand.Parse("text = \"\"file one.docx\"\" , \"report*\" OR time is in_past 2 hour", 1, "S", 1, WindowsAndUnix);

            string where = command.TargetTypes.First(t => t is WindowsAudit).WhereClause;
            Assert.Contains("[WashEvent].[SessionId]  =  [Session].[SessionId]", where);
            Assert.Contains("[WashEvent].[Text]  =  N'file one.docx'", where);
            Assert.Contains("CONTAINS(  [WashEvent].[Text]  , N'\"report*\"')", where);
            Assert.Matches(@"\[Session\]\.\[StartTime\]  >=  '\d{4}-\d\d-\d\dT", where);
        }

        [Fact]
        public void TargetKeysSplitTheStatementBetweenTargetTypes()
        {
            IList<TargetType> targets = AqlCommand.Parse("(wingui.user = \"a\" OR shellui.user = \"b\") AND NOT shellui.machine = \"m\"", 1, "S", 1, WindowsAndUnix).TargetTypes;

            Assert.Equal("[Session].[UserName]  =  N'a'", targets.Single(t => t is WindowsAudit).WhereClause.Trim());
            Assert.Equal("( [Session].[UserName]  =  N'b' ) AND (NOT ( [Session].[MachineName]  =  N'm' ))", targets.Single(t => t is UnixAudit).WhereClause.Trim());
            Assert.Single(AqlCommand.Parse("shellui.user = \"b\" AND wingui.user = \"a\" OR shellui.machine = \"m\"", 1, "S", 1, WindowsAndUnix).TargetTypes);
        }

        [Fact]
        public void GroupedQueryReadsTheGroupColumnAndItsStatistics()
        {
            TargetType windows = AqlCommand.Parse("machine = \"web*\" group by user", 1, "S", 1, WindowsAndUnix).TargetTypes.First(t => t is WindowsAudit);
            string select = windows.GetSqlStatement();
            select = select.Substring(0, select.IndexOf("(SELECT COUNT", StringComparison.Ordinal)).Substring(select.IndexOf("SELECT DISTINCT", StringComparison.Ordinal));

            Assert.Equal("SELECT DISTINCT   [Session].[UserName] ,", select.Trim());
            string sql = windows.GetSqlStatement();
            Assert.Contains(") AS  TotalSessions , (SELECT COUNT(DISTINCT  A.[MachineName]  )", sql);
            Assert.Contains("A.[UserName]  =  [Session].[UserName]  )) AS  TotalLogonTime , CONVERT(TinyInt,1)  AS  [SessionType]", sql);
            Assert.Contains("[Session].[MachineName]  LIKE  N'web%'", sql);
            Assert.EndsWith("ORDER BY  [Session].[UserName]  DESC", sql.Trim());
        }

        /// <summary>
        /// Every [Table].[Column] that the Windows and Unix session statements of a combined audit
        /// store name is a column of a table the audit store's setup script creates, or of a CTE
        /// or derived table that the statement itself defines.
        /// </summary>
        [Fact]
        public void SessionStatementsNameOnlyColumnsTheAuditStoreHas()
        {
            string ddl;
            using (Stream stream = File.OpenRead(typeof(audit::Zalmevik.DirectAudit.AuditDatabase.SqlScripts).Assembly.Location))
                ddl = audit::Zalmevik.DirectAudit.AuditDatabase.SqlScripts.GetSetupDatabaseScript("AuditDb", @"C:\Data", stream, null);
            Dictionary<string, string> tables = Regex.Matches(ddl, @"CREATE TABLE (\w+)\r?\n(\(.*?\r?\n\))\r?\n", RegexOptions.Singleline).Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            // The text between a parenthesis at "at" and its partner, read forward (step 1) or back (step -1).
            Func<string, int, int, string> body = (s, at, step) =>
            {
                int depth = 0, i = at;
                do { depth += s[i] == '(' ? step : s[i] == ')' ? -step : 0; i += step; } while (depth != 0);
                return step > 0 ? s.Substring(at, i - at) : s.Substring(i + 1, at - i);
            };

            List<string> missing = new List<string>();
            foreach (string aql in new[] {
                "user = \"bob\" , \"o'brien\" AND machine = \"web*\"",
                "time is between 2024-01-01 and 2024-01-31 AND NOT state = \"Completed\" AND review != \"None\"",
                "text = \"report*\" OR comment = \"late\"",
                "machine = \"web*\" group by user" })
            {
                foreach (TargetType target in AqlCommand.Parse(aql, 7, "Store", 3, WindowsAndUnix).TargetTypes)
                {
                    string sql = target.GetSqlStatement();
                    Dictionary<string, string> names = new Dictionary<string, string>(tables);
                    foreach (Match m in Regex.Matches(sql, @"WITH\s+\[(\w+)\]\s+AS\s*\(|\)\s*AS\s+\[(\w+)\]"))
                    {
                        string name = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                        string text = m.Groups[1].Success ? body(sql, m.Index + m.Length - 1, 1) : body(sql, m.Index, -1);
                        names[name] = (names.TryGetValue(name, out string known) ? known : "") + text;
                    }
                    foreach (Match m in Regex.Matches(sql, @"\[(\w+)\]\.\[(\w+)\]"))
                    {
                        if (!names.TryGetValue(m.Groups[1].Value, out string columns) || !Regex.IsMatch(columns, @"(^\s*\[|\.\[|\bAS\s+\[?)" + m.Groups[2].Value + @"\b", RegexOptions.Multiline))
                            missing.Add(target.Name + ": " + m.Value);
                    }
                }
            }
            Assert.Empty(missing.Distinct());
        }

        [Theory]
        [InlineData("user == \"bob\"")]
        [InlineData("time is before")]
        [InlineData("time is in next week")]
        [InlineData("state = \"Sleeping\"")]
        [InlineData("colour = \"red\"")]
        [InlineData("(user = \"bob\"")]
        [InlineData("user = \"bob\" AND")]
        [InlineData("desktop.user = \"bob\"")]
        public void MalformedQueryIsABadFormat(string aql)
        {
            Assert.Throws<AqlBadFormatException>(() => AqlCommand.Parse(aql, 1, "S", 1, WindowsAndUnix));
        }

        [Theory]
        [InlineData("user != \"a\" , \"b\"")]
        [InlineData("time is not between 2024-02-01 08:00:00 and 2024-02-03 09:30:00")]
        [InlineData("review = \"None\" , \"Reviewed\"")]
        public void ParserReadsWhatToAqlWrites(string aql)
        {
            TargetType first = AqlCommand.Parse(aql, 1, "S", 1, WindowsAndUnix).TargetTypes[0];
            string written = ((Predicate)first.Filter).ToAql(true);
            TargetType again = AqlCommand.Parse(written, 1, "S", 1, WindowsAndUnix).TargetTypes[0];
            Assert.StartsWith(first.Keyword + ".", written);
            Assert.Equal(first.WhereClause, again.WhereClause);
        }

        [Fact]
        public void BetweenEndingOnTheLastPlainDateReadsAsEndOfTime()
        {
            string end = AqlCommand.Parse("time is between 2024-01-01 and 9999-12-31 23:59:59.9999999", 1, "S", 1, WindowsAndUnix).TargetTypes[0].WhereClause;
            Assert.Contains("[Session].[EndTime]  is  null", end);
            Assert.Equal(end, AqlCommand.Parse("time is between 2024-01-01 and 9999-12-31", 1, "S", 1, WindowsAndUnix).TargetTypes[0].WhereClause);
        }

        [Fact]
        public void EventQueryReadsTheAuditEventColumns()
        {
            TargetType windows = AqlCommand.Parse("user = \"bob\"", 1, "S", 1, WindowsAndUnix, true).TargetTypes.First(t => t is WindowsAudit);
            Assert.Contains("[AuditTrailEvent]", windows.GetWhereClause(true));
            Assert.DoesNotContain("[Session].[UserName]", windows.GetWhereClause(true));
        }

        [Fact]
        public void UnionOfRangesKeepsTheLeftOverlap()
        {
            DateTime d1 = new DateTime(2024, 1, 1), d3 = new DateTime(2024, 1, 3), d5 = new DateTime(2024, 1, 5), d8 = new DateTime(2024, 1, 8);
            DateTimePredicate[] union = DateTimePredicate.DateTimeRange.Empty.Or(d1, d5).Or(d3, d8).ToPredicate(new WashEventTimePredicateFactory());

            DateTimePredicate between = Assert.Single(union);
            Assert.Equal(d1, between.FirstTime);
            Assert.Equal(d8, between.SecondTime);
        }
    }

    public class RuleTests
    {
        [Fact]
        public void AuditRoleGroupsAreReadFromTheDefinition()
        {
            List<string> groups = new List<string>();
            AccessRight.GetGroupsFromAuditRoleDefinition("user = \"bob\" AND group = \"admins@corp.example\" , \"ops@corp.example\"; machine = \"m1\"", groups);
            Assert.Equal(new[] { "admins@corp.example", "ops@corp.example" }, groups);
        }

        [Fact]
        public void PasswordIsMaskedInTracedConnectionStrings()
        {
            Assert.Equal("Server=s;User ID=u;Password=*****;Pooling=false", AccessRight.MaskPasswordInConnectionString("Server=s;User ID=u;Password=p4ss;Pooling=false"));
            Assert.Equal("Server=s;Password=*****", AccessRight.MaskPasswordInConnectionString("Server=s;Password=p4ss"));
        }

        [Fact]
        public void DeserializationBinderAllowsOnlyListedClasses()
        {
            var binder = new GatewayStoredProcedure<AlertRemove, AlertRemove.Input, AlertRemove.Output, AlertRemove.Variables>.SafeDeserializationBinder(new[] { "System.Version" }, false);
            Assert.Equal(typeof(Version), binder.BindToType(typeof(Version).Assembly.FullName, "System.Version"));
            Assert.Throws<SerializationException>(() => binder.BindToType(typeof(string).Assembly.FullName, "System.IO.FileInfo"));
            Assert.Throws<SerializationException>(() => new GatewayStoredProcedure<AlertRemove, AlertRemove.Input, AlertRemove.Output, AlertRemove.Variables>.SafeDeserializationBinder().BindToType("mscorlib", "System.Version"));
        }

        [Fact]
        public void SubnetMatchReportsItsPrefixLengthSoTheLongestWins()
        {
            Type subnet = typeof(AuditTrailEventUtil).GetNestedType("Subnet", BindingFlags.NonPublic);
            System.Net.IPAddress address = System.Net.IPAddress.Parse("10.1.2.3");
            Func<string, int> bits = name => (int)subnet.GetMethod("Contains").Invoke(Activator.CreateInstance(subnet, name), new object[] { address });

            Assert.Equal(8, bits("10.0.0.0/8"));
            Assert.Equal(24, bits("10.1.2.0/24"));
            Assert.Equal(0, bits("10.2.0.0/16"));
            Assert.ThrowsAny<Exception>(() => bits("10.1.2.0"));
        }

        [Fact]
        public void EventGroupListsWithEmptyEntriesGiveBalancedSql()
        {
            Assert.Equal(" AND (( [BaseAuditEventGroup].[EventGroup] = N'a' ) OR( [BaseAuditEventGroup].[EventGroup] = N'b' ) )", AuditEventGetEvent.BuildAuditTrailEventGroupSql(";a;b;"));
            Assert.Equal(string.Empty, AuditEventGetEvent.BuildAuditTrailEventGroupSql(";"));
        }

        [Fact]
        public void EventDefinitionUpdateInputsMapEveryVariableOnce()
        {
            Func<Type, object, int> count = (procedure, input) => ((System.Data.SqlClient.SqlParameter[])procedure.BaseType.BaseType
                .GetMethod("Parameters", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { input.GetType() }, null).Invoke(null, new[] { input })).Length;

            Assert.Equal(11, count(typeof(AuditTrailEventDefUpdate), new AuditTrailEventDefUpdate.Input()));
            Assert.Equal(14, count(typeof(AuditTrailEventDefUpdateV2), new AuditTrailEventDefUpdateV2.Input()));
        }

        [Fact]
        public void VersionCheckRejectsNewerClientsOnly()
        {
            StoredProcedureHelper.CheckVersion("19.135.0.0");
            StoredProcedureHelper.CheckVersion("19.1.0.0");
            StoredProcedureHelper.CheckVersion(null);
            // A rejected version raises its error through the SQL pipe, which only a server has.
            Assert.ThrowsAny<Exception>(() => StoredProcedureHelper.CheckVersion("19.136.0.0"));
            Assert.ThrowsAny<Exception>(() => StoredProcedureHelper.CheckVersion("18.0.0.0"));
        }
    }
}
