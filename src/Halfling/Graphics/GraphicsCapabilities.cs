/*
 * Carries two device limits, the largest texture size and a power-of-two texture flag, both fixed
 * by the constructor because the properties are get-only.
 */
using Halfling.Geometry;

namespace Halfling.Graphics
{
	/// <summary>
	/// Limits of the graphics device.
	/// </summary>
	public sealed class GraphicsCapabilities
	{
		public IntVector2D MaxTextureSize { get; }
		public bool RequiresPow2Textures { get; }

		public GraphicsCapabilities(IntVector2D maxTextureSize, bool requiresPow2Textures)
		{
			MaxTextureSize = maxTextureSize;
			RequiresPow2Textures = requiresPow2Textures;
		}
	}
}
