/*
 * Integer rectangle arithmetic in which Right and Bottom are X + Width and Y + Height, one past
 * the last covered column and row. For example, a rectangle at X 10 with Width 5 covers 10 to 14
 * and has Right 15. FromEdges and FindIntersection work in these edges, and equality compares all
 * four fields.
 */
using System;

namespace Halfling.Geometry
{
	/// <summary>
	/// An axis-aligned rectangle of integers, given by its top-left corner and its size.
	/// </summary>
	public struct IntRect : IEquatable<IntRect>
	{
		public static readonly IntRect Zero = default;

		public int X;
		public int Y;
		public int Width;
		public int Height;

		public int Left => X;
		public int Top => Y;
		public int Right => X + Width;
		public int Bottom => Y + Height;

		public IntVector2D Location
		{
			get => new IntVector2D(X, Y);
			set
			{
				X = value.X;
				Y = value.Y;
			}
		}

		public IntVector2D Size => new IntVector2D(Width, Height);

		public IntRect(int x, int y, int width, int height)
		{
			X = x;
			Y = y;
			Width = width;
			Height = height;
		}

		public IntRect(IntVector2D location, IntVector2D size) : this(location.X, location.Y, size.X, size.Y)
		{
		}

		public static IntRect FromEdges(int left, int top, int right, int bottom) => new IntRect(left, top, right - left, bottom - top);

		/// <summary>
		/// Whether <paramref name="other"/> lies wholly inside this rectangle.
		/// </summary>
		public bool Contains(in IntRect other) => other.Left >= Left && other.Top >= Top && other.Right <= Right && other.Bottom <= Bottom;

		/// <summary>
		/// The area both rectangles cover, or null when they do not overlap.
		/// </summary>
		public IntRect? FindIntersection(IntRect other)
		{
			// The overlap takes the larger left and top edges and the smaller right and bottom
			// ones. For example, (0, 0, 10, 10) and (5, 5, 10, 10) give edges 5, 5, 10, 10, which
			// is (5, 5, 5, 5).
			int left = Math.Max(Left, other.Left);
			int top = Math.Max(Top, other.Top);
			int right = Math.Min(Right, other.Right);
			int bottom = Math.Min(Bottom, other.Bottom);
			// Rectangles that only touch, such as (0, 0, 10, 10) and (10, 0, 5, 5), give right ==
			// left and count as not overlapping.
			if (right <= left || bottom <= top)
				return null;
			return FromEdges(left, top, right, bottom);
		}

		public bool Equals(IntRect other) => X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
		public override bool Equals(object? obj) => obj is IntRect other && Equals(other);
		public override int GetHashCode() => (((X * 397) ^ Y) * 397 ^ Width) * 397 ^ Height;
		public override string ToString() => $"({X}, {Y}, {Width}, {Height})";

		public static bool operator ==(IntRect a, IntRect b) => a.Equals(b);
		public static bool operator !=(IntRect a, IntRect b) => !a.Equals(b);

		public static explicit operator System.Drawing.Rectangle(IntRect r) => new System.Drawing.Rectangle(r.X, r.Y, r.Width, r.Height);
	}
}
