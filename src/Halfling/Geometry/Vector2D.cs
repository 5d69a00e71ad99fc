namespace Halfling.Geometry
{
	/// <summary>
	/// A 2D vector of floats.
	/// </summary>
	public struct Vector2D
	{
		public float X;
		public float Y;

		public Vector2D(float x, float y)
		{
			X = x;
			Y = y;
		}
	}
}
