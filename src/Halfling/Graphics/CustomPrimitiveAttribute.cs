using System;

namespace Halfling.Graphics
{
	/// <summary>
	/// Marks a struct of vertices as a drawable primitive: which vertex type it holds, what it is drawn as,
	/// and the vertex indexes drawn (<see cref="UnderlyingCount"/> points, lines or triangles).
	/// </summary>
	[AttributeUsage(AttributeTargets.Struct)]
	public sealed class CustomPrimitiveAttribute : Attribute
	{
		public Type VertexType { get; }
		public UnderlyingPrimitiveType UnderlyingType { get; }
		public int UnderlyingCount { get; }
		public ushort[] IndexPattern { get; }

		public CustomPrimitiveAttribute(Type vertexType, UnderlyingPrimitiveType underlyingType, int underlyingCount, params ushort[] indexPattern)
		{
			VertexType = vertexType;
			UnderlyingType = underlyingType;
			UnderlyingCount = underlyingCount;
			IndexPattern = indexPattern;
		}
	}
}
