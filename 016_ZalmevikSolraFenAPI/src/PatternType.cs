/*
 * Selects the pattern syntax: Glob is 0 and RegularExpression is 1.
 */
namespace Zalmevik.SolraFen.API
{
	using System.Runtime.InteropServices;

	[ComVisible(true)]
	public enum PatternType
	{
		Glob,
		RegularExpression
	}
}
