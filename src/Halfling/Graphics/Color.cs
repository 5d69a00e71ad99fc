namespace Halfling.Graphics
{
	/// <summary>
	/// A colour of four floats (R, G, B, A), each normally 0 to 1.
	/// </summary>
	public struct Color
	{
		public static readonly Color Zero = default;

		public float R;
		public float G;
		public float B;
		public float A;

		public Color(float r, float g, float b, float a = 1f)
		{
			R = r;
			G = g;
			B = b;
			A = a;
		}

		public static implicit operator IntColor(Color c) => new IntColor(ToByte(c.R), ToByte(c.G), ToByte(c.B), ToByte(c.A));

		private static byte ToByte(float value) => (byte)Mathx.Round(Mathx.Clamp01(value) * 255);
	}
}
