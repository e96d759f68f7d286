namespace Zalmevik.SolraFen.API.Import
{
    using System;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// An IUserInfo object represents a pending user information object.
    /// This is an entry stored by the user and group account background import feature (PendingImport).
    /// </summary>
    /// <remarks>
    /// This interface inherits IDisposable because its import function might create a new directory services bindings.
    /// </remarks>
    [
    ComVisible(true)
    ]
    public interface IUserInfo: IDisposable
    {
        /// <summary>
        /// Get the unique identifier for this user information instance.
        /// </summary>
        string ID { get; }

        /// <summary>
        /// Get the source identification string for this user information instance.
        /// </summary>
        string Source { get; }

        /// <summary>
        /// Get the timestamp when this user information instance was created.
        /// </summary>
        DateTime TimeStamp { get; }

        /// <summary>
        /// Get or set the candidate distinguished name.
        /// </summary>
        string CandidateDN { get; set; }

        /// <summary>
        /// Get a value indicating the status for this instance.
        /// </summary>
        StatusType Status { get; }

        /// <summary>
        /// Get the computed status description for this instance.
        /// </summary>
        string StatusDescription { get; }

        /// <summary>
        /// Get or set the UID number for the user information instance.
        /// </summary>
        int UID { get; set; }

        /// <summary>
        /// Get or set the UID number for the user information instance.
        /// </summary>
        [ComVisible(false)]
        long UserId { get; set; }

        /// <summary>
        /// Get or set the user name for the user information instance.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Get or set the GID number for the user information instance.
        /// </summary>
        int PrimaryGroupID { get; set; }

        /// <summary>
        /// Get or set the GID number for the user information instance.
        /// </summary>
        [ComVisible(false)]
        long GroupId { get; set; }

        /// <summary>
        /// Get or set the home directory for the user information instance.
        /// </summary>
        string HomeDirectory { get; set; }

        /// <summary>
        /// Get or set the login shell for the user information instance.
        /// </summary>
        string Shell { get; set; }

        /// <summary>
        /// Get or set the "Full name or description" for the user information instance.
        /// </summary>
        string Gecos { get; set; }

        /// <summary>
        /// Commit any changes made to the user information instance.
        /// </summary>
        void Commit();

        /// <summary>
        /// Update the status of the user information instance to reflect the current state in Active Directory.
        /// </summary>
        void UpdateStatus();

        /// <summary>
        /// Update the status of the user information instance to reflect the current state in Active Directory.
        /// </summary>
        /// <param name="searchRoot">The search root.</param>
        void UpdateStatus(DirectoryEntry searchRoot);   // Update the status according to pending user in given domain

        /// <summary>
        /// Import the user information instance into the specifies user object.
        /// </summary>
        /// <param name="user">The user.</param>
        void Import([MarshalAs(UnmanagedType.IDispatch)] IUser user);

        /// <summary>
        /// Delete the user information instance from its pending import container.
        /// </summary>
        void Delete();

        /// <summary>
        /// Get the candidate object for the pending user.
        /// </summary>
        /// <returns>The candidate</returns>
		DirectoryEntry GetCandidate();

        /// <summary>
        /// Set the candidate object for the pending user.
        /// </summary>
        /// <param name="entry">The candidate</param>
		void SetCandidate(DirectoryEntry entry);
	}
}
