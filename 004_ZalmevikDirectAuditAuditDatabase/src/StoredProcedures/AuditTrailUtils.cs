using System;
using System.Text;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Security.Principal;
using Zalmevik.DirectAudit.Common.SqlClr;
using Zalmevik.DirectAudit.AuditDatabase.Tables;

namespace Zalmevik.DirectAudit.AuditDatabase.StoredProcedures
{
   public class AuditTrailUtils
   {

      public const char PARAMETER_DELIMITER = ',';
      public const char PARAMETER_VALUE_DELIMITER= ';';
      public const char ESCAPE_CHAR = '\\';
      /// <summary>
      /// TruncateParameterValue keeps at most this many characters. For example, a 500-character
      /// value becomes 442 characters plus "...", which is 445 in total.
      /// </summary>
      public const int MAX_PARAMETER_LENGTH = 445;

      /// <summary>
      /// Determine how may parameters there are in a parameter string
      /// The string is delimited by the PARAMETER_DELIMITER (',')
      /// </summary>
      /// <param name="ParameterString">The string to split</param>
      public static int NumberOfParameters(string ParameterString)
      {

         return NumberOfParameters(ParameterString, PARAMETER_DELIMITER);

      }

      /// <summary>
      /// Determine how may parameters there are in a parameter string
      /// </summary>
      /// <param name="ParameterString">The string to split</param>
      /// <param name="separator">The delimiter to use as a seperator</param>
      public static int NumberOfParameters(string ParameterString,char separator)
      {
         int delimiters = 0;
         // prev starts as a non-escape character, so a separator at index 0 is still counted.
         char prev = 'a';

         if (string.IsNullOrEmpty(ParameterString))
         {
            return 0;
         }

         for (int i = 0; i < ParameterString.Length; i++)
         {

            char curr = ParameterString[i];

            if (curr == separator && prev != ESCAPE_CHAR)
            {

               delimiters++;

            }

            prev = curr;

         }

         // The result is separators plus one. "a,b" gives 2 and "a,," gives 3. An escaped
         // separator such as "a\,b" gives 1.
         return delimiters + 1;

      }

      /// <summary>
      /// Split the parameter according to the PARAMETER_DELIMITER (',')
      /// </summary>
      /// <param name="parameter">The string to split</param>
      public static string[] splitString(string parameter)
      {

         return splitString(parameter, PARAMETER_DELIMITER);

      }


      /// <summary>
      /// Get the position of the next parameter.
      /// </summary>
      /// <remarks>
      /// Skips any occurence of the parameter delimiter that has been escaped with '\'
      /// </remarks>
      static private int GetNextParamPos(string paramStr, char delimiter, int startPos)
      {

         // This returns the first delimiter that does not follow a backslash, or -1 if there is
         // none. A delimiter at position 0 is returned at once, since there is no character before
         // it.
         int pos = 0;

         do
         {

            pos = paramStr.IndexOf(delimiter, startPos);

            // This could be a delimiter
            if (pos == 0 || pos == -1)
            {
               // It's not, the char before it wasn't an escape
               break;
            }

            // After this pos, the character might be the delimeter
            startPos = pos + 1;

         }
         while (paramStr[pos - 1] == ESCAPE_CHAR);

         return pos;
      }

      /// <summary>
      /// Specify the delimiter to use as a separator when splitting the parameter
      /// </summary>
      /// <param name="parameter">The string to split</param>
      /// <param name="delimiter">The delimiter to use as a seperator</param>
      public static string[] splitString(string parameter, char delimiter)
      {

         // A null parameter makes the count 0, and then parameter.Length throws a
         // NullReferenceException. This method therefore expects a non-null string.
         int delimiters = NumberOfParameters(parameter, delimiter);

         string[] parameters = new string[delimiters];
         int startPos = 0;
         int subValueStart = 0;
         int paramsLength = parameter.Length;
         bool noBreak = false;

         // Each slot is filled in advance, so any value the loop never reaches comes back as ""
         // and not null.
         for (int i = 0; i < delimiters; i++)
         {
            parameters[i] = "";
         }

         try
         {
            // Leading spaces and tabs are skipped. A value that starts with ' or " is read as
            // quoted up to the matching quote, and a doubled quote inside it stands for one quote.
            while (startPos < paramsLength)
            {

               if (parameter[startPos] == ' ' || parameter[startPos] == '\t')
               {

                  startPos++;

               }
               else if (parameter[startPos] == '\'' || parameter[startPos] == '"')
               {

                  char sep = parameter[startPos++];

                  int searchPos = startPos;
                  string search = new string(sep, 1);
                  string repl = new string(sep, 2);
                  string subValue = null;
                  int endPos = 0;
                  while (searchPos < paramsLength)
                  {

                     endPos = parameter.IndexOf(sep, searchPos);

                     // Find terminating sep
                     if (endPos == -1)
                     {

                        subValue = parameter.Substring(startPos);

                        break;
                     }

                     //check if this is an escape sep ("x")
                     if ((endPos + 1) < paramsLength && parameter[endPos + 1] == sep)
                     {

                        searchPos = endPos + 2;

                        // noBreak is never reset. Once any quoted value holds a doubled quote,
                        // every later quoted value also has its doubled quotes collapsed.
                        noBreak = true;

                     }
                     else
                     {

                        subValue = parameter.Substring(startPos, endPos - startPos);

                        break;

                     }

                  }

                  subValue = subValue.TrimEnd();

                  if (noBreak)
                  {

                     // Doubled quotes collapse to one here, so "a""b" becomes a"b.
                     parameters[subValueStart++] = subValue.Replace(repl, search);

                  }
                  else
                  {

                     parameters[subValueStart++] = subValue;

                  }

                  startPos = endPos + 1;

                  // This skips whatever follows the closing quote up to the next delimiter. For
                  // example, 'x' junk,y yields x and then y.
                  if (startPos < paramsLength)
                  {
                     endPos = parameter.IndexOf(delimiter, startPos);
                     if (endPos != -1)
                     {
                        startPos = endPos + 1;
                     }
                  }

               }
               else
               {

                  // Unquoted values respect backslash-escaped delimiters but keep the backslash.
                  // Unescaping is left to FormatAStingParameter.
                  int endPos = GetNextParamPos(parameter, delimiter, startPos);

                  string subValue;
                  if (endPos == -1)
                  {
                     subValue = parameter.Substring(startPos);
                  }
                  else
                  {
                     subValue = parameter.Substring(startPos, endPos - startPos);
                  }

                  parameters[subValueStart] = subValue.TrimEnd();

                  subValueStart++;
                  if (endPos == -1)
                  {
                     break;
                  }

                  startPos = endPos + 1;

               }
            }
         }
         catch (System.Exception )
         {
            // Do nothing.
         }


         return parameters;
      }


