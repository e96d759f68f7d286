/*
 * Input (0) or Output (1), passed to Variable attributes on stored procedure variables.
 */
namespace Zalmevik.DirectAudit.Common.SqlClr
{
	public enum Direction
	{
		Input,
		Output,
	}
}
