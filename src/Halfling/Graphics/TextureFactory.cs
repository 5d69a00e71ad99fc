using Halfling.Assets;

namespace Halfling.Graphics
{
	/// <summary>
	/// Makes textures and keeps them until they are disposed.
	/// </summary>
	public abstract class TextureFactory : GraphicsFactory<Texture>
	{
		/// <summary>
		/// Creates a texture from a copy of <paramref name="data"/>.
		/// </summary>
		public Texture Create(TextureData data, TextureSampleMode sampleMode, TextureUVMode uMode, TextureUVMode vMode,
		                      PerformanceMode perfMode = PerformanceMode.GPUOnly)
		{
			return Add(CreateImpl(data, sampleMode, uMode, vMode, perfMode));
		}

		protected abstract Texture CreateImpl(TextureData data, TextureSampleMode sampleMode, TextureUVMode uMode, TextureUVMode vMode,
		                                      PerformanceMode perfMode);
	}
}
