/*
 * Creates or updates one audit event definition by chaining other stored procedures on the context
 * connection. After ValidateEventDefinitions it runs the product step, then the category step with
 * the product's ID, then the base-event step with the category's ID. It uses the base event's ID
 * to delete and reinsert the event's parameters and then its event strings from XML. Each step's
 * Status is copied into the out status, and the first non-zero one ends the call; this method
 * opens no transaction, so steps that already ran stay in place. A SqlException sets status -3 and
 * is rethrown.
 */
using System;
using System.Net.Sockets;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;
using Microsoft.SqlServer.Server;
using Microsoft.Win32;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class AuditTrailEventDefUpdateV2 : AuditDatabaseStoredProcedure<AuditTrailEventDefUpdateV2, AuditTrailEventDefUpdateV2.Input, AuditTrailEventDefUpdateV2.Output, AuditTrailEventDefUpdateV2.Variables>
    {
        /// <summary>
        /// Status values for the out parameter; a failing chained step's own Status is copied
        /// through as reported, so the caller sees that step's code.
        /// </summary>
        private const Int32 status_Success = 0;
        private const Int32 status_NoProductID = -1;
        private const Int32 status_NoCategoryID = -2;
        private const Int32 status_SqlExceptionStatus = -3;
        private const Int32 status_NoEventDefinitionID = -4;
        private const Int32 status_NoAuditEventID = -5;
        private const Int32 status_NoAuditStringID = -6;
        private const Int32 status_ParameterError = -7;

        private const String AuditTrailEventDefTransaction = "AuditTrailEventDefTransaction";

        #region Stored Procedure
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy="managementdb")]
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "AuditTrailEventDefUpdateV2")]
        public static void StoredProcedure(String clientVersion,                                           
                                           String productName,
                                           String productVendor,
                                           String productVersion,
                                           String category,
                                           Int32 eventID,
                                           String eventName,
                                           Int16 level,
                                           Int16 parameterCount,
                                           String eventFormatStrings,
                                           String eventParameters,
                                           Int32 result,
                                           Int32 type,
                                           bool hasRole,
                                           out Int32 status)
        {
            // Starts at 0, so the caller sees success when validation and every step pass.
            status = status_Success;
            CheckVersion(clientVersion);
            
            try
            {
                // Validation runs before any connection is opened, so a non-zero result returns at
                // once with nothing written.
                status = ValidateEventDefinitions(productName,
                                productVendor,
                                productVersion,
                                category,                                              
                                eventID,
                                eventName,
                                level,
                                parameterCount,
                                eventFormatStrings,
                                eventParameters);

                if (status != status_Success)
                {
                    return;
                }

                // All steps share this one open context connection on the caller's session.
                using (SqlConnection connection = new SqlConnection("context connection=true"))
                {
                    //Update in this order product->category->baseEvent->parameters->eventStrings.

                    connection.Open();
                    
                    // Update AuditTrailProduct

                    
                    AuditTrailProductInsertUpdate.Input auditTrailProductInput = new AuditTrailProductInsertUpdate.Input(productName,productVendor, productVersion);
                    // The productID from this step is the key passed to the category step.
                    AuditTrailProductInsertUpdate.Output auditTrailProductOutput = AuditTrailProductInsertUpdate.ExecuteNonQuery(connection, auditTrailProductInput);
                    status = auditTrailProductOutput.Status;
                    
                    if (status != status_Success)
                    {
                        return;
                    }
                    
                    // Update AuditTrailCategory

                    AuditTrailCategoryInsertUpdate.Input auditTrailCategoryInput = new AuditTrailCategoryInsertUpdate.Input(auditTrailProductOutput.productID, category);
                    // The CategoryID from this step is the key for the base event.
                    AuditTrailCategoryInsertUpdate.Output auditTrailCategoryOutput = AuditTrailCategoryInsertUpdate.ExecuteNonQuery(connection, auditTrailCategoryInput);

                    status = auditTrailCategoryOutput.Status;
                    if (status != status_Success)
                    {
                        return;
                    }

                    // Update BaseAuditTrailEvent
                                       
                    BaseAuditTrailEventInsertUpdateV2.Input baseAuditTrailEventInput = new BaseAuditTrailEventInsertUpdateV2.Input(auditTrailCategoryOutput.CategoryID, eventID, level, parameterCount, eventName, result, type, hasRole);
                    // The ID returned here keys all four parameter and event-string steps that
                    // follow.
                    BaseAuditTrailEventInsertUpdateV2.Output baseAuditTrailEventOutput = BaseAuditTrailEventInsertUpdateV2.ExecuteNonQuery(connection, baseAuditTrailEventInput);

                    status = baseAuditTrailEventOutput.Status;
                    if (status != status_Success)
                    {
                        return;
                    }

                    // Delete table AuditParameters and AuditEventStrings .
                    
                    AuditParameterDelete.Input auditParameterInput = new AuditParameterDelete.Input(baseAuditTrailEventOutput.ID);
                    // Deleting before inserting replaces the event's parameter rows instead of
                    // adding to them; if the insert then fails, the old rows are already gone.
                    AuditParameterDelete.Output auditParameterOutput = AuditParameterDelete.ExecuteNonQuery(connection, auditParameterInput);

                    status = auditParameterOutput.Status;
                    if (status != status_Success)
                    {
                        return;
                    }
                    
                    // The parameter XML is passed as received; with parameterCount 0 it may be
                    // null or empty, because validation requires it only for a non-zero count.
                    AuditParametersXMLInsert.Input auditParametersXMLInput = new AuditParametersXMLInsert.Input(baseAuditTrailEventOutput.ID,eventParameters);
                    AuditParametersXMLInsert.Output auditParametersXMLOutput = AuditParametersXMLInsert.ExecuteNonQuery(connection, auditParametersXMLInput);

                    // This reads the status from the XML insert, so an insert that returns a
                    // failure status stops the remaining steps.
                    status = auditParametersXMLOutput.Status;
                    if (status != status_Success)
                    {
                        return;
                    }

                    
                    // Same delete-then-insert pattern as the parameters, here applied to the event
                    // strings.
                    AuditEventStringsDelete.Input auditEventStringInput = new AuditEventStringsDelete.Input(baseAuditTrailEventOutput.ID);
                    AuditEventStringsDelete.Output auditEventStringOutput = AuditEventStringsDelete.ExecuteNonQuery(connection, auditEventStringInput);

                    status = auditEventStringOutput.Status;
                    if (status != status_Success)
                    {
                        return;
                    }


                   
                    // In AuditEventStringsXmlInsert this writes one row per display-format element
                    // and reports -7 for a bad locale or empty message, or -6 when a row is not
                    // inserted.
                    AuditEventStringsXmlInsert.Input auditEventStringsXMLInput = new AuditEventStringsXmlInsert.Input(baseAuditTrailEventOutput.ID, eventFormatStrings);
                    AuditEventStringsXmlInsert.Output auditEventStringsXMLOutput = AuditEventStringsXmlInsert.ExecuteNonQuery(connection, auditEventStringsXMLInput);

                    status = auditEventStringsXMLOutput.Status;
                    if (status != status_Success)
                    {
                        return;
                    }
                }
            }
            catch (SqlException sqlException)
            {
                // The status is set before the rethrow, and the exception still propagates, so
                // callers receive the failure as an error.
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Checks only the required fields and returns -7 on the first failure. productVendor,
        /// productVersion, eventID and eventFormatStrings are not examined here. Level is rejected
        /// only when it is 0, so -1 passes.
        /// </summary>
        private static Int32 ValidateEventDefinitions(String productName,
                                        String productVendor,
                                        String productVersion,
                                        String category,                                                        
                                        Int32 eventID,
                                        String eventName,
                                        Int16 level,
                                        Int16 parameterCount,
                                        String eventFormatStrings,
                                        String eventParameters)  
        {
            Int32 status = status_Success;

            if (productName == null || productName.Length == 0)
            {
                status = status_ParameterError;
                return status;
            }

            if (category == null || category.Length == 0)
            {
                status = status_ParameterError;
                return status;
            }

            if (level == 0)
            {
                status = status_ParameterError;
                return status;
            }

            if (eventName == null || eventName.Length == 0)
            {
                status = status_ParameterError;
                return status;
            }

            // Parameters are required only when a count is given: parameterCount 2 with
            // eventParameters "" gives -7, while parameterCount 0 with null passes.
            if( (parameterCount != 0) && (eventParameters == null || eventParameters.Length == 0)) 
            {
                status = status_ParameterError;
                return status;
            }

            return status; 
        }
        #endregion

        #region Input, Output and Variables

        /// <summary>
        /// InputMapping ties each field to a Variables entry; the constructor takes the values in
        /// the same order as the procedure's parameters after clientVersion.
        /// </summary>
        public struct Input
        {
            [InputMapping(Variables.ProductName)]
            public String ProductName;
            [InputMapping(Variables.ProductVendor)]
            public String ProductVendor;
            [InputMapping(Variables.ProductVersion)]
            public String ProductVersion;
            [InputMapping(Variables.Category)]
            public String Category;
            [InputMapping(Variables.EventID)]
            public Int32 EventID;
            [InputMapping(Variables.EventName)]
            public String EventName;
            [InputMapping(Variables.Level)]
            public Int16 Level;
            [InputMapping(Variables.ParameterCount)]
            public Int16 ParameterCount;
            [InputMapping(Variables.EventFormatStrings)]
            public String EventFormatStrings;
            [InputMapping(Variables.EventParameters)]
            public String EventParameters;
            [InputMapping(Variables.Result)]
            public Int32 Result;
            [InputMapping(Variables.Type)]
            public Int32 Type;            
            [InputMapping(Variables.HasRole)]
            public bool HasRole;
            
            public Input(  String productName,
                           String productVendor,
                           String productVersion,
                           String category,
                           Int32 eventID,
                           String eventName,
                           Int16 level,
                           Int16 parameterCount,
                           String eventFormatStrings,
                           String eventParameters,
                           Int32 result,
                           Int32 type,                          
                           bool hasRole)
            {                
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
                Result = result;
                Type = type;              
                HasRole = hasRole;

            }
        }

        /// <summary>
        /// Status is mapped as a SmallInt output variable.
        /// </summary>
        public struct Output
        {
            [OutputMapping(Variables.Status, SqlDbType.SmallInt)]
            public Int16 Status;
        }

        /// <summary>
        /// Every entry except Status is an input, and Status is the only output.
        /// </summary>
        public enum Variables
        {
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

            [Variable(Direction.Input)]
            Result,

            [Variable(Direction.Input)]
            Type,
                     
            [Variable(Direction.Input)]
            HasRole,

            [Variable(Direction.Output)]
            Status,
        }
        #endregion
    }//Class
}//Namespace
