/*
 * Defines a Windows application right and the criteria it matches against. IWindowsApplication
 * extends IRight with priority and run-as settings and keeps its matchers in
 * ApplicationCriteriaList. New matchers come from CreateApplicationCriteria. Each
 * IWindowsApplicationCriteria pairs file-attribute values with a StringMatchOption or
 * VersionMatchOption, and carries a parallel group of Source-prefixed properties and a Validate
 * method.
 */
namespace Zalmevik.SolraFen.API
{
    using System;
	using System.Collections.Generic;
    using System.Runtime.InteropServices;

	using System.Security.Principal;

    /// <summary>
    /// Provide informations about allowed application for a RightApplication
    /// </summary>
    public interface IWindowsApplication : IRight
    {
        /// <summary>
        /// Gets the collection of file criteria objects that define a list of allowed applications
        /// </summary>
        IEnumerable<IWindowsApplicationCriteria> ApplicationCriteriaList { get; set; }

        [Obsolete("This property is no longer used.")]
        string Command { get; set; }

        [Obsolete("This property is no longer used.")]
        string CommandArguments { get; set; }

        [Obsolete("This property is no longer used.")]
        bool MatchCase { get; set; }

        [Obsolete("This property is no longer used.")]
        string Path { get; set; }

        int Priority { get; set; }

        /// <summary>
        /// Specifies run as type
        /// </summary>
        WindowsRunAsType RunAsType { get; set; }

        /// <summary>
        /// COM cannot expose generic interfaces such as IList&lt;SecurityIdentifier&gt;, so this
        /// list is hidden from COM clients. RunAsType chooses among the Self, User and Group values
        /// of WindowsRunAsType.
        /// </summary>
        [ComVisible(false)]
        IList<SecurityIdentifier> RunAsList { get; set; }

        bool RequirePassword { get; set; }

        string RunAsString { get; set; }

        bool RequireMfa { get; set; }

        /// <summary>
        /// Create a criteria obj to match a group of applications
        /// </summary>
        /// <returns>The newly created criteria object</returns>
        IWindowsApplicationCriteria CreateApplicationCriteria();
    }

    /// <summary>
    /// One matcher over a Windows file's attributes. Most text fields have a companion match option
    /// that sets how the value is compared.
    /// </summary>
    public interface IWindowsApplicationCriteria
    {
        WindowsFileType FileType { get; set; }
        string FileName { get; set; }
        string Path { get; set; }

        /// <summary>
        /// Argument is governed by two booleans for case sensitivity and exact matching, not by a
        /// StringMatchOption.
        /// </summary>
        string Argument { get; set; }
        bool IsArgumentCaseSensitive { get; set; }
        bool IsArgumentExactMatch { get; set; }

        string ProductName { get; set; }
        StringMatchOption ProductNameMatchOption { get; set; }

        string CompanyName { get; set; }
        StringMatchOption CompanyNameMatchOption { get; set; }

        string FileDescription { get; set; }
        StringMatchOption FileDescriptionMatchOption { get; set; }

        /// <summary>
        /// OwnerType is nullable, so a criterion can leave the owner kind unset. LocalOwner and
        /// OwnerSid hold the owner as a local name or as a SID, in line with the Sid, LocalGroup
        /// and LocalUser values.
        /// </summary>
        WindowsFileOwnerType? OwnerType { get; set; }
        string LocalOwner { get; set; }
        SecurityIdentifier OwnerSid { get; set; }

        string ProductVersion { get; set; }
        VersionMatchOption ProductVersionMatchOption { get; set; }

        string FileVersion { get; set; }
        VersionMatchOption FileVersionMatchOption { get; set; }

        string FileHash { get; set; }

        string Publisher { get; set; }
        StringMatchOption PublisherMatchOption { get; set; }

        string SerialNumber { get; set; }
        StringMatchOption SerialNumberMatchOption { get; set; }

        bool RequireAdministrator { get; set; }

        string Description { get; set; }

		/// <summary>
		/// The Source-prefixed properties mirror the criteria fields but have no match options of
		/// their own.
		/// </summary>
		WindowsFileType SourceFileType { get; set; }
		string SourceFileName { get; set; }
		string SourcePath { get; set; }

		string SourceArgument { get; set; }
		
		string SourceProductName { get; set; }

		string SourceCompanyName { get; set; }

		string SourceFileDescription { get; set; }

		WindowsFileOwnerType? SourceOwnerType { get; set; }
		string SourceLocalOwner { get; set; }
        SecurityIdentifier SourceOwnerSid { get; set; }

		string SourceProductVersion { get; set; }
		string SourceFileVersion { get; set; }
		string SourceFileHash { get; set; }
		string SourcePublisher { get; set; }
		string SourceSerialNumber { get; set; }
		
        void Validate();
    }
}
