using System;
using Zalmevik.Cfw.DirectoryServices;
using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Client
{
    /// <summary>
    /// One application criterion of a right; each Show flag tells whether its fields are set.
    /// </summary>
    public class RightDefinitionCriteriaDisplayInfo
    {
        public string Description { get; set; }

        public FileType FileType { get; set; }

        /// <summary>
        /// True when FileName is non-empty or Paths has at least one entry.
        /// </summary>
        public bool ShowFile { get; set; }

        public string FileName { get; set; }

        /// <summary>
        /// Null when the criterion lists no paths.
        /// </summary>
        public string[] Paths { get; set; }

        /// <summary>
        /// Set whenever Arguments is non-null, so an empty argument string is still shown.
        /// </summary>
        public bool ShowArguments { get; set; }

        public string Arguments { get; set; }

        public bool MatchCase { get; set; }

        public bool MatchWholeString { get; set; }

        public bool ShowCompanyName { get; set; }

        public MatchType CompanyNameMatchType { get; set; }

        public string CompanyName { get; set; }

        public bool ShowFileDescription { get; set; }

        public MatchType FileDescriptionMatchType { get; set; }

        public string FileDescription { get; set; }

        public bool ShowFileVersion { get; set; }

        public MatchType FileVersionMatchType { get; set; }

        public string FileVersion { get; set; }

        public bool ShowProductName { get; set; }

        public MatchType ProductNameMatchType { get; set; }

        public string ProductName { get; set; }

        public bool ShowProductVersion { get; set; }

        public MatchType ProductVersionMatchType { get; set; }

        public string ProductVersion { get; set; }

        /// <summary>
        /// ShowFileHash and ShowFileOwner need a non-empty value. The other text Show flags only
        /// need a non-null one.
        /// </summary>
        public bool ShowFileHash { get; set; }

        public string FileHash { get; set; }

        public bool ShowFileOwner { get; set; }

        public FileOwnerType FileOwnerType { get; set; }

        public string FileOwner { get; set; }

        public bool ShowPublisher { get; set; }

        public MatchType PublisherMatchType { get; set; }

        public string Publisher { get; set; }

        public bool ShowSerialNumber { get; set; }

        public MatchType SerialNumberMatchType { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// Always equal to RequireAdministrator, so this field is shown only when it is true.
        /// </summary>
        public bool ShowRequireAdministrator { get; set; }

        public bool RequireAdministrator { get; set; }
    }
}
