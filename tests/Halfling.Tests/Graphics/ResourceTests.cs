/*
 * Tests for textures and shaders made through the graphics manager of the shared GraphicsFixture.
 * Texture tests write pixels on the CPU side, then map the GPU resource back with
 * GraphicsFixture.Read to see when the data arrives. Shader tests compile HLSL from text or files,
 * set constants, and draw. They then check the bytes each recorded draw call carried and the
 * texture and sampler bound to it. Because one fixture serves every test in the class, each test
 * starts by clearing the recorded draws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Halfling.Assets;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.D3D11;
using Halfling.IO;
using Xunit;

namespace Halfling.Tests.Graphics
{
	public class ResourceTests : IClassFixture<GraphicsFixture>
	{
		/// <summary>
		/// Shared vertex stage: every test shader gets its input layout and its vert entry point
		/// from this text, and vert reads Transform.
		/// </summary>
		private const string Signature = @"
struct VIn { float3 Position : POSITION; float4 Color : COLOR; float2 TexCoord : TEXCOORD; };
struct PIn { float4 Position : SV_POSITION; float4 Color : COLOR; };
PIn vert(VIn i) { PIn o; o.Position = mul(Transform, float4(i.Position, 1)); o.Color = i.Color; return o; }
";
		/// <summary>
		/// Every constant type the tests set, plus a texture Tex with its sampler named Tex_SS.
		/// </summary>
		private const string Constants = @"
cbuffer Values { bool Flag; int Count; float Scale; float2 Offset; float3 Normal; float4 Weights; float4 TintColor; float4x4 Transform; };
Texture2D Tex;
SamplerState Tex_SS;
" + Signature + "float4 pix(PIn i) : SV_TARGET { return Tex.Sample(Tex_SS, i.Position.xy) * i.Color * Scale; }";

		private static readonly IntColor Red = new IntColor(255, 0, 0, 255);
		private readonly GraphicsFixture _f;
		private readonly D3D11GraphicsManager _gfx;

		public ResourceTests(GraphicsFixture f)
		{
			_f = f;
			_gfx = f.Gfx;
			// The fixture is shared by every test in the class, so draws left by an earlier test
			// are dropped here.
			_f.Draws.Clear();
		}

		/// <summary>
		/// A 4x4 BGRA texture with two mip levels whose only coloured texel is red at (1, 2) on mip
		/// 0.
		/// </summary>
		private Texture NewTexture(PerformanceMode mode)
		{
			using var data = new TextureData(4, 4, 2, TextureFormat.BGRA8);
			data[1, 2, 0] = Red;
			return _gfx.Textures.Create(data, TextureSampleMode.Point, TextureUVMode.Wrap, TextureUVMode.Clamp, mode);
		}

		/// <summary>
		/// Row y starts y*width texels in, at 4 bytes a texel: on mip 0 of the 4x4 texture, (3, 3)
		/// reads bytes 60 to 63.
		/// </summary>
		private byte[] Pixel(Texture tex, int mip, int x, int y)
		{
			var size = tex.GetMipLevelSize(mip);
			return _f.Read(((ID3D11Texture)tex).ResourceView.Resource, mip).Skip((y * size.X + x) * 4).Take(4).ToArray();
		}

		private static ShaderConstant C(Shader shader, string name, ShaderConstantType type) =>
			shader.GetConstant(ShaderConstantID.Allocate(name, type), type);

		[Theory]
		[InlineData(PerformanceMode.Streaming)]
		[InlineData(PerformanceMode.Cached)]
		public unsafe void TexturePixelsAreReadWrittenAndUploaded(PerformanceMode mode)
		{
			var tex = NewTexture(mode);
			Assert.Equal(Red, tex[1, 2]);
			Assert.Equal(new IntVector2D(2, 2), tex.GetMipLevelSize(1));
			tex[3, 3] = IntColor.White;
			// Mip 1 is 2x2, so ptr + stride is row 1, and the red lands on texel (0, 1) of that
			// mip.
			var ptr = tex.GetUnsafeTempPointer(1, out int stride, false);
			*(IntColor*)(ptr + stride) = Red;
			// CPU-side writes have not reached the GPU resource yet, so the mapped texel still
			// reads as zeros.
			Assert.Equal(new byte[4], Pixel(tex, 0, 3, 3));
			tex.UploadHint();
			Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(tex, 0, 3, 3));
			// Red is stored in BGRA order, so it reads back as 0, 0, 255, 255.
			Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(tex, 1, 0, 1));
			// A GPU-only clone keeps the sample and UV modes and the pixels uploaded so far.
			using var clone = tex.Clone(PerformanceMode.GPUOnly);
			Assert.Equal((TextureSampleMode.Point, TextureUVMode.Wrap, TextureUVMode.Clamp), (clone.SampleMode, clone.UMode, clone.VMode));
			Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(clone, 0, 1, 2));
			tex.Dispose();
			Assert.DoesNotContain(tex, _gfx.Textures);
		}

		[Fact]
		public unsafe void StreamingBlockCompressedTexturesUploadTheirBlocks()
		{
			// With BC3, an 8x8 texture is 2x2 blocks of 16 bytes each, which makes the 64 bytes
			// written below.
			using var data = new TextureData(8, 8, 1, TextureFormat.BC3);
			using var tex = _gfx.Textures.Create(data, TextureSampleMode.Point, TextureUVMode.Wrap, TextureUVMode.Wrap, PerformanceMode.Streaming);
			var blocks = (byte*)tex.GetUnsafeTempPointer(0, out _, false);
			for (int i = 0; i < 64; i++)
				blocks[i] = (byte)i;
			tex.UploadHint();
			Assert.Equal(Enumerable.Range(0, 64).Select(i => (byte)i), _f.Read(((ID3D11Texture)tex).ResourceView.Resource));
		}

		[Fact]
		public void GpuOnlyTexturesRefuseCpuAccess()
		{
			using var tex = NewTexture(PerformanceMode.GPUOnly);
			// The initial data is still uploaded, even though the CPU accessors below all throw.
			Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(tex, 0, 1, 2));
			Assert.Throws<InvalidOperationException>(() => tex[0, 0]);
			Assert.Throws<InvalidOperationException>(() => tex[0, 0] = Red);
			Assert.Throws<InvalidOperationException>(() => tex.GetUnsafeTempPointer(0, out _, true));
			Assert.Throws<InvalidOperationException>(() => tex.Clone(PerformanceMode.Cached));
			Assert.Throws<InvalidOperationException>(() => tex.UploadHint());
		}

		[Fact]
		public unsafe void ShaderConstantsReachTheConstantBufferAndTexturesBindWithTheirSampler()
		{
			var shader = _gfx.Shaders.Create(Encoding.UTF8.GetBytes(Constants), "vert", "pix");
			using var tex = NewTexture(PerformanceMode.Cached);
			var transform = new Matrix { M11 = 2, M22 = 3, M33 = 1, M44 = 1 };
			C(shader, "Flag", ShaderConstantType.Bool).Set(true);
			C(shader, "Count", ShaderConstantType.Int).Set(-7);
			C(shader, "Scale", ShaderConstantType.Float).Set(0.5f);
			C(shader, "Offset", ShaderConstantType.Vector2D).Set(new Vector2D(1, 2));
			C(shader, "Normal", ShaderConstantType.Vector3D).Set(new Vector3D(3, 4, 5));
			C(shader, "Weights", ShaderConstantType.Vector4D).Set(new Vector4D(6, 7, 8, 9));
			C(shader, "TintColor", ShaderConstantType.Color).Set(new Color(0.25f, 0.5f, 0.75f, 1));
			C(shader, "Tex", ShaderConstantType.Texture).Set(tex);
			using (_gfx.BeginDraw())
			{
				_gfx.Shader = shader;
				_gfx.Transform = transform;
				_gfx.Draw(DrawingTests.Q(0));
				C(shader, "Scale", ShaderConstantType.Float).Set(4f);
				tex.SampleMode = TextureSampleMode.Linear;
				_gfx.Draw(DrawingTests.Q(0));
				_gfx.Shader = null;
				_gfx.Transform = Matrix.Identity;
			}
			Assert.Equal(2, _f.Draws.Count);
			var cb = _f.Draws[0].VertexConstants[0];
			// The flag and the int sit at offsets 0 and 4, and Scale sits at offset 8.
			Assert.Equal(new[] { 1, -7 }, new[] { BitConverter.ToInt32(cb, 0), BitConverter.ToInt32(cb, 4) });
			// HLSL packing keeps a value from crossing a 16-byte register. Offset would span bytes
			// 12 to 20, so it moves to 16. Normal would span 24 to 36, so it moves to 32, and
			// Weights, TintColor and Transform follow at 48, 64 and 80. Transform's M11 and M22
			// lie 0 and 20 bytes into it.
			Assert.Equal(new[] { 0.5f, 1, 2, 3, 4, 5, 6, 7, 8, 9, 0.25f, 0.5f, 0.75f, 1, 2, 0, 0, 0, 0, 3 },
			             new[] { 8, 16, 20, 32, 36, 40, 48, 52, 56, 60, 64, 68, 72, 76, 80, 84, 88, 92, 96, 100 }.Select(o => BitConverter.ToSingle(cb, o)));
			// The second draw holds the Scale set between the draws, so each draw keeps its own
			// copy of the buffer.
			Assert.Equal(4f, BitConverter.ToSingle(_f.Draws[1].PixelConstants[0], 8));
			var ps = _f.Draws[0].PixelShader;
			Assert.Same(((ID3D11Texture)tex).ResourceView, ps.ShaderResources[0]);
			// Samplers are indexed by sample mode, U mode and V mode. Changing tex.SampleMode
			// before the second draw makes that draw bind the Linear sampler.
			Assert.Same(_gfx._samplerStates[(int)TextureSampleMode.Point, (int)TextureUVMode.Wrap, (int)TextureUVMode.Clamp], ps.Samplers[0]);
			Assert.Same(_gfx._samplerStates[(int)TextureSampleMode.Linear, (int)TextureUVMode.Wrap, (int)TextureUVMode.Clamp], _f.Draws[1].PixelShader.Samplers[0]);
			// Constants follow declaration order with the texture last, and Tex_SS is not listed
			// as a constant.
			Assert.Equal(new[] { "Flag", "Count", "Scale", "Offset", "Normal", "Weights", "TintColor", "Transform", "Tex" }, shader.Constants.Select(c => c.Name));
			shader.Dispose();
			Assert.DoesNotContain(shader, _gfx.Shaders);
		}

		[Fact]
		public void ShaderFilesIncludeFilesBesideThem()
		{
			var folder = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			File.WriteAllText(System.IO.Path.Combine(folder, "common.hlsli"), "cbuffer C { float4x4 Transform; float Fade; };" + Signature);
			File.WriteAllText(System.IO.Path.Combine(folder, "main.hlsl"), "#include \"common.hlsli\"\nfloat4 pix(PIn i) : SV_TARGET { return i.Color * Fade; }");
			using var shader = _gfx.Shaders.Load(new AbsolutePath(System.IO.Path.Combine(folder, "main.hlsl")), "vert", "pix");
			// The folder is removed before any constant is queried, so the include must have been
			// read during Load.
			Directory.Delete(folder, true);
			var fade = ShaderConstantID.Allocate("Fade", ShaderConstantType.Float);
			Assert.True(shader.DefinesConstant(fade, ShaderConstantType.Float));
			// Queries also match on type: Fade is known only as Float, and asking for it as Int
			// throws.
			Assert.False(shader.DefinesConstant(fade, ShaderConstantType.Int));
			Assert.True(shader.TryGetConstant(fade, ShaderConstantType.Float, out var sc));
			Assert.Equal("Fade", sc.Name);
			Assert.False(shader.TryGetConstant(ShaderConstantID.Allocate("Missing", ShaderConstantType.Float), ShaderConstantType.Float, out _));
			Assert.Throws<KeyNotFoundException>(() => shader.GetConstant(fade, ShaderConstantType.Int));
		}

		[Theory]
		[InlineData("cbuffer C { float4x4 Transform; };" + Signature + "float4 pix(PIn i) : SV_TARGET { return i.Color; }", "pixel")]
		[InlineData("cbuffer C { float4x4 Transform; };" + Signature + "float4 pix(float4 p : SV_POSITION, float2 t : TEXCOORD) : SV_TARGET { return p; }", "pix")]
		[InlineData(Constants + "Texture2D Lone;", "pix")]
		public void BadShadersAreRefused(string hlsl, string pixelEntryPoint)
		{
			// The first case names a missing entry point. The second has a pixel input that asks
			// for TEXCOORD, which vert does not output. The third adds a texture Lone with no
			// sampler named after it.
			Assert.Throws<ShaderCompileException>(() => _gfx.Shaders.Create(Encoding.UTF8.GetBytes(hlsl), "vert", pixelEntryPoint));
		}
	}
}
