using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;
using Zalmevik.DirectAudit.GatewayDatabase.StoredProcedures;

namespace Zalmevik.DirectAudit.GatewayDatabase.Tests
{
    public class SymbolScriptAndRoleTicketSqlTests
    {
        [Fact]
        public void SymbolScriptDropsTheFileItAdds()
        {
            string sql;
            // Any bytes will do here, since only the file names in the script are checked.
            using (Stream stream = new MemoryStream(new byte[] { 1, 2, 3 }))
                sql = SqlScripts.GetAssemblySymbolScript(stream);

            string dropped = Regex.Match(sql, @"DROP FILE '([^']*)'").Groups[1].Value;
            // \s* allows a line break between AS and the quoted file name.
            string added = Regex.Match(sql, @"AS\s*'([^']*)'").Groups[1].Value;
            Assert.EndsWith(".pdb", added);
            Assert.Equal(added, dropped);
        }

        [Theory]
        [InlineData("admin;")]
        [InlineData(";admin;ops")]
        public void RoleListWithAnOuterDelimiterKeepsItsBrackets(string roles)
        {
            // The builder is private, so it is called through reflection.
            MethodInfo build = typeof(GetSessionListByRoleTicket).GetMethod("BuildAuditTrailEventParameterValueSql", BindingFlags.NonPublic | BindingFlags.Static);
            string sql = (string)build.Invoke(null, new object[] { roles });

            Assert.StartsWith("(", sql);
            Assert.EndsWith(")", sql);
            Assert.DoesNotMatch(@"OR\s*$", sql);
            // Equal split counts mean the opening and closing parentheses balance.
            Assert.Equal(sql.Split('(').Length, sql.Split(')').Length);
        }
    }
}
