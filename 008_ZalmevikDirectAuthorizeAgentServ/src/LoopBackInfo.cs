using Zalmevik.DirectAuthorize.Agent.Common;

namespace Zalmevik.DirectAuthorize.Agent.Service
{
	/// <summary>
	/// Access token information holder for kerberos requerst processing
	/// on client side.
	/// </summary>
	internal class LoopBackInfo
	{
        #region properties
	    /// <summary>
	    /// Both properties start null; nothing here requires them to be set together.
	    /// </summary>
	    public LogonInfo ClientLogonInfo { get; set; }
        public AccessTokenInfo ClientAccessToken { get; set; }
		#endregion
	}
}
