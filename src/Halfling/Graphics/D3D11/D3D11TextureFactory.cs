/*
 * Turns texture data into D3D11 textures sized from the data's pixel size with no source path. The
 * requested sample, U and V modes are applied after construction through property setters.
 */
using Halfling.Assets;

namespace Halfling.Graphics.D3D11
{
	internal class D3D11TextureFactory : TextureFactory
	{
		private readonly D3D11GraphicsManager _gfx;

		internal D3D11TextureFactory(D3D11GraphicsManager gfx)
		{
			_gfx = gfx;
		}

		protected override Texture CreateImpl(TextureData data, TextureSampleMode sampleMode, TextureUVMode uMode, TextureUVMode vMode,
		                                      PerformanceMode perfMode)
		{
			return new D3D11Texture(_gfx, data, false, new Texture.CreationParameters(null), perfMode, data.PixelSize)
			       {
				       SampleMode = sampleMode,
				       UMode = uMode,
				       VMode = vMode
			       };
		}
	}
}
