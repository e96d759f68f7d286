namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Security.Principal;
    using System.Xml;
    using Zalmevik.DirectAudit.AuditDatabase.Tables;
    using Zalmevik.DirectAudit.Common.SqlClr;
    using Microsoft.SqlServer.Server;

    /// <summary>
    /// XML parameter guts that is used in the StoredProc
    /// </summary>
    public class AuditParametersXMLInsert : AuditDatabaseStoredProcedure<AuditParametersXMLInsert, AuditParametersXMLInsert.Input, AuditParametersXMLInsert.Output, AuditParametersXMLInsert.Variables>
    {
        private const int status_Success = 0;
        private const int status_NoProductID = -1;
        private const int status_NoCategoryID = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoEventDefinitionID = -4;
        private const int status_NoAuditEventID = -5;
        private const int status_ParameterError = -7;
        private const string EventParameterTag = "AuditEventDefinitionParameter";
        private const string EventParameterTagName = "Name";
        private const string EventParameterTagType = "Type";
        private const string EventParameterTagDescription = "Description";
        private const string EventParameterTagParameter = "Parameter";

        /// <summary>
        /// Inserts the parameters of an audit event from XML
        /// </summary>
        /// <param name="clientVersion"> Stored Procedure Client Version. </param>
        /// <param name="auditEventID">ID of the audit event the parameters belong to.</param>
        /// <param name="parameters">XML that contains the event parameter definitions.</param>
        /// <param name="status">Out Insert Event Status.</param> 
        [SqlProcedure(Name = "AuditParametersXMLInsert")]
        [StoredProcedure(ExecuteBy = "managementdb", ExecuteAs = WellKnownSidType.LocalSystemSid)]
        public static void StoredProcedure(
            string clientVersion,
            int auditEventID,
            string parameters,
            out int status)
        {
            status = status_Success;

            // Check the version
            CheckVersion(clientVersion);
            // This variable holds the row count of the most recent insert only; it is not a
            // running total across parameters.
            int parameterCount = 0;
            try
            {
                // Get the event definition information
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, the XML cannot pull in external DTDs or entities while it is
                // being loaded.
                xmlDoc.XmlResolver = null;
                // LoadXml throws XmlException on null or malformed input; only SqlException is
                // caught below, so that error reaches the caller with status left at 0.
                xmlDoc.LoadXml(parameters);
                XmlElement root = xmlDoc.DocumentElement;
                
                // GetElementsByTagName searches the whole tree, so matching elements at any depth
                // are processed, not only direct children of the root.
                XmlNodeList xmlNodeList = root.GetElementsByTagName(EventParameterTag);

                // Loop thorough all the parameters
                for (int eventParameterCount = 0; eventParameterCount < xmlNodeList.Count; eventParameterCount++)
                {
                    string parameterString = string.Empty;
                    short parameterShort = 0;
                    string parameterTypeString = string.Empty;
                    short parameterTypeShort = 0;
                    string paramterDescription = string.Empty;
                    string parameterName = string.Empty;

                    // Child nodes that are not elements, such as text or comments, become null
                    // after the cast below, and reading element.Name on them throws.
                    foreach (var eventParameter in xmlNodeList[eventParameterCount].ChildNodes)
                    {
                        XmlElement element = eventParameter as XmlElement;

                        // Tag names are compared case-insensitively, so both "parameter" and
                        // "Parameter" match. If a tag appears twice, the later value wins.
                        if (string.Equals(element.Name, EventParameterTagParameter, StringComparison.OrdinalIgnoreCase))
                        {
                            parameterString = element.InnerText;
                            // Int16.Parse throws on empty or non-numeric text, or on values
                            // outside -32768..32767, and this is not caught here.
                            parameterShort = System.Int16.Parse(parameterString);
                        }
                        else if (string.Equals(element.Name, EventParameterTagType, StringComparison.OrdinalIgnoreCase))
                        {
                            parameterTypeString = element.InnerText;
                            parameterTypeShort = System.Int16.Parse(parameterTypeString);
                        }
                        else if (string.Equals(element.Name, EventParameterTagDescription, StringComparison.OrdinalIgnoreCase))
                        {
                            paramterDescription = element.InnerText;
                        }
                        else if (string.Equals(element.Name, EventParameterTagName, StringComparison.OrdinalIgnoreCase))
                        {
                            parameterName = element.InnerText;
                        }
                    }

                    // A Type of 0 or below, including a missing Type tag that leaves the default
                    // 0, fails with -7. Rows already inserted for earlier parameters are not
                    // undone.
                    status = ValidateEventParameters(parameterShort, parameterTypeShort, parameterName, paramterDescription);
                    if (status != status_Success)
                    {
                        return;
                    }

                    // Insert a single event parameter
                    string insertCmd = Build(
                        "INSERT INTO", typeof(AuditParameter),
                        "(", List(AuditParameter.AuditEventID, AuditParameter.Parameter, AuditParameter.ParameterType, AuditParameter.Description, AuditParameter.Name), ") VALUES (",
                        List(Variables.AuditEventID, "@Parameter", "@ParameterType", "@ParameterDescription", "@ParameterName"), ");",
                        "SET", "@Count", "=@@ROWCOUNT");

                    using (SqlCommand attemptInsert = CreateCommand(insertCmd))
                    {
                        attemptInsert.Parameters.Add(new SqlParameter("@AuditEventID", auditEventID));
                        attemptInsert.Parameters.Add(new SqlParameter("@Parameter", parameterShort));
                        attemptInsert.Parameters.Add(new SqlParameter("@ParameterType", parameterTypeShort));
                        // These strings start as string.Empty and are never set to null, so the
                        // DBNull branch is not reached and a missing tag is stored as an empty
                        // string.
                        attemptInsert.Parameters.Add(new SqlParameter("@ParameterDescription", (paramterDescription != null ? (object)paramterDescription : DBNull.Value)));
                        attemptInsert.Parameters.Add(new SqlParameter("@ParameterName", (parameterName != null ? (object)parameterName : DBNull.Value)));
                        attemptInsert.Parameters.Add(new SqlParameter("@Count", SqlDbType.Int) { Direction = ParameterDirection.Output });

                        SqlContext.Pipe.ExecuteAndSend(attemptInsert);

                        // This reads @@ROWCOUNT from the insert. The cast assumes the output value
                        // is a boxed int and not DBNull.
                        parameterCount = (int)attemptInsert.Parameters["@Count"].Value;

                        // Error if we didn't insert anything
                        if (parameterCount == 0)
                        {
                            // A zero row count sets -5 but the loop keeps going, so a later
                            // successful insert does not reset the status.
                            status = status_NoAuditEventID;
                        }
                    }
                }
            }
            catch (SqlException)
            {
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Validate the input of the parameters for the event
        /// </summary>
        private static int ValidateEventParameters(short eventParameter, short eventParameterType, string eventParameterName, string eventParameterDescription)
        {
            int result = status_Success;
            // Only the type is checked; the parameter number, name and description are accepted
            // whatever their values.
            if (eventParameterType <= 0)
            {
                    result = status_ParameterError;
                    return result;
            }
            return result;
        }

        /// <summary>
        /// Declares the stored procedure input parameters.
        /// </summary>
        public struct Input
        {
            /// <summary>Insert Event AuditEventID . Identified as Input Parameter Number 0</summary>
            [InputMapping((int)Variables.AuditEventID)]
            public int AuditEventID;

            /// <summary> Parameters for event . Identified as Input Parameter Number 1.</summary>
            [InputMapping((int)Variables.Parameters)]
            public string Parameters;

            /// <summary>
            /// Constructor for Input Parameters.
            /// </summary>
            /// <param name="auditEventID"> Input Audit Event ID. </param>
            /// <param name="eventParameters"> Input Parameters. </param>
            public Input(int auditEventID, string eventParameters)
            {
                this.AuditEventID = auditEventID;
                this.Parameters = eventParameters;
            }
        }

        /// <summary>
        /// Declares the Output parameters for this structure.
        /// </summary>
        public struct Output
        {
            /// <summary> Insert Event Status. Identified as Output Parameter Number 2</summary>
            [OutputMapping((int)Variables.Status, System.Data.SqlDbType.SmallInt)]
            public short Status;
        }

        /// <summary>
        /// Declares all the valid variable names used in this stored procedure.
        /// </summary>
        public enum Variables
        {
            /// <summary>Name of Input AuditEventID for the Event.</summary>
            [Variable(Direction.Input)]
            AuditEventID,

            /// <summary>Name of Input Parameters for the event.</summary>
            [Variable(Direction.Input)]
            Parameters,

            /// <summary>Name of Output Status.</summary>
            [Variable(Direction.Output)]
            Status,
        }
    }
}
