using System;
using Microsoft.SqlServer.Server;
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
    /// AuditTrailFormat
    /// Format Audit Trail messages. 
    /// The message is returned as a nvarchar(max).
    public partial class AuditTrailFormat : AuditDatabaseStoredProcedure<AuditTrailFormat, AuditTrailFormat.Input, AuditTrailFormat.Output, AuditTrailFormat.Variables>
    {
        public struct Output { }

        #region Stored Procedure
        [StoredProcedure(ExecuteAs=System.Security.Principal.WellKnownSidType.LocalSystemSid,
                        ExecuteBy = "managementdb,collector", 
                        AsFunction=true, 
                        ReturnType="NVARCHAR(MAX)")]
        [Microsoft.SqlServer.Server.SqlFunction(Name="AuditTrailFormat")]
        
        public static string StoredProcedure(string formatString, string parameterString)
        {
            // Any failure while formatting gives an empty string instead of raising an error, so a
            // bad format or bad parameters never fail the query that calls this function.
            string message = string.Empty;
            try
            {
                // Splits the encoded parameter string into values and then decodes each value that
                // is not null. Null entries are passed to the format as they are.
                string[] strParams = AuditTrailUtils.splitString(parameterString);
                if (strParams != null)
                {
                    for (int index = 0; index < strParams.Length; index++)
                    {
                        if (strParams[index] != null)
                        {
                            strParams[index] = AuditTrailUtils.FormatAStingParameter(strParams[index]);
                        }
                    }
                }

                // A placeholder index beyond the number of parameters throws, and the catch turns
                // that into an empty message. If strParams is null, string.Format throws and the
                // result is also empty.
                message = string.Format(formatString, strParams);
            }
            catch (Exception)
            {
            }
            
            return message;
        }


        #endregion

        #region Input and Variables
        /// The Input structure represents our input parameters.
        public struct Input
        {
            /// AuditTrailFormat string - Contains token placeholders, {0} corresponding to Parameter[0], {1} Parameter[1]
            [InputMapping(Variables.FormatString)]
            public String FormatString;

            /// AuditTrailParameters string - Semi-colon separated list, where the parameter value starts with paramType
            /// <paramType> - one of:
            ///    S: String     - '\' preceded characters '\', ';', '=', '|n', '|r', and '|K' escaped.
            ///            ASCII:  92 = \, 59 = ;, 61 = =, 13 = |r, 10 = |n, 28 = |k
            ///            UNICODE: 0x5C = \, 0x3B = ;, 0x3D = =, 0x0D = |r , 0x0A = |n, 0x1C = |k
            ///            Empty string is denoted by |k, and an actual NULL by an empty string.
            ///           e.g. "S test;S abc\;123\\\=gh\|r\|n\|k;S \;\term;S ;S |k ;"
            ///                  =>          "test";"abc;123\=gh\r\n\k";"\;\term";"";"";" "
            ///    I: Integer    - <paramValue> is an int32
            ///            e.g. "I 123;"  => 123
            [InputMapping(Variables.ParameterString)]
            public String ParameterString;

            public Input(String formatString, String parameterString)
            {
                FormatString = formatString;
                ParameterString = parameterString;
            }
        }

        /// This enum describes the stored procedure's variables. For each variable, we indicate
        /// the direction used when calling the procedure. Input means the variable is an input
        /// from the caller. Output means the output is output from the procedure (whether by way
        /// of an output parameter or result set).
        public enum Variables
        {
            [Variable(Direction.Input)]
            FormatString,

            [Variable(Direction.Input)]
            ParameterString,
        }
        #endregion
    }
}
