namespace Halfling.Geometry
{
	/// <summary>
	/// A 3D vector of floats.
	/// </summary>
	public struct Vector3D
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3D(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}
	}
}
