/*
 * Registers or refreshes one audit event definition by chaining other stored procedures on a
 * single context connection. The arguments are checked first. Then the product is inserted or
 * updated, and its id feeds the category lookup-or-insert. The category id feeds the base event
 * insert-or-update, and that event's ID drives deleting and then re-inserting its parameters and
 * its format strings from XML. Each step's Status is copied into status, and any nonzero value
 * ends the chain, so a later step never runs with an id from a failed step.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Microsoft.SqlServer.Server;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// <summary>
    /// Marked Obsolete, so the compiler warns wherever code refers to this class.
    /// </summary>
    [Obsolete]
    public class AuditTrailEventDefUpdate : AuditDatabaseStoredProcedure <AuditTrailEventDefUpdate, AuditTrailEventDefUpdate.Input, AuditTrailEventDefUpdate.Output, AuditTrailEventDefUpdate.Variables>
    {
        /// <summary>
        /// Local codes for this procedure; -7 comes from argument validation and -3 from a
        /// SqlException.
        /// </summary>
        private const int status_Success = 0;
        private const int status_NoProductID = -1;
        private const int status_NoCategoryID = -2;
        private const int status_SqlExceptionStatus = -3;
        private const int status_NoEventDefinitionID = -4;
        private const int status_NoAuditEventID = -5;
        private const int status_NoAuditStringID = -6;
        private const int status_ParameterError = -7;

        private const string AuditTrailEventDefTransaction = "AuditTrailEventDefTransaction";

        [SqlProcedure(Name = "AuditTrailEventDefUpdate")]
        [StoredProcedure(ExecuteAs = WellKnownSidType.LocalSystemSid, ExecuteBy = "managementdb")]
        public static void StoredProcedure(string clientVersion, string productName, string productVendor, string productVersion, string category, int eventID, string eventName, short level, short parameterCount, string eventFormatStrings, string eventParameters, out int status)
        {
            //Initializing
            status = status_Success;

            // The version check runs outside the try block, so an exception it raises leaves
            // status at 0 instead of -3.
            CheckVersion(clientVersion);

            try
            {
                // Validation runs before any connection is opened, so an invalid argument returns
                // -7 without touching the database.
                status = ValidateEventDefinitions(productName, productVendor, productVersion, category, eventID, eventName, level, parameterCount, eventFormatStrings, eventParameters);
                if (status != status_Success)
                {
                    return;
                }

                // "context connection=true" reuses the calling session's own connection inside SQL
                // Server, so every nested procedure runs in the same session as this call.
                using (SqlConnection connection = new SqlConnection("context connection=true"))
                {
                    connection.Open();
                    // First step: the product is looked up by name and either updated or inserted,
                    // and its id is returned.
                    AuditTrailProductInsertUpdate.Input auditTrailProductInsertUpdateInput = new AuditTrailProductInsertUpdate.Input(productName,productVendor,productVersion);
                    AuditTrailProductInsertUpdate.Output auditTrailProductInsertUpdateOutput = AuditTrailProductInsertUpdate.ExecuteNonQuery(connection, auditTrailProductInsertUpdateInput);
                    // The nested procedures share this out parameter, so a nonzero value can be
                    // one of their own codes, such as -1 from the product step when no product id
                    // came back, and not one of the constants above.
                    status = auditTrailProductInsertUpdateOutput.Status;

                    if (status != status_Success)
                    {
                        return;
                    }

                    // The product id from the product step's Output becomes the category step's
                    // ProductID.
                    AuditTrailCategoryInsertUpdate.Input auditTrailCategoryInsertUpdateInput = new AuditTrailCategoryInsertUpdate.Input(auditTrailProductInsertUpdateOutput.productID, category);
                    AuditTrailCategoryInsertUpdate.Output auditTrailCategoryInsertUpdateOutput = AuditTrailCategoryInsertUpdate.ExecuteNonQuery(connection, auditTrailCategoryInsertUpdateInput);
                    status = auditTrailCategoryInsertUpdateOutput.Status;

                    if (status != status_Success)
                    {
                        return;
                    }

                    // The category id, the caller's event id, the level, the parameter count and
                    // the name go to the base event step, whose ID is the key for all later steps.
                    BaseAuditTrailEventInsertUpdate.Input baseAuditTrailEventInsertUpdateInput = new BaseAuditTrailEventInsertUpdate.Input(auditTrailCategoryInsertUpdateOutput.CategoryID, eventID, level, parameterCount, eventName);
                    BaseAuditTrailEventInsertUpdate.Output baseAuditTrailEventInsertUpdateOutput = BaseAuditTrailEventInsertUpdate.ExecuteNonQuery(connection, baseAuditTrailEventInsertUpdateInput);
                    status = baseAuditTrailEventInsertUpdateOutput.Status;

                    if (status != status_Success)
                    {
                        return;
                    }

                    // The delete step for this event ID runs before the XML parameter insert, and
                    // both use the ID returned by the base event step.
                    AuditParameterDelete.Input auditParameterDeleteInput = new AuditParameterDelete.Input(baseAuditTrailEventInsertUpdateOutput.ID);
                    AuditParameterDelete.Output auditParameterDeleteOutput = AuditParameterDelete.ExecuteNonQuery(connection, auditParameterDeleteInput);
                    status = auditParameterDeleteOutput.Status;

                    if (status != status_Success)
                    {
                        return;
                    }

                    // eventParameters is passed as given; validation requires it to be non-empty
                    // only when parameterCount is nonzero.
                    AuditParametersXMLInsert.Input auditParametersXMLInsertInput = new AuditParametersXMLInsert.Input(baseAuditTrailEventInsertUpdateOutput.ID, eventParameters);
                    AuditParametersXMLInsert.Output auditParametersXMLInsertOutput = AuditParametersXMLInsert.ExecuteNonQuery(connection, auditParametersXMLInsertInput);
                    status = auditParametersXMLInsertOutput.Status;

                    if (status != status_Success)
                    {
                        return;
                    }

                    // As with the parameters, the delete step for the event's strings runs before
                    // the XML strings insert for the same ID.
                    AuditEventStringsDelete.Input auditEventStringsDeleteInput = new AuditEventStringsDelete.Input(baseAuditTrailEventInsertUpdateOutput.ID);
                    AuditEventStringsDelete.Output auditEventStringsDeleteOutput = AuditEventStringsDelete.ExecuteNonQuery(connection, auditEventStringsDeleteInput);
                    status = auditEventStringsDeleteOutput.Status;

                    if (status != status_Success)
                    {
                        return;
                    }

                    // eventFormatStrings is not checked by validation, so a null or empty value
                    // reaches this step unchanged.
                    AuditEventStringsXmlInsert.Input auditEventStringsXmlInsertInput = new AuditEventStringsXmlInsert.Input(baseAuditTrailEventInsertUpdateOutput.ID, eventFormatStrings);
                    AuditEventStringsXmlInsert.Output auditEventStringsXmlInsertOutput = AuditEventStringsXmlInsert.ExecuteNonQuery(connection, auditEventStringsXmlInsertInput);
                    status = auditEventStringsXmlInsertOutput.Status;

                    if (status != status_Success)
                    {
                        return;
                    }
                }
            }
            catch (SqlException)
            {
                // status is set and the exception is rethrown, so the SqlException reaches the
                // caller.
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Returns -7 at the first failed check and 0 otherwise; productVendor, productVersion,
        /// eventID and eventFormatStrings are not checked. For example, parameterCount 0 with null
        /// eventParameters passes, while parameterCount 2 with "" returns -7.
        /// </summary>
        private static int ValidateEventDefinitions(string productName, string productVendor, string productVersion, string category, int eventID, string eventName, short level,
                                                    short parameterCount, string eventFormatStrings, string eventParameters)
        {
            int status = status_Success;

            if (String.IsNullOrEmpty(productName))
            {
                status = status_ParameterError;
                return status;
            }
            if (String.IsNullOrEmpty(category))
            {
                status = status_ParameterError;
                return status;
            }
            // Level 0 is rejected; any other short value, including a negative one, is accepted.
            if (level == 0)
            {
                status = status_ParameterError;
                return status;
            }
            if (String.IsNullOrEmpty(eventName))
            {
                status = status_ParameterError;
                return status;
            }
            if((parameterCount != 0) && (String.IsNullOrEmpty(eventParameters)))
            {
                status = status_ParameterError;
                return status;
            }
            return status;
        }

        /// <summary>
        /// Arguments for calling this procedure from other CLR code, bound field by field to the
        /// Variables entries.
        /// </summary>
        public struct Input{
            [InputMapping((int) Variables.ProductName)]
            public string ProductName;
            [InputMapping((int) Variables.ProductVendor)]
            public string ProductVendor;
            [InputMapping((int) Variables.ProductVersion)]
            public string ProductVersion;
            [InputMapping((int) Variables.Category)]
            public string Category;
            [InputMapping((int) Variables.EventID)]
            public int EventID;
            [InputMapping((int) Variables.EventName)]
            public string EventName;
            [InputMapping((int) Variables.Level)]
            public Int16 Level;
            [InputMapping((int) Variables.ParameterCount)]
            public Int16 ParameterCount;
            [InputMapping((int) Variables.EventFormatStrings)]
            public string EventFormatStrings;
            [InputMapping((int) Variables.EventParameters)]
            public string EventParameters;

            public Input(string productName, string productVendor, string productVersion, string category, int eventID, string eventName, short level, 
                         short parameterCount, string eventFormatStrings, string eventParameters){
                ProductName = productName;
                ProductVendor = productVendor;
                ProductVersion = productVersion;
                Category = category;
                EventID = eventID;
                EventName = eventName;
                Level = level;
                ParameterCount = parameterCount;
                EventFormatStrings = eventFormatStrings;
                EventParameters = eventParameters;
            }
        }

        /// <summary>
        /// Only Status comes back; the ids created along the chain are not returned.
        /// </summary>
        public struct Output{
            [OutputMapping((int) Variables.Status, SqlDbType.SmallInt)]
            public Int16 Status;
        }

        /// <summary>
        /// The Direction attribute marks the ten arguments as inputs and Status as the only output.
        /// </summary>
        public enum Variables{
            [Variable(Direction.Input)]
            ProductName,
            [Variable(Direction.Input)]
            ProductVendor,
            [Variable(Direction.Input)]
            ProductVersion,
            [Variable(Direction.Input)]
            Category,
            [Variable(Direction.Input)]
            EventID,
            [Variable(Direction.Input)]
            EventName,
            [Variable(Direction.Input)]
            Level,
            [Variable(Direction.Input)]
            ParameterCount,
            [Variable(Direction.Input)]
            EventFormatStrings,
            [Variable(Direction.Input)]
            EventParameters,
            [Variable(Direction.Output)]
            Status
        }
    }
}
