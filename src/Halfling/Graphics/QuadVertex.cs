using System.Runtime.InteropServices;
using Halfling.Geometry;

namespace Halfling.Graphics
{
	/// <summary>
	/// A vertex of a <see cref="Quad"/>: position, colour and texture coordinate.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct QuadVertex
	{
		[VertexField(Semantic.Position)]
		public Vector3D Position;
		[VertexField(Semantic.Color)]
		public Color Color;
		[VertexField(Semantic.TextureCoordinate)]
		public Vector2D TexCoord;

		public QuadVertex(Vector3D position, Color color, Vector2D texCoord)
		{
			Position = position;
			Color = color;
			TexCoord = texCoord;
		}
	}
}
