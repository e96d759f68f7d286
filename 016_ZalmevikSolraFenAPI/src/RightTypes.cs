namespace Zalmevik.SolraFen.API
{
	using System;

	/// <summary>
	/// Determine the kind of access right type
	/// </summary>
	[Flags]
	public enum RightTypes
	{
		/// <summary>
		/// PAM and Command are separate bits even though they describe the same kind of right.
		/// </summary>
		PAM			= 1, // Same as Command.
		Command		= 2,
		Desktop		= 4,
		Application = 8,
        NetworkAccess = 16,
        SSH         = 32,
		/// <summary>
		/// Union of every defined bit; update it whenever a new flag is added.
		/// </summary>
		All			= Command | Desktop | Application | PAM | NetworkAccess | SSH
	};
}
