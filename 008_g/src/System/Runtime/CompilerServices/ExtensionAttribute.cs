/*
 * Declares the attribute that marks extension methods and their classes and assemblies.
 */
using System;
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Method)]
	public sealed class ExtensionAttribute : Attribute
	{
		public ExtensionAttribute()
		{
		}
	}
}
