using System;
using System.Collections.Generic;
using System.Text;

using Zalmevik.SolraFen.Util;

namespace Zalmevik.SolraFen.API.Azman
{
    /// <summary>
    /// Carries the object that could not be found, so callers can report or retry with it.
    /// </summary>
    internal class ObjectNotFoundException<T> : ApplicationException
    {
        private T m_obj;

        public ObjectNotFoundException(T obj)
        {
            m_obj = obj;
        }

        public T Object { get { return m_obj; } }
    }

    internal class Helper
    {
        #region fields
        /// <summary>
        /// These three characters define the stored format. ComposeApplicationData and SplitAppData
        /// must agree on them, or existing data will be misread.
        /// </summary>
        public const char APPDATA_PAIR_DELIMITER = '|';
        public const char APPDATA_KEYVALUE_DELIMITER = '=';
        public const char APPDATA_ESCAPE_PREFIX = '@';
        #endregion

        #region application data construction operations
        // split source into array of k=v pairs and parse into dictionary, string which can't be parsed into k=v pair
        // will be ignored
        public static void ParseApplicationData(Dictionary<string, string> appdata, string source)
        {
            if (!string.IsNullOrEmpty(source))
            {
                string[] pairs = SplitAppData(source);
                foreach (string pair in pairs)
                {
                    // ignore strings which can not be parsed into k=v
                    string[] tuple = pair.Split(new char[] { APPDATA_KEYVALUE_DELIMITER }, 2);
                    if (tuple.Length > 1)
                    {
                        appdata[tuple[0]] = tuple[1];
                    }
                }
            }
        }

        // combine dictionary pairs into a single string.  Note this is not inverse of ParseApplicationData in the
        // sense that the dictionary passed into this function may not contain all values in source of ParseApplicationData
        // due to ignored pairs.
        public static string ComposeApplicationData(Dictionary<string, string> appdata)
        {
            StringBuilder app_data = new StringBuilder();
            foreach (KeyValuePair<string, string> entry in appdata)
            {
                if (app_data.Length > 0)
                {
                    app_data.Append(APPDATA_PAIR_DELIMITER);
                }

                string key = entry.Key;
                string value = entry.Value;
                // If value contains '|', then we add a <n>+1 prefix to the value string.  This allow the string value
                // to contain the delimiter safely and our String.Split behavior will not break the string incorrectly.
                // This prefix is ASCII prefixed tag which AzMan will (should) just use opaquely.
                // If something goes wrong with VRM retrieving the key values, we can see if this prefix is not handled
                // properly and dropped.  Have not seen this happen so far.
                if (value.IndexOf(APPDATA_PAIR_DELIMITER) >= 0)
                {
                    // Example: key "k" with value "a|b" gives length 1+1+3=5, and the output "@5
                    // k=a|b". Dictionary order sets the order of pairs.
                    int length = key.Length + 1 + value.Length;
                    key = string.Format("{0}{2} {1}", APPDATA_ESCAPE_PREFIX, key, length);
                }
                app_data.AppendFormat("{0}{1}{2}", key, APPDATA_KEYVALUE_DELIMITER, value);
            }

            return app_data.ToString();
        }

        // Splits the source string into substrings containing key/value pairs.  Since value may contain our delimiter,
        // we also handle what we call the "escape strings", which are preceded by ESCAPE_PREFIX, followed immediately
        // by an length, followed by a space.  The length equals `key.Length + 1(for separator) + value.Length`.
        // Properly parsed escape string are also left without the ESCAPE_PREFIX, length, and space (we only use the
        // extra area to properly process the string, not to preserve it).
        internal static string[] SplitAppData(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return new string[0];
            }

            List<string> strings = new List<string>();
            for (int i = 0; i < source.Length; i++)
            {
                // we have escaped string
                if (source[i] == APPDATA_ESCAPE_PREFIX)
                {
                    // find where length ends
                    int ending = source.IndexOf(' ', i);
                    if (ending >= i)
                    {
                        // try parse length
                        int len;
                        // The substring includes the trailing space ("5 "), which int.TryParse
                        // accepts. On failure nothing is added for this position, and the loop
                        // moves on one character.
                        if (int.TryParse(source.Substring(i + 1, ending - i), out len))
                        {
                            i = ending + 1;
                            // read in appropriate number of chars, even past the | separator
                            string part = source.Substring(i, len);
                            // add part to array
                            strings.Add(part);
                            // advance i past trailing |
                            i += len;
                        }
                        else
                        {
                            Trace.Warning("malformed @len prefix, appdata: {0}, index: {1}", source, i);
                        }
                    }
                    else
                    {
                        Trace.Warning("malformed appdata string {0}, index: {1}", source, i);
                    }
                }
                else
                {
                    // normal key=value pair
                    int end = source.IndexOf(Helper.APPDATA_PAIR_DELIMITER, i);
                    if (end >= i)
                    {
                        string part = source.Substring(i, end - i);
                        strings.Add(part);
                        // advance i past | so that next iteration parses remaining string
                        i = end;
                    }
                    else
                    {
                        // no additional delimiters, add remainder and stop
                        string part = source.Substring(i);
                        strings.Add(part);
                        i = source.Length;
                    }
                }

                // make sure to stop if we have parsed to the very end
                if (i >= source.Length)
                {
                    break;
                }
            }

            return strings.ToArray();
        }
        #endregion
    }
}
