/*
 * Parses an XML string of display formats and inserts one AuditEventStrings row for each
 * AuditEventXMLDefinitionDisplayFormat element, all under the same eventStringID. For each element
 * it reads the Locale, Message and Description children and checks them with
 * ValidateEventFormatStrings. It then writes them with a parameterized INSERT through
 * SqlContext.Pipe and reads back @@ROWCOUNT through @Count. The first invalid element or zero-row
 * insert stops the loop and sets the out status, and rows already inserted for earlier elements
 * are not removed here. The nested Input, Output and Variables types describe the same call to the
 * AuditDatabaseStoredProcedure base.
 */
using System;
using System.Net.Sockets;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Microsoft.SqlServer.Server;
using Microsoft.Win32;
using System.Xml;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    public class AuditEventStringsXmlInsert : AuditDatabaseStoredProcedure<AuditEventStringsXmlInsert, AuditEventStringsXmlInsert.Input, AuditEventStringsXmlInsert.Output, AuditEventStringsXmlInsert.Variables>
    {

        /// <summary>
        /// Status codes written to the out parameter: zero is success and every failure is
        /// negative, so callers such as AuditTrailEventDefUpdateV2 test for a non-zero value.
        /// </summary>
        private const Int32 status_Success = 0;
        private const Int32 status_NoProductID = -1;
        private const Int32 status_NoCategoryID = -2;
        private const Int32 status_SqlExceptionStatus = -3;
        private const Int32 status_NoEventDefinitionID = -4;
        private const Int32 status_NoAuditEventID = -5;
        private const Int32 status_NoAuditStringID = -6;
        private const Int32 status_ParameterError = -7;
      
        
        /// <summary>
        /// The outer tag is found with GetElementsByTagName, which matches case-sensitively, while
        /// the three child names are compared ignoring case, so &lt;message&gt; matches but a
        /// lowercase outer tag does not.
        /// </summary>
        private const String EventStringTag = "AuditEventXMLDefinitionDisplayFormat";
        private const string EventStringTagLocale = "Locale";
        private const string EventStringTagFormatString = "Message";
        private const string EventStringTagDescription = "Description";
        

        #region Stored Procedure
        [Microsoft.SqlServer.Server.SqlProcedure(Name = "AuditEventStringsXmlInsert")]
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid, ExecuteBy="managementdb")]
        public static void StoredProcedure(String clientVersion, 
                Int32 eventStringID,
                String formatStrings,
                out Int32 status)
        {
            Int32 count = 0;
            status = status_Success;
            CheckVersion(clientVersion);
            
            try
            {
                //Get the event string
                XmlDocument doc = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities that the
                // input refers to.
                doc.XmlResolver = null;
                doc.LoadXml(formatStrings);
                XmlElement docElement = doc.DocumentElement;
                // GetElementsByTagName returns matching elements at any depth in document order;
                // with no matches the loop does not run and status stays 0.
                XmlNodeList eventStringTags = docElement.GetElementsByTagName(EventStringTag);
                for (int tagIndex=0; tagIndex < eventStringTags.Count;tagIndex++)
                {
                    // Defaults for absent children: a missing Locale leaves localeID at 0 and a
                    // missing Message leaves an empty string, and either one fails validation with
                    // status -7.
                    String locale = "";
                    Int16 localeID = 0;
                    String description = "";
                    String formatString="";
                    
                    // If a child tag appears more than once, the last one read wins.
                    foreach (XmlNode node in eventStringTags[tagIndex].ChildNodes)
                    {
                        
                        XmlElement tagElement = node as XmlElement;
                        //Check tag names by comparing.
                        if (String.Equals(tagElement.Name, EventStringTagLocale, StringComparison.OrdinalIgnoreCase))
                        {
                            //Locale ID
                            locale = tagElement.InnerText;
                            // Int16.Parse accepts only whole numbers from -32768 to 32767; other
                            // text throws FormatException or OverflowException, which the
                            // SqlException handler below does not catch. For example,
                            // <Locale>7</Locale> gives localeID 7.
                            localeID = Int16.Parse(locale);

                        }
                        else if (String.Equals(tagElement.Name, EventStringTagFormatString, StringComparison.OrdinalIgnoreCase))
                        {
                            //Format String
                            formatString = tagElement.InnerText;
                        }
                        else if (String.Equals(tagElement.Name, EventStringTagDescription, StringComparison.OrdinalIgnoreCase))
                        {
                            //Description
                            description = tagElement.InnerText;
                        }
                    }
                    
                    
                    // Validation runs per element, so with two elements where the second has
                    // <Locale>0</Locale>, the first row is inserted and the method then returns
                    // -7.
                    status = ValidateEventFormatStrings(localeID, formatString, description);
                    if (status != status_Success)
                    {
                        return;
                    }
                    // The parameters added below supply @ID, @LocaleID, @FormatString and
                    // @ShortDescription, and @Count receives the row count of this INSERT.
                    string sqlScript = Build(
                        "INSERT INTO", typeof(AuditEventStrings),
                                     "(", List(AuditEventStrings.Id, AuditEventStrings.LocaleID, AuditEventStrings.FormatString, AuditEventStrings.ShortDescription), ") VALUES (",
                                            List(Variables.ID, "@LocaleID", "@FormatString", "@ShortDescription"),");",
                        "SET", "@Count", "=@@ROWCOUNT"
                        );

                    using (SqlCommand sqlCommand = CreateCommand(sqlScript))
                    {
                        sqlCommand.Parameters.Add(new SqlParameter("@ID", eventStringID));
                        sqlCommand.Parameters.Add(new SqlParameter("@LocaleID", localeID));
                        sqlCommand.Parameters.Add(new SqlParameter("@FormatString", formatString));
                        sqlCommand.Parameters.Add(new SqlParameter("@ShortDescription", description != null ? description : (object)DBNull.Value));
                        // Declared as an output parameter so the value from SET @Count=@@ROWCOUNT
                        // can be read after the command runs.
                        sqlCommand.Parameters.Add(new SqlParameter("@Count", SqlDbType.Int) { Direction = ParameterDirection.Output });
                        // ExecuteAndSend runs the command on the context connection and sends any
                        // results to the client; output parameter values are read only after it
                        // returns.
                        SqlContext.Pipe.ExecuteAndSend(sqlCommand);
                        count = (Int32)sqlCommand.Parameters["@Count"].Value;

                        // A row count of zero means nothing was written for this locale, which
                        // ends the loop with status -6.
                        if (count == 0)
                        {
                            status = status_NoAuditStringID;
                            return;
                        }
                    }
                   
                }
            }
            catch (SqlException sqlException)
            {
                // The status is set before the rethrow, so the failure still reaches the caller as
                // an exception.
                status = status_SqlExceptionStatus;
                throw;
            }
        }

        /// <summary>
        /// Returns 0 only when localeID is positive and the format string is non-empty; the
        /// description is not checked, so an empty description is accepted.
        /// </summary>
        private static Int32 ValidateEventFormatStrings(Int32 localeID, string eventFormatString, string eventDescription) 
        { 
            Int32 status = status_Success;
            
            if (localeID <= 0)
            {
                status = status_ParameterError;
                return status;
            }
            if (eventFormatString == null || eventFormatString.Length == 0)
            {
                status = status_ParameterError;
                return status;
            }
            return status; 
        }
        #endregion

        #region Input, Output and Variables

        /// <summary>
        /// Input fields are tied to Variables entries by InputMapping; the constructor takes the
        /// event string id and the XML text.
        /// </summary>
        public struct Input
        {
            [InputMapping(Variables.ID)]
            public Int32 ID;
            [InputMapping(Variables.FormatStrings)]
            public String FormatStrings;
            
            public Input(Int32 id, String eventFormatStrings)
            {
                ID = id;
                FormatStrings = eventFormatStrings;
                
            }
        }

        /// <summary>
        /// Status is mapped as a SmallInt output, and AuditTrailEventDefUpdateV2 reads it to decide
        /// whether to go on.
        /// </summary>
        public struct Output
        {
            [OutputMapping(Variables.Status, SqlDbType.SmallInt)]
            public Int16 Status;
        }

        public enum Variables
        {
            [Variable(Direction.Input)]
            ID,

            [Variable(Direction.Input)]
            FormatStrings,

            [Variable(Direction.Output)]
            Status,
        }
        #endregion
        
    }//Class
}//Namespace
