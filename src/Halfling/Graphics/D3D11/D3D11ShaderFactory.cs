/*
 * Builds D3D11Shader objects for the graphics manager, either from source text bytes or from a
 * file, using the given vertex and pixel entry points.
 */
using Halfling.IO;

namespace Halfling.Graphics.D3D11
{
	internal class D3D11ShaderFactory : ShaderFactory
	{
		private readonly D3D11GraphicsManager _gfx;

		internal D3D11ShaderFactory(D3D11GraphicsManager gfx)
		{
			_gfx = gfx;
		}

		protected override Shader CreateImpl(byte[] text, string vertexEntryPoint, string pixelEntryPoint)
		{
			return new D3D11Shader(_gfx, text, vertexEntryPoint, pixelEntryPoint);
		}

		protected override Shader LoadImpl(AbsolutePath file, string vertexEntryPoint, string pixelEntryPoint)
		{
			return new D3D11Shader(_gfx, file, vertexEntryPoint, pixelEntryPoint);
		}
	}
}
