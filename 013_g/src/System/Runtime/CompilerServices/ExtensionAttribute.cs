/*
 * Supplies the attribute the C# compiler needs to compile extension methods such as IsNumeric.
 */
namespace System.Runtime.CompilerServices {
	
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method)]
	sealed class ExtensionAttribute : Attribute {
		
		public ExtensionAttribute() { }
	}
	
}
