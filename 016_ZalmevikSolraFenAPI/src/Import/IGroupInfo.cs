namespace Zalmevik.SolraFen.API.Import
{
    using System;
    using System.DirectoryServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Describes the status of a group information instance.
    /// </summary>
	[
    ComVisible(true)
	]
    public enum StatusType
    {
        /// <summary>
        /// Default status before UpdateStatus has been run.
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// Entry can be imported as it stands.
        /// </summary>
        Ready,
        /// <summary>
        /// Entry can be imported but has an issue worth reviewing.
        /// </summary>
        Warning,
        /// <summary>
        /// Entry clashes with existing data and must be resolved before import.
        /// </summary>
        Conflict
    };

    /// <summary>
    /// An IGroupImportInfo object represents a pending group information object.
    /// This is an entry stored by the user and group account background import feature (PendingImport).
    /// </summary>
    /// <remarks>
    /// This interface inherits IDisposable because its import function might create a new directory services bindings.
    /// </remarks>
    [
    ComVisible(true)
    ]
    public interface IGroupInfo: IDisposable
    {
        /// <summary>
        /// Get the unique identifier for the group information instance.
        /// </summary>
        string ID { get; }

        /// <summary>
        /// Get a string that describes where the group information instance was obtained.
        /// </summary>
        string Source { get; }

        /// <summary>
        /// Get the timestamp when the group information instance was created.
        /// </summary>
        DateTime TimeStamp { get; }

        /// <summary>
        /// Get or set the candidate distinguished name.
        /// </summary>
        string CandidateDN { get; set; }

        /// <summary>
        /// Determines whether the group information instance has already been imported.
        /// </summary>
        bool IsImported { get; }

        /// <summary>
        /// Get a value indicating the status for the group information instance.
        /// </summary>
        StatusType Status { get; }

        /// <summary>
        /// Get the computed status description for the group information instance.
        /// </summary>
        string StatusDescription { get; }

        /// <summary>
        /// Get or set the GID number.
        /// </summary>
        int GID { get; set; }

        /// <summary>
        /// Get or set the GID number.
        /// </summary>
        [ComVisible(false)]
        long GroupId { get; set; }

        /// <summary>
        /// Get or set the group name.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets the members collection for the group information instance.
        /// </summary>
        IGroupMembers Members { get; }

        /// <summary>
        /// Commit any changes made to the group information instance.
        /// </summary>
        void Commit();

        /// <summary>
        /// Update the status of the group information instance to reflect the current state in Active Directory.
        /// </summary>
        void UpdateStatus();

        /// <summary>
        /// Update the status of the group information instance to reflect the current state in Active Directory.
        /// </summary>
        /// <param name="searchRoot">The search root.</param>
        void UpdateStatus(DirectoryEntry searchRoot);   // Update the status according to pending group in given domain

        /// <summary>
        /// Import the group information instance into the specifies group object.
        /// </summary>
        /// <param name="group">The group.</param>
        void Import([MarshalAs(UnmanagedType.IDispatch)] IGroup group);

        /// <summary>
        /// Delete the group information instance from its pending import container.
        /// </summary>
        void Delete();

        /// <summary>
        /// Get the group members' name.
        /// </summary>
        /// <returns>The members' name</returns>
        string[] GetMembers();
    }
}
