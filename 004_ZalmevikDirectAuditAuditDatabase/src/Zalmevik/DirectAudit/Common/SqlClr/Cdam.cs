/*
 * Declares a two-value Direction and three internal database kinds, each numbered explicitly from
 * zero.
 */
namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public enum Direction
    {
        Input = 0,
        Output = 1
    }


    public enum InternalDatabaseType
    {
        Management = 0,

        Audit = 1,

        Reporting = 2,
    }
}
