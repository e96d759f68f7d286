using System;
using System.Runtime.InteropServices;

namespace Zalmevik.SolraFen.API
{
    /// <summary>
    /// Summary description for IRight.
    /// </summary>
    [ComVisible(true)]
    public interface IRight
    {
        /// <summary>
        /// Returns IP/hostname of the preferred server or null if default server is to be used
        /// </summary>
        string PreferredServer { get; }

        /// <summary>
        /// Name of the right
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Description of the right
        /// </summary>
        string Description { get; set; }

        /// <summary>
        /// Returns parent hierarchical zone of the right
        /// </summary>
        IZone Zone { get; }

        /// <summary>
        /// Kept for compatibility only; always returns true.
        /// </summary>
        [Obsolete("always return true")]
        bool IsReadable { get; }
        [Obsolete("always return true")]
        bool IsWritable { get; }

        /// <summary>
        /// Delete right from Access Manager
        /// </summary>
        void Delete();

        /// <summary>
        /// Commit right to Access Manager
        /// </summary>
        void Commit();
    }
}