      public static int NumberOfParameterValues(string ParameterString, char separator)
      {


         int delimiters = 0;

         if (string.IsNullOrEmpty(ParameterString))
         {

            return 0;

         }

         int len = ParameterString.Length;

         for (int i = 0; i < len; i++)
         {

            char curr = ParameterString[i];

            // Unlike NumberOfParameters, a separator at index 0 is not counted, so ";a" gives 1.
            if (curr == separator && i > 0 && ParameterString[i - 1] != ESCAPE_CHAR)
            {

               delimiters++;

            }

         }

         return delimiters + 1;

      }

      /// <summary>
      /// Specify the delimiter to use as a separator when splitting the parameter
      /// </summary>
      /// <param name="parameter">The string to split</param>
      /// <param name="delimiter">The delimiter to use as a seperator</param>
      public static string[] splitStringValues(string parameter, char delimiter)
      {


         int delimiters = NumberOfParameterValues(parameter, delimiter);
         string[] parameters = new string[delimiters];
         int startPos = 0;
         int subValueStart = 0;
         int paramsLength = parameter.Length;
         StringBuilder subValueBuilder = new StringBuilder();

         // A single value is unescaped whole: "\\" becomes "\" and an escaped delimiter becomes a
         // plain delimiter.
         if (delimiters == 1)
         {

            parameters[subValueStart] = parameter.Replace("\\\\", "\\").Replace("\\" + delimiter, delimiter.ToString());

         }
         // this is equivalent to if we dont have (\\ or \,), which is the majority of cases
         else if (parameter.IndexOf(ESCAPE_CHAR) < 0)
         {

            parameters = parameter.Split(delimiter);

         }
         else
         {

            for (int i = 0; i < delimiters; i++)
            {
               parameters[i] = "";
            }

            // Each value is collected in subValueBuilder across escaped delimiters and unescaped
            // only once it is complete.
            while (startPos < paramsLength && subValueStart <= delimiters)
            {

               int endPos = parameter.IndexOf(delimiter, startPos);

               // Found a delimiter which is not escaped
               if (endPos > 0 && parameter[endPos - 1] != ESCAPE_CHAR)
               {

                  string subValue = subValueBuilder.Append(parameter.Substring(startPos, endPos - startPos)).ToString().Replace("\\\\", "\\");

                  parameters[subValueStart] = subValue.Replace("\\" + delimiter, delimiter.ToString());

                  subValueBuilder = new StringBuilder();

                  subValueStart++;

                  // A trailing delimiter ends the loop, so the last slot keeps its "".
                  if (endPos == (paramsLength - 1))
                  {
                     break;
                  }

                  startPos = endPos + 1;

               }
               // Found an esacped delimiter, get the part of the string before it, including the delimiter, then continue on
               else if (endPos > 0 && parameter[endPos - 1] == ESCAPE_CHAR)
               {

                  // This keeps the backslash and the delimiter. The later Replace of "\" +
                  // delimiter turns them back into a plain delimiter.
                  subValueBuilder.Append(parameter.Substring(startPos, endPos - startPos + 1));

                  startPos = endPos + 1; // skip the delimiter


               }
               // Found no more delimiters, finish off the last string
               else
               {
                  string subValue = subValueBuilder.Append(parameter.Substring(startPos, paramsLength - startPos)).ToString().Replace("\\\\", "\\");

                  parameters[subValueStart] = subValue.Replace("\\" + delimiter, delimiter.ToString());

                  break;
               }
            }
         }


         return parameters;
      }

      /// <summary>
      /// Truncate the string to MAX_PARAMETER_LENGTH-3 chars and add '...'
      /// </summary>
      /// <param name="parameter">The string that should be truncated</param>
      /// <returns>The truncated string</returns>
      public static string TruncateParameterValue(string parameter)
      {
         if (string.IsNullOrEmpty(parameter))
            return parameter;

         if (parameter.Length > MAX_PARAMETER_LENGTH)
            return parameter.Substring(0, MAX_PARAMETER_LENGTH-3) + "...";

         return parameter;

      }

      public static string FormatAStingParameter(string param)
      {
         if (string.IsNullOrEmpty(param))
            return param;

         // "\," and "\;" are unescaped before "\\". For example, "\\," (an escaped backslash
         // followed by a comma) becomes "\,", not ",".
         return param.Replace("\\,", ",").Replace("\\;", ";").Replace("\\\\","\\");

      }


   }
}
