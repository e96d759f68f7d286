/*
 * Static helpers that pull values out of directory attributes, CimsData entries and pipe-separated
 * key=value strings, and that recognise ForeignSecurityPrincipals DNs. Most return a default, null
 * or false when the wanted value is missing or unparseable.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using System.Text.RegularExpressions;

using Zalmevik.SolraFen.Util;
using Zalmevik.SolraFen.Util.AD;


namespace Zalmevik.SolraFen.API.EffectiveUsers
{
    internal class Helpers
    {
        /// <summary>
        /// Returns the first value that is a string, skipping values of other types. It returns
        /// defaultValue when the collection is null, empty or holds no string.
        /// </summary>
        public static string GetStringFromProperty(ResultPropertyValueCollection property, string defaultValue)
        {
            string ret = defaultValue;

            if (property != null && property.Count > 0)
            {
                foreach (object attrVal in property)
                {
                    if (attrVal is string)
                    {
                        // Some attributes might might have multiple values so only use the
                        // first string in the collection.
                        ret = (string)attrVal;
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Parses the attribute's value only when it is a string: "42" gives 42, while a non-string
        /// value or text like "abc" gives null.
        /// </summary>
        public static long? GetLongFromCimsData(CimsData data, string attr)
        {
            long? value = null;

            string valueStr = data[attr].Value as string;

            long valueLong;
            if (valueStr != null && long.TryParse(valueStr, out valueLong))
            {
                value = valueLong;
            }

            return value;
        }

        /// <summary>
        /// For appdata a=1|b = two|c=x y: key b gives two. Key c gives null unless acceptSpace is
        /// set, in which case it gives x y. key enters the regex unescaped, and it must start the
        /// string or follow |, so key b does not match ab=1.
        /// </summary>
        public static string GetAppDataValue(string appdata, string key, bool acceptSpace = false)
        {
            string val = null;
            string pattern = string.Empty;
            if (acceptSpace)
            {
                pattern = string.Format(@"((^[\s]*)|(\|[\s]*)){0}[\s]*=[\s]*(?<value>[^\|]*)(\||$)",key);
            }
            else
            {
                pattern = string.Format(@"((^[\s]*)|(\|[\s]*)){0}[\s]*=[\s]*(?<value>[^\|\s]*)[\s]*(\||$)",key);
            }
            Match m = Regex.Match(appdata, pattern);
            if (m.Success)
            {
                val = m.Groups["value"].Value;
            }

            return val;
        }

        //Determines if dn is happened to be of a Foreign Sec princ; if true, returns the associated SID.
        public static bool IsForeignSecurityPrincipals(string dn, out SecurityIdentifier sid)
        {
            // CN=S-1-5-11,CN=ForeignSecurityPrincipals,DC=ex,DC=com yields that SID. A first RDN
            // value that is not a SID string leaves sid null and returns false.
            bool retVal = false;
            sid = null;
            //CN=ForeignSecurityPrincipals
            if ((!string.IsNullOrEmpty(dn))
                && (-1 != dn.IndexOf(",CN=ForeignSecurityPrincipals,", System.StringComparison.OrdinalIgnoreCase)))
            {
                string cn = DirectoryServices.GetValueFromDNComponent(DirectoryServices.GetFirstDNAttribute(dn));
                try
                {
                    sid = new SecurityIdentifier(cn);
                    retVal = true;
                }
                catch (System.ArgumentException)
                { }
            }

            return retVal;
        }
    }
}
