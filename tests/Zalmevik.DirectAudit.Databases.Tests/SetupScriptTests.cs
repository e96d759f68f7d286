extern alias reporting;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;
using Zalmevik.DirectAudit.Common.SqlClr;
using Audit = Zalmevik.DirectAudit.AuditDatabase;
using Reporting = reporting::Zalmevik.DirectAudit.ReportingDatabase;

namespace Zalmevik.DirectAudit.Databases.Tests
{
    /// <summary>
    /// Jobs 1 and 2: the install scripts the audit store and reporting databases generate, and the
    /// generator's rules under them.
    /// </summary>
    public class SetupScriptTests
    {
        /// <summary>
        /// Each database assembly holds its own copy of the SqlClr attributes, so they are read by
        /// name: the value of a property of the named attribute, or null without the attribute.
        /// </summary>
        static object Attribute(MemberInfo member, string attribute, string property)
        {
            object found = member.GetCustomAttributes(false).FirstOrDefault(a => a.GetType().Name == attribute);
            return found == null ? null : found.GetType().GetProperty(property).GetValue(found, null);
        }

        /// <summary>
        /// The assembly file is read whole into memory, so no file handle stays open and the
        /// generator gets the same bytes the test later compares against.
        /// </summary>
        static Stream Bytes(Assembly assembly)
        {
            return new MemoryStream(File.ReadAllBytes(assembly.Location));
        }

        static string AuditSetup()
        {
            // The server script and the database script are joined, so checks for CREATE DATABASE
            // and for the tables and procedures all run on one string.
            return Audit.SqlScripts.GetSetupServerScript("AuditDb", @"C:\Data", @"C:\Log")
                + Audit.SqlScripts.GetSetupDatabaseScript("AuditDb", @"C:\Data", Bytes(typeof(Audit.SqlScripts).Assembly), null);
        }

        static string ReportingSetup()
        {
            return Reporting.SqlScripts.GetSetupServerScript("ReportingDb", @"C:\Data", @"C:\Log")
                + Reporting.SqlScripts.GetSetupDatabaseScript("ReportingDb", @"C:\Data", @"DOMAIN\ENGINE$", Bytes(typeof(Reporting.SqlScripts).Assembly));
        }

        /// <summary>
        /// The script holds the database, every table, the assembly's own bytes, and a procedure
        /// or function bound to an existing public static method, granted, for every class
        /// that declares one.
        /// </summary>
        static void AssertInstalls(string script, Assembly assembly, string database)
        {
            Assert.Contains("CREATE DATABASE [" + database + "]", script);
            foreach (Type table in assembly.GetTypes())
            {
                // A table with a name but SuppressCreation set is left out. The cast is only
                // reached once Name has shown the attribute is present.
                if (Attribute(table, "TableAttribute", "Name") != null && !(bool)Attribute(table, "TableAttribute", "SuppressCreation"))
                    Assert.Matches("CREATE TABLE " + Attribute(table, "TableAttribute", "Name") + "\r?\n", script);
            }
            byte[] bytes = File.ReadAllBytes(assembly.Location);
            Assert.Contains("CREATE ASSEMBLY [" + assembly.GetName().Name + ".19.135.0.0]", script);
            // The whole file must appear as one hex literal. For example, bytes 4D 5A give
            // "4D-5A", which becomes "0x4D5A" once the dashes are removed.
            Assert.Contains("0x" + BitConverter.ToString(bytes).Replace("-", ""), script);
            Assert.Contains("WITH PERMISSION_SET = EXTERNAL_ACCESS", script);

            // Group 1 is the assembly, group 2 the full class name, and group 3 the method each
            // procedure or function is bound to.
            MatchCollection bindings = Regex.Matches(script, @"EXTERNAL NAME \[([^\]]+)\]\.\[([^\]]+)\]\.\[([^\]]+)\];");
            Assert.NotEmpty(bindings);
            foreach (Match binding in bindings)
            {
                Type type = assembly.GetType(binding.Groups[2].Value);
                Assert.True(type != null, binding.Value);
                Assert.NotNull(type.GetMethod(binding.Groups[3].Value, BindingFlags.Public | BindingFlags.Static));
            }
            // Equals(null, false) is false, so methods without the attribute do not count, and
            // neither do methods marked DoNotRegister.
            var registered = assembly.GetTypes().Where(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Any(m => Equals(Attribute(m, "StoredProcedureAttribute", "DoNotRegister"), false))).ToList();
            // Counts are compared, so each registered class must yield exactly one binding. A
            // class with two registered methods would upset the count.
            Assert.Equal(registered.Count, bindings.Count);
            foreach (Type type in registered)
                Assert.Matches(@"CREATE (PROCEDURE|FUNCTION) \[dbo\]\." + type.Name + @"\r?\n", script);
        }

        [Fact]
        public void AuditStoreSetupScriptInstallsDatabaseTablesAssemblyAndProcedures()
        {
            string script = AuditSetup();

            AssertInstalls(script, typeof(Audit.SqlScripts).Assembly, "AuditDb");
            Assert.Contains("GRANT EXECUTE ON [dbo].UnixSessionAddData TO [collector]", script);
            Assert.Contains("CREATE ROLE [collector]", script);
            Assert.Contains("ALTER AUTHORIZATION ON DATABASE::[AuditDb]", script);
        }

