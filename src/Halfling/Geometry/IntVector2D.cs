/*
 * Integer 2D vector with value equality, component-wise addition and subtraction, and implicit
 * conversions from System.Drawing.Size and to System.Drawing.Point. The global alias IntVector2
 * names the same type across the project.
 */
global using IntVector2 = Halfling.Geometry.IntVector2D;
using System;

namespace Halfling.Geometry
{
	/// <summary>
	/// A 2D vector of integers, such as a pixel location or size.
	/// </summary>
	public struct IntVector2D : IEquatable<IntVector2D>
	{
		public static readonly IntVector2D Zero = default;

		public int X;
		public int Y;

		public IntVector2D(int x, int y)
		{
			X = x;
			Y = y;
		}

		public bool Equals(IntVector2D other) => X == other.X && Y == other.Y;
		public override bool Equals(object? obj) => obj is IntVector2D other && Equals(other);
		/// <summary>
		/// Multiplying X before the XOR makes swapped components usually hash differently: (1, 2)
		/// gives 397 ^ 2 = 399, while (2, 1) gives 794 ^ 1 = 795.
		/// </summary>
		public override int GetHashCode() => (X * 397) ^ Y;
		public override string ToString() => $"({X}, {Y})";

		public static bool operator ==(IntVector2D a, IntVector2D b) => a.Equals(b);
		public static bool operator !=(IntVector2D a, IntVector2D b) => !a.Equals(b);
		public static IntVector2D operator +(IntVector2D a, IntVector2D b) => new IntVector2D(a.X + b.X, a.Y + b.Y);
		public static IntVector2D operator -(IntVector2D a, IntVector2D b) => new IntVector2D(a.X - b.X, a.Y - b.Y);

		public static implicit operator IntVector2D(System.Drawing.Size size) => new IntVector2D(size.Width, size.Height);
		public static implicit operator System.Drawing.Point(IntVector2D v) => new System.Drawing.Point(v.X, v.Y);
	}
}
