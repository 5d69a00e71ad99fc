namespace Halfling.Geometry
{
	/// <summary>
	/// An axis-aligned rectangle of floats, given by its top-left corner and its size.
	/// </summary>
	public struct Rect
	{
		public float X;
		public float Y;
		public float Width;
		public float Height;

		public float Left => X;
		public float Top => Y;
		public float Right => X + Width;
		public float Bottom => Y + Height;

		public Rect(float x, float y, float width, float height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public static Rect FromEdges(float left, float top, float right, float bottom) => new Rect(left, top, right - left, bottom - top);
	}
}
