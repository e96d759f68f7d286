namespace Zalmevik.SolraFen.API
{
    using System.Runtime.InteropServices;

	/// <summary>
	/// The type of user profile
	/// </summary>
	[ComVisible(true)]
	public enum UserUnixProfileType : int
    {
		/// <summary>
		/// Zalmevik user profile
		/// </summary>
        Zalmevik    = 0,

		/// <summary>
		/// SFU User Profile
		/// </summary>
		Sfu         = 1,

		/// <summary>
		/// MIT User Profile
		/// </summary>
		MIT         = 2,

        /// <summary>
        /// Local User Profile
        /// </summary>
        Local       = 3
    } ;
}
