namespace Halfling.Geometry
{
	/// <summary>
	/// A 4x4 matrix of floats, stored row by row.
	/// </summary>
	public struct Matrix
	{
		public float M11, M12, M13, M14;
		public float M21, M22, M23, M24;
		public float M31, M32, M33, M34;
		public float M41, M42, M43, M44;

		public static readonly Matrix Identity = new Matrix { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

		/// <summary>
		/// Mirrors the Y axis.
		/// </summary>
		public static readonly Matrix YFlip = new Matrix { M11 = 1, M22 = -1, M33 = 1, M44 = 1 };
	}
}