        [Fact]
        public void AuditStoreUpgradeScriptAltersAssemblyAndProceduresAndLoadsCatalogue()
        {
            string script = Audit.SqlScripts.GetUpgradeDatabaseScript("AuditDb", Bytes(typeof(Audit.SqlScripts).Assembly), false,
                new Version(19, 134), new Version(19, 135), null);

            Assert.StartsWith("USE [AuditDb]", script);
            Assert.Contains("ALTER ASSEMBLY [Zalmevik.DirectAudit.AuditDatabase.19.135.0.0]", script);
            Assert.Contains("ALTER PROCEDURE [dbo].UnixSessionAddData", script);
            Assert.Contains("DROP ASSEMBLY", script);
            // The catalogue goes into the audit store's own tables, not the management copies.
            Assert.Contains("INSERT INTO [dbo].[AuditTrailProduct] VALUES ('Zalmevik Suite'", script);
            Assert.DoesNotContain("AuditTrailProductCopy", script);
        }

        [Fact]
        public void ReportingSetupScriptInstallsDatabaseTablesAssemblyAndProcedures()
        {
            string script = ReportingSetup();

            AssertInstalls(script, typeof(Reporting.SqlScripts).Assembly, "ReportingDb");
            Assert.Contains("GRANT EXECUTE ON [dbo].SessionAddOrUpdate TO [reportingengine]", script);
            Assert.Contains(@"EXEC sp_addrolemember N'reportingengine', N'DOMAIN\ENGINE$'", script);
        }

        [Fact]
        public void TablesAreCreatedAfterTheTablesTheirForeignKeysName()
        {
            foreach (string script in new[] { AuditSetup(), ReportingSetup() })
            {
                var created = new System.Collections.Generic.List<string>();
                // Singleline lets the lazy body run over the column lines and stop at the first
                // line holding only ")".
                foreach (Match table in Regex.Matches(script, @"CREATE TABLE (\w+)\r?\n\((.*?)\r?\n\)\r?\n", RegexOptions.Singleline))
                {
                    foreach (Match reference in Regex.Matches(table.Groups[2].Value, @"REFERENCES \[(\w+)\]"))
                        Assert.Contains(reference.Groups[1].Value, created.Concat(new[] { table.Groups[1].Value }));
                    created.Add(table.Groups[1].Value);
                }
                Assert.NotEmpty(created);
            }
        }

        [Fact]
        public void TableDdlCarriesKeysIndexesAndNamedArgumentColumns()
        {
            string audit = AuditSetup();
            Assert.Matches(@"CONSTRAINT \[PK_AuditParameter\] PRIMARY KEY CLUSTERED\s*\(\s*\[AuditEventID\],\s*\[Parameter\],\s*\[ParameterType\]\s*\)", audit);
            Assert.Contains("CREATE INDEX [IX_AuditParameter_AuditEventID_Parameter] ON [AuditParameter] ([AuditEventID], [Parameter])", audit);
            Assert.Contains("CREATE INDEX [IX_Session_DisplayName] ON [Session] ([DisplayName]) INCLUDE ([SessionId])", audit);
            Assert.Contains("CREATE UNIQUE NONCLUSTERED INDEX [UX_Command_SessionId_Sequence] ON [Command] ([SessionId], [Sequence]) INCLUDE ([Time])", audit);
            Assert.Contains("CREATE FULLTEXT INDEX ON RawData([Tag]) KEY INDEX [PK_RawData]", audit);

            string reporting = ReportingSetup();
            Assert.Contains("[Id] [BigInt] IDENTITY(1,1) NOT NULL,", reporting);
            Assert.Contains("[Comment] [NVarChar](MAX) NULL,", reporting);
            Assert.Contains("[ReviewStatus] [TinyInt] NULL CONSTRAINT [FK_Session_ReviewStatus] FOREIGN KEY([ReviewStatus]) REFERENCES [SessionReviewType]([Id])", reporting);
            Assert.Contains(" WITH (IGNORE_DUP_KEY = ON)", reporting);
        }

        [Fact]
        public void AuditStoreScriptKeysWindowsDataBySequenceAndDeclaresByteParametersAsTinyInt()
        {
            string audit = AuditSetup();
            Assert.Matches(@"CONSTRAINT \[UK_WashData\] UNIQUE NONCLUSTERED\s*\(\s*\[SessionId\],\s*\[SequenceNumber\]\s*\)", audit);
            // The lazy line group skips any parameters before @state but stays inside this
            // procedure's header.
            Assert.Matches(@"CREATE PROCEDURE \[dbo\]\.CollectorUpdateV2_1\r?\n(.*\r?\n)*?    @state TinyInt,", audit);
        }

        [Fact]
        public void ProcedureDdlDeclaresParametersDefaultsOutputsAndFunctionReturns()
        {
            string audit = AuditSetup();
            Assert.Matches(@"CREATE PROCEDURE \[dbo\]\.IsDatabaseOwner\r?\n    @clientVersion NVarChar \(255\) = NULL,\r?\n    @result Bit OUTPUT\r?\nWITH EXECUTE AS '[^']+'", audit);
            Assert.Matches(@"CREATE FUNCTION \[dbo\]\.BigIntToDateTimeFunction\r?\n\(    @timeTicks BigInt\r?\n\) RETURNS DateTime", audit);
            // DoNotRegister keeps a procedure out of the script.
            Assert.DoesNotContain("[dbo].DatabaseVersionGet", audit);
        }

        [Fact]
        public void VersionResourceIsTheVersionTheProceduresReport()
        {
            Assert.Equal(new Version(SqlHelper.EMBEDDED_DB_VERSION), DatabaseVersion.Get(typeof(Audit.SqlScripts).Assembly));
            // The reporting assembly carries its own copy of DatabaseVersion, reached through the
            // extern alias.
            Assert.Equal(new Version(19, 135, 0, 0), reporting::Zalmevik.DirectAudit.Common.SqlClr.DatabaseVersion.Get(typeof(Reporting.SqlScripts).Assembly));
            Assert.Contains("@value='19.135.0.0'", ReportingSetup());
        }
    }
}
