using System;
using System.Collections.Generic;
using System.Security.Principal;
using Zalmevik.Cfw;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Common;

namespace Zalmevik.DirectAuthorize.Agent.Common
{
    /// <summary>
    /// The file criteria of an application right's filter.
    /// </summary>
    [Serializable]
    public class AuthorizationCriteria
    {
        public RightReference RightReference { get; set; }

        public FileType FileType { get; set; }

        public string Arguments { get; set; }

        public string CompanyName { get; set; }

        public MatchType CompanyNameMatchType { get; set; }

        public string Description { get; set; }

        public string FileDescription { get; set; }

        public MatchType FileDescriptionMatchType { get; set; }

        /// <summary>
        /// FileHash, FileName and FileOwner count as unset when they are empty. The other text
        /// fields count as set whenever they are non-null.
        /// </summary>
        public string FileHash { get; set; }

        public string FileName { get; set; }

        public string FileOwner { get; set; }

        public FileOwnerType FileOwnerType { get; set; }

        public string FileVersion { get; set; }

        public MatchType FileVersionMatchType { get; set; }

        public bool MatchCase { get; set; }

        public bool MatchWholeString { get; set; }

        /// <summary>
        /// Null and empty both leave ShowFile to depend on FileName alone.
        /// </summary>
        public List<string> Paths { get; set; }

        public string ProductName { get; set; }

        public MatchType ProductNameMatchType { get; set; }

        public string ProductVersion { get; set; }

        public MatchType ProductVersionMatchType { get; set; }

        public string Publisher { get; set; }

        public MatchType PublisherMatchType { get; set; }

        /// <summary>
        /// Displayed only when it is true.
        /// </summary>
        public bool RequireAdministrator { get; set; }

        public string SerialNumber { get; set; }

        public MatchType SerialNumberMatchType { get; set; }
    }
}
