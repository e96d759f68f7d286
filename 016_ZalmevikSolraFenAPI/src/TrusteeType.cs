namespace Zalmevik.SolraFen.API
{
	/// <summary>
	/// Allow to specify a specific type/group
	/// </summary>
	public enum TrusteeType
    {
        /// <summary>
        /// Values are single bits.
        /// </summary>
        Unknown = 0,

		/// <summary>
		/// AD User
		/// </summary>
        User = 1,

		/// <summary>
		/// AD Group
		/// </summary>
        Group = 2,

		/// <summary>
		/// Local User
		/// </summary>
        LocalUser = 4,

		/// <summary>
		/// Local Group
		/// </summary>
        LocalGroup = 8,

		/// <summary>
		/// All AD Users
		/// </summary>
        AllADUsers = 16,

		/// <summary>
		/// All Unix Users
		/// </summary>
        AllUnixUser = 32,

		/// <summary>
		/// Windows-local trustees, distinct from the Unix LocalUser and LocalGroup.
		/// </summary>
		LocalWindowsUser    = 64,

		LocalWindowsGroup   = 128,

		AllWindowsUsers     = 256
	} ;
}
