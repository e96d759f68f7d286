using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Defines the table Collector.
    /// </summary>
    [Table("Collector")]
    [PrimaryConstraint(0)]
    public enum Collector
    {
        /// <summary>
        /// A binary encoded user id.
        /// </summary>
        [Column(SqlDbType.VarBinary, 85)]
        CollectorSid,

        /// <summary>
        /// The FQDN of the machine where the collector is located.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        CollectorName,

        /// <summary>
        /// The IPV4 address of the collector encoded as a string.
        /// </summary>
        [Column(SqlDbType.NVarChar, 30)]
        IPAddress,

        /// <summary>
        /// The port number of the server.
        /// </summary>
        [Column(SqlDbType.Int)]
        PortNumber,

        /// <summary>
        /// The time in milliseconds until the collector should be contacted by the agent.
        /// </summary>
        [Column(SqlDbType.Int)]
        UpdateInterval,

        /// <summary>
        /// The starting up time of the collector.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        StartupTime,

        /// <summary>
        /// The last time the collector has contacted the server.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        LastUpdateTime,

        /// <summary>
        /// The state of the collector.
        /// </summary>
        [Column(SqlDbType.TinyInt)]
        State,

        /// <summary>
        /// Description of the state.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        StateDescription,

        /// <summary>
        /// The time when the row has been changed on the server.
        /// </summary>
        [Column(SqlDbType.Timestamp)]
        RowVersion,


        /// <summary>
        /// The version of the collector.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255, true)]
        CollectorVersion,

        /// <summary>
        /// The version of the AuditStoreDB database of the audit store for this collector.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255, true)]
        AuditStoreDBVersion
    }
}
