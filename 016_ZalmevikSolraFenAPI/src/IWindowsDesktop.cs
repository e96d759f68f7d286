namespace Zalmevik.SolraFen.API
{
    using System.Collections.Generic;
	using System.Security.Principal;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Section of desktop Access Right
	/// </summary>
	public interface IWindowsDesktop : IRight
	{
		/// <summary>
		/// Gets or sets the interger value of desktop right priority
		/// </summary>
		int Priority { get; set; }

        /// <summary>
        /// Specifies run as type
        /// </summary>
        WindowsRunAsType RunAsType { get; set; }

        /// <summary>
        /// Hidden from COM because SecurityIdentifier has no COM form; COM clients use RunAsString
        /// instead.
        /// </summary>
        [ComVisible(false)]
        IList<SecurityIdentifier> RunAsList { get; set; }

        /// <summary>
        /// Whether the user must re-enter a password before opening the desktop.
        /// </summary>
        bool RequirePassword { get; set; }

        string RunAsString { get; set; }

        /// <summary>
        /// Whether multi-factor authentication is required before opening the desktop.
        /// </summary>
        bool RequireMfa { get; set; }
	}
}
