using System.Runtime.InteropServices;
using Halfling.Geometry;

namespace Halfling.Graphics
{
	/// <summary>
	/// A rectangle drawn as two triangles: top-left, top-right, bottom-left and bottom-right vertices.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	[CustomPrimitive(typeof(QuadVertex), UnderlyingPrimitiveType.Triangle, 2, 0, 1, 2, 2, 1, 3)]
	public struct Quad
	{
		public QuadVertex TopLeft;
		public QuadVertex TopRight;
		public QuadVertex BottomLeft;
		public QuadVertex BottomRight;

		/// <summary>
		/// A quad covering <paramref name="rect"/> at depth 0 in one colour, showing the whole texture.
		/// </summary>
		public Quad(Rect rect, Color color)
		{
			TopLeft = new QuadVertex(new Vector3D(rect.Left, rect.Top, 0), color, new Vector2D(0, 0));
			TopRight = new QuadVertex(new Vector3D(rect.Right, rect.Top, 0), color, new Vector2D(1, 0));
			BottomLeft = new QuadVertex(new Vector3D(rect.Left, rect.Bottom, 0), color, new Vector2D(0, 1));
			BottomRight = new QuadVertex(new Vector3D(rect.Right, rect.Bottom, 0), color, new Vector2D(1, 1));
		}

		/// <summary>
		/// Sets the depth of all four vertices.
		/// </summary>
		public void SetZ(float z)
		{
			TopLeft.Position.Z = z;
			TopRight.Position.Z = z;
			BottomLeft.Position.Z = z;
			BottomRight.Position.Z = z;
		}
	}
}
