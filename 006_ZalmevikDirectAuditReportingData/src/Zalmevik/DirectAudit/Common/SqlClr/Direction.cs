/*
 * Marks whether a stored procedure variable is passed in or out.
 */
namespace Zalmevik.DirectAudit.Common.SqlClr
{
    public enum Direction
    {
        Input,
        Output
    }
}
