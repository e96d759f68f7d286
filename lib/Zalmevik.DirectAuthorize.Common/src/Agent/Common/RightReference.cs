using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// Names a right: its name and the name of its zone, written "right/zone".
    /// </summary>
    [Serializable]
    public class RightReference
    {
        public string RightName { get; set; }

        public string ZoneName { get; set; }

        public RightReference()
        {
        }

        /// <summary>
        /// Splits at the first slash: "a/b" gives a and b, "a/b/c" gives a and b/c, and no slash
        /// leaves ZoneName empty. Null and empty both throw ArgumentNullException.
        /// </summary>
        public RightReference(string reference)
        {
            if (string.IsNullOrEmpty(reference)) throw new ArgumentNullException("reference");
            var index = reference.IndexOf('/');
            RightName = index < 0 ? reference : reference.Substring(0, index);
            ZoneName = index < 0 ? string.Empty : reference.Substring(index + 1);
        }

        public override bool Equals(object obj)
        {
            var other = obj as RightReference;
            return other != null && string.Equals(ToString(), other.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Upper-casing before hashing keeps the hash equal for references that Equals treats as
        /// the same regardless of case.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().ToUpperInvariant().GetHashCode();
        }

        public override string ToString()
        {
            return SafeFormat.Format("{0}/{1}", RightName, ZoneName);
        }
    }
}
