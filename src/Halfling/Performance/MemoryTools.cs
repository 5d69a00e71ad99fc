using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Halfling.Performance
{
	/// <summary>
	/// Unmanaged memory helpers.
	/// </summary>
	public static class MemoryTools
	{
		/// <summary>
		/// Allocates <paramref name="bytes"/> zeroed bytes starting at a multiple of <paramref name="alignment"/> (a power of two).
		/// Free them by passing <paramref name="ptrToFree"/> to <see cref="DeallocAligned"/>.
		/// </summary>
		public static unsafe void AllocAligned(int bytes, int alignment, out IntPtr alignedPtr, out IntPtr ptrToFree)
		{
			ptrToFree = Marshal.AllocHGlobal(bytes + alignment - 1);
			alignedPtr = (IntPtr)(((long)ptrToFree + alignment - 1) & ~(long)(alignment - 1));
			Unsafe.InitBlock((void*)alignedPtr, 0, (uint)bytes);
		}

		public static void DeallocAligned(IntPtr ptrToFree)
		{
			Marshal.FreeHGlobal(ptrToFree);
		}
	}
}
