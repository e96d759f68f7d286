/*
 * Site kinds with explicit values: ADSite 0 and Subnet 1.
 */
using Zalmevik.DirectAudit.Common.SqlClr;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum SiteType 
	{
		ADSite = 0, 
		Subnet = 1,
	}
}
