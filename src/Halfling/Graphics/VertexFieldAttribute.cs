using System;

namespace Halfling.Graphics
{
	/// <summary>
	/// Marks a field of a vertex struct as a shader input with the given semantic.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class VertexFieldAttribute : Attribute
	{
		public Semantic Semantic { get; }
		public int SemanticIndex { get; }

		public VertexFieldAttribute(Semantic semantic, int semanticIndex = 0)
		{
			Semantic = semantic;
			SemanticIndex = semanticIndex;
		}
	}
}
