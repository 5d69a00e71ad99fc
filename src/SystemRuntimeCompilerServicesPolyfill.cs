/*
 * Declares the compiler's IsReadOnly and IsUnmanaged marker attributes internally, so readonly
 * members and unmanaged constraints compile.
 */
using static System.Attribute;
using static System.AttributeTargets;

namespace System.Runtime.CompilerServices
{
	using Microsoft.CodeAnalysis;
	using static AttributeTargets;

	/// <summary>
	/// Embedded keeps each type local to this assembly.
	/// </summary>
	[Embedded]
	[AttributeUsage(Class | Struct | Method | Property, Inherited = false)]
	internal sealed class IsReadOnlyAttribute : System.Attribute
	{
	}

	[Embedded]
	[AttributeUsage(Struct, Inherited = false)]
	internal sealed class IsUnmanagedAttribute : System.Attribute
	{
	}
}
