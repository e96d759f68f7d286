/*
 * Defines the method-only ExtensionAttribute in System.Runtime.CompilerServices, the marker that
 * C# extension method syntax relies on.
 */
namespace System.Runtime.CompilerServices {
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
	public class ExtensionAttribute : Attribute 
    {
	}
}
