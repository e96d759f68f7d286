/*
 * Byte-backed error codes with explicit values: 127 to 134, 113 to 121, and 1 and 2. Members are
 * not declared in value order, and casting any other byte, such as 122, yields an unnamed value
 * rather than failing.
 */
namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public enum ErrorState : byte
	{
		AccessDenied						= 127,
		InvalidManagerRemove				= 128,
		InvalidDatabaseOwnerRemove			= 129,
		AuditStoreRemove					= 130,
		AuditStoreDatabaseNotCreated		= 131,
		AuditStoreDatabaseRemove			= 132,
		Critical							= 133,
		InvalidData							= 134,
		IncompatibleMajorNewerAuditStoreVersion = 121,
		IncompatibleMajorOlderAuditStoreVersion	= 120,
        IncompatibleMinorOlderAuditStoreVersion = 119,
        IncompatibleMajorOlderClientVersion		= 118,
		IncompatibleMajorNewerClientVersion		= 117,
		IncompatibleMinorNewerClientVersion		= 116,
		UnsupportedProductCategory				= 115, 
		ProductSpecificationRequired			= 114, 
		NoAuditStoreFound						= 113,
		EmbeddedError						= 2,
		InternalError						= 1,
	}
}
