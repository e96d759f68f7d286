extern alias reporting;
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;
using Zalmevik.DirectAudit.AuditDatabase;
using Zalmevik.DirectAudit.AuditDatabase.StoredProcedures;
using AuditStoreScopeSet = reporting::Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures.AuditStoreScopeSet;
using BulkInsert = reporting::Zalmevik.DirectAudit.ReportingDatabase.StoredProcedures.BulkInsert;

namespace Zalmevik.DirectAudit.Databases.Tests
{
    /// <summary>
    /// Job 3: the pure pieces the stored procedures rest on, run without SQL Server: the CLR
    /// functions, the Input/Output/Variables mappings and the buffers clients send.
    /// </summary>
    public class ProcedureCodeTests
    {
        /// <summary>
        /// A bcp format file for a table of two character columns, as bcp writes it: terminators escaped.
        /// </summary>
        const string BcpFormat = "14.0\r\n2\r\n"
            + "1       SQLCHAR   0   12    \"\\t\"       1   Id     \"\"\r\n"
            + "2       SQLCHAR   0   100   \"\\r\\n\"    2   Name   SQL_Latin1_General_CP1_CI_AS\r\n";

        /// <summary>
        /// Calls a protected static member the procedures inherit from their base classes.
        /// </summary>
        static object Inherited(Type procedure, string name, params object[] arguments)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy;
            if (arguments.Length == 0)
                return procedure.GetProperty(name, flags).GetValue(null, null);
            try
            {
                return procedure.GetMethods(flags).Single(m => m.Name == name && m.GetParameters().Length == arguments.Length
                    && (arguments[0] == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(arguments[0]))).Invoke(null, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        [Fact]
        public void AuditTrailFormatFillsPlaceholdersFromTheParameterString()
        {
            Assert.Equal("User alice logged on to host, one", AuditTrailFormat.StoredProcedure("User {0} logged on to {1}", "alice, 'host, one'"));
            Assert.Equal(@"a,b|c\d", AuditTrailFormat.StoredProcedure("{0}|{1}", @"a\,b,c\\d"));
            // A placeholder past the parameters gives an empty message rather than an error.
            Assert.Equal(string.Empty, AuditTrailFormat.StoredProcedure("{0} {2}", "x"));
        }

        [Fact]
        public void MultiValueStringStartingWithAnEscapedDelimiterSplitsOnTheOthers()
        {
            Assert.Equal(new[] { ",a", "b" }, AuditTrailUtils.splitStringValues(@"\,a,b", ','));
        }

        [Fact]
        public void BigIntToDateTimeReadsTicks()
        {
            DateTime time = new DateTime(2020, 1, 2, 3, 4, 5);
            Assert.Equal(time, BigIntToDateTimeFunction.StoredProcedure(time.Ticks));
            Assert.Throws<ArgumentOutOfRangeException>(() => BigIntToDateTimeFunction.StoredProcedure(-1));
        }

        [Fact]
        public void MappingFormsGiveOneParameterPerVariable()
        {
            // InputMapping(MapValue = ...)
            var data = (SqlParameter[])Inherited(typeof(UnixSessionAddData), "Parameters", new UnixSessionAddData.Input(
                Guid.Empty, 7, DateTime.MinValue, 9, PacketType.StandardOut, null, null, null, null, new byte[] { 1 }, null, null, true));
            Assert.Equal(Enum.GetNames(typeof(UnixSessionAddData.Variables)).Select(n => "@" + n), data.Select(p => p.ParameterName));
            Assert.Equal(7, data.Single(p => p.ParameterName == "@Sequence").Value);
            // A null string goes in as a typed NULL.
            Assert.Equal(DBNull.Value, data.Single(p => p.ParameterName == "@Tag").Value);
            Assert.Equal(SqlDbType.VarChar, data.Single(p => p.ParameterName == "@Tag").SqlDbType);

            // InputMapping(ordinal: ...) and OutputMapping(ordinal: ..., dataType: ...)
            var collector = (SqlParameter[])Inherited(typeof(CollectorUpdate), "Parameters", new CollectorUpdate.Input(
                new byte[] { 1 }, "c", "10.0.0.1", 1, 2, DateTime.MinValue, null, CollectorState.AuditStoreNotConnected, "up"));
            Assert.Equal(10, collector.Length);
            SqlParameter count = collector.Single(p => p.ParameterName == "@Count");
            Assert.Equal(ParameterDirection.Output, count.Direction);
            Assert.Equal(SqlDbType.Int, count.SqlDbType);

            // InputMapping(Variables.X) and OutputMapping(Variables.X, type)
            var definition = (SqlParameter[])Inherited(typeof(AuditTrailEventDefUpdateV2), "Parameters", new AuditTrailEventDefUpdateV2.Input(
                "p", "v", "1", "c", 1, "e", 2, 0, "f", "", 0, 0, false));
            Assert.Equal(SqlDbType.SmallInt, definition.Single(p => p.ParameterName == "@Status").SqlDbType);
            Assert.Equal("e", definition.Single(p => p.ParameterName == "@EventName").Value);
        }

        [Fact]
        public void ColumnMappingsNameTheirTableColumns()
        {
            Assert.Equal("[AuditTrailProduct].[Name], [AuditTrailCategory].[Category], [AuditTrailEvent].[EventTime], [AuditTrailEvent].[Machine], "
                + "[AuditTrailEvent].[Username], [AuditTrailEvent].[UserSid], [AuditTrailEvent].[SessionID], [AuditEventStrings].[FormatString]",
                Inherited(typeof(AuditTrailEventList), "AllColumns"));
        }

        [Fact]
        public void ScopeBuffersDeserializeOnlyPermittedClasses()
        {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, new[] { "scope1", "scope2" });
            Assert.Equal(new[] { "scope1", "scope2" }, Inherited(typeof(AuditStoreScopeSet), "DeserializeBuffer", stream.ToArray(), null));
            Assert.Null(Inherited(typeof(AuditStoreScopeSet), "DeserializeBuffer", null, null));

            stream = new MemoryStream();
            formatter.Serialize(stream, new Hashtable());
            Assert.Throws<SerializationException>(() => Inherited(typeof(AuditStoreScopeSet), "DeserializeBuffer", stream.ToArray(), null));
        }

        [Fact]
        public void BulkInsertDeletesItsTemporaryFilesWhenTheInsertFails()
        {
            // The procedure writes its data and format files to the application data folder, which Mono takes from XDG_CONFIG_HOME.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                var stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, new[] { new object[] { 1, "alice" } });
                // Here granting the reporting engine access to the files fails (Mono), as the insert would outside SQL Server.
                Assert.ThrowsAny<Exception>(() => BulkInsert.StoredProcedure(null, "dbo.Session", BcpFormat, stream.ToArray(), @"DOMAIN\ENGINE$"));
                Assert.Empty(Directory.GetFiles(folder));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void BulkInsertReadsTheFormatFilesEscapedTerminatorAsBcpDoes()
        {
            // The data file's fields must be split by the tab itself, which the format file writes as \t.
            Assert.Equal("\t", Inherited(typeof(BulkInsert), "DetectSeparator", BcpFormat));
        }
    }
}
