using Halfling.IO;

namespace Halfling.Graphics
{
	/// <summary>
	/// Makes shaders from HLSL text and keeps them until they are disposed.
	/// </summary>
	public abstract class ShaderFactory : GraphicsFactory<Shader>
	{
		/// <summary>
		/// Compiles a shader from HLSL text.
		/// </summary>
		public Shader Create(byte[] text, string vertexEntryPoint, string pixelEntryPoint)
		{
			return Add(CreateImpl(text, vertexEntryPoint, pixelEntryPoint));
		}

		/// <summary>
		/// Compiles a shader from an HLSL file; its #includes are looked up beside it.
		/// </summary>
		public Shader Load(AbsolutePath file, string vertexEntryPoint, string pixelEntryPoint)
		{
			return Add(LoadImpl(file, vertexEntryPoint, pixelEntryPoint));
		}

		protected abstract Shader CreateImpl(byte[] text, string vertexEntryPoint, string pixelEntryPoint);

		protected abstract Shader LoadImpl(AbsolutePath file, string vertexEntryPoint, string pixelEntryPoint);
	}
}
