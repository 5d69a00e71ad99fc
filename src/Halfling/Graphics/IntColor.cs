using System.Runtime.InteropServices;

namespace Halfling.Graphics
{
	/// <summary>
	/// A 32-bit colour laid out B, G, R, A in memory, like GDI+ 32bppArgb and DXGI B8G8R8A8 pixels.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct IntColor
	{
		public static readonly IntColor White = new IntColor(255, 255, 255, 255);

		public byte B;
		public byte G;
		public byte R;
		public byte A;

		public IntColor(byte r, byte g, byte b, byte a)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}
	}
}
