using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Data;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.Tables
{
    /// <summary>
    /// Defines the table Agent.
    /// </summary>
    [Table("Agent")]
    [PrimaryConstraint(0)]
    public enum Agent
    {
        /// <summary>
        /// A binary encoded security identifier.
        /// </summary>
        [Column(SqlDbType.VarBinary, 85)]
        AgentSid,

        /// <summary>
        /// References Collector.CollectorSid, so an agent row needs an existing collector with the
        /// same binary SID, up to 85 bytes.
        /// </summary>
        [Column(SqlDbType.VarBinary, 85, false, false, typeof(Collector), (int)Collector.CollectorSid)]
        CollectorSid,

        /// <summary>
        /// The FQDN of the machine where the agent is located.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        AuditMachineName,

        /// <summary>
        /// The IPV4 address of the agent encoded as a string.
        /// </summary>
        [Column(SqlDbType.NVarChar, 30)]
        IPAddress,

        /// <summary>
        /// The time interval, in milliseconds, in which the agent will contact the collector. Valid range is between
        /// 15000 and 60000
        /// ms.
        /// </summary>
        [Column(SqlDbType.Int)]
        UpdateInterval,

        /// <summary>
        /// The time the agent has started.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        StartupTime,

        /// <summary>
        /// The last time the agent has contacted the collectior.
        /// </summary>
        [Column(SqlDbType.DateTime)]
        LastUpdateTime,

        /// <summary>
        /// The state of the agent.
        /// </summary>
        [Column(SqlDbType.TinyInt)]
        State,

        /// <summary>
        /// Description of the state.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255)]
        StateDescription,

        /// <summary>
        /// Contains the agent type.
        /// </summary>
        [Column(SqlDbType.TinyInt)]
        AgentType,

        /// <summary>
        /// The time when the row has been changed on the server.
        /// </summary>
        [Column(SqlDbType.Timestamp)]
        RowVersion,

        /// <summary>
        /// String that specifies the agent version.
        /// </summary>
        [Column(SqlDbType.NVarChar, 255, true)]
        AgentVersion,
    }
}
