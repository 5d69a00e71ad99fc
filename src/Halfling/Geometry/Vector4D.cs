namespace Halfling.Geometry
{
	/// <summary>
	/// A 4D vector of floats.
	/// </summary>
	public struct Vector4D
	{
		public float X;
		public float Y;
		public float Z;
		public float W;

		public Vector4D(float x, float y, float z, float w)
		{
			X = x;
			Y = y;
			Z = z;
			W = w;
		}
	}
}
