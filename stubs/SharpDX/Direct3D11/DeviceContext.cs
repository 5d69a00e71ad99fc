// Stands in for the immediate DeviceContext of the Windows-only SharpDX.Direct3D11 assembly (d3d11.dll): it copies and
// clears resource memory, keeps what is bound to each stage in readable properties and records every draw call with a
// snapshot of that state and of the vertex and constant bytes it reads; nothing is rasterised.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SharpDX.Direct3D;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D11
{
	public class DeviceContext : ComObject
	{
		public InputAssemblerStage InputAssembler { get; } = new InputAssemblerStage();
		public RasterizerStage Rasterizer { get; } = new RasterizerStage();
		public OutputMergerStage OutputMerger { get; } = new OutputMergerStage();
		public CommonShaderStage<VertexShader> VertexShader { get; } = new CommonShaderStage<VertexShader>();
		public CommonShaderStage<PixelShader> PixelShader { get; } = new CommonShaderStage<PixelShader>();
		public List<DrawCall> DrawCalls { get; } = new List<DrawCall>();

		/// <summary>
		/// The mode and flags are ignored, so every call hands back the resource's own memory with
		/// its old contents, whereas Direct3D's WriteDiscard gives memory whose previous contents
		/// are undefined.
		/// </summary>
		public DataBox MapSubresource(Resource resource, int subresource, MapMode mode, MapFlags flags) => resource.GetBox(subresource);

		public void UnmapSubresource(Resource resource, int subresource)
		{
			resource.CheckGuard(subresource);
		}

		public void UpdateSubresource(DataBox source, Resource resource, int subresource = 0, ResourceRegion? region = null)
		{
			resource.Write(subresource, source.DataPointer, source.RowPitch, region);
		}

		public void CopyResource(Resource source, Resource destination)
		{
			for (int i = 0; i < Math.Min(source.SubresourceCount, destination.SubresourceCount); i++)
				Resource.Copy(source, i, null, destination, i, 0, 0);
		}

		public void CopySubresourceRegion(Resource source, int sourceSubresource, ResourceRegion? sourceRegion, Resource destination,
		                                  int destinationSubResource, int dstX = 0, int dstY = 0, int dstZ = 0)
		{
			// dstZ is dropped here, whereas Direct3D uses it to place the copied region inside a
			// 3D destination.
			Resource.Copy(source, sourceSubresource, sourceRegion, destination, destinationSubResource, dstX, dstY);
		}

		public void ClearRenderTargetView(RenderTargetView renderTargetView, RawColor4 colorRGBA)
		{
			var tex = (Texture2D)renderTargetView.Resource;
			byte U(float c) => (byte)Math.Round(Math.Max(0, Math.Min(1, c)) * 255);
			byte[] texel;
			// Only these two formats can be cleared in this stub, while Direct3D clears a render
			// target of any format it accepts for that use.
			switch (tex.Description.Format)
			{
				case Format.B8G8R8A8_UNorm:
					texel = new[] { U(colorRGBA.B), U(colorRGBA.G), U(colorRGBA.R), U(colorRGBA.A) };
					break;
				case Format.R32G32B32A32_Float:
					texel = new[] { colorRGBA.R, colorRGBA.G, colorRGBA.B, colorRGBA.A }.SelectMany(BitConverter.GetBytes).ToArray();
					break;
				default:
					throw new NotSupportedException($"Clearing {tex.Description.Format} render targets is not supported.");
			}
			var box = tex.GetBox(0);
			var row = new byte[box.RowPitch];
			for (int i = 0; i < row.Length; i++)
				row[i] = texel[i % texel.Length];
			for (int y = 0; y < box.SlicePitch / box.RowPitch; y++)
				Marshal.Copy(row, 0, box.DataPointer + y * box.RowPitch, row.Length);
		}

		// D24_UNorm_S8_UInt: depth in the low 24 bits, stencil in the high 8.
		public unsafe void ClearDepthStencilView(DepthStencilView depthStencilView, DepthStencilClearFlags clearFlags, float depth, byte stencil)
		{
			// The view's format is not checked here, and every four bytes are treated as
			// D24_UNorm_S8_UInt, unlike Direct3D, which clears according to the view's own format.
			var box = ((Texture2D)depthStencilView.Resource).GetBox(0);
			uint keep = ((clearFlags & DepthStencilClearFlags.Depth) != 0 ? 0 : 0xFFFFFFu) | ((clearFlags & DepthStencilClearFlags.Stencil) != 0 ? 0 : 0xFF000000u);
			uint value = (uint)Math.Round(Math.Max(0, Math.Min(1, depth)) * 0xFFFFFF) | ((uint)stencil << 24);
			var p = (uint*)box.DataPointer;
			for (int i = 0; i < box.SlicePitch / 4; i++)
				p[i] = (p[i] & keep) | (value & ~keep);
		}

		public void DrawIndexed(int indexCount, int startIndexLocation, int baseVertexLocation)
		{
			var draw = new DrawCall { IndexCount = indexCount, StartIndex = startIndexLocation, BaseVertex = baseVertexLocation };
			var ia = draw.InputAssembler = InputAssembler.Clone();
			draw.Rasterizer = Rasterizer.Clone();
			draw.OutputMerger = OutputMerger.Clone();
			draw.VertexShader = VertexShader.Clone();
			draw.PixelShader = PixelShader.Clone();
			draw.VertexConstants = VertexShader.ConstantBuffers.Select(b => b?.Read(0, out _, out _)).ToArray();
			draw.PixelConstants = PixelShader.ConstantBuffers.Select(b => b?.Read(0, out _, out _)).ToArray();

			var indices = ia.IndexBuffer.GetBox(0).DataPointer + ia.IndexOffset;
			// Indices are read as 16-bit values here whatever IndexFormat holds, whereas Direct3D
			// also reads 32-bit indices when the buffer is bound as R32_UInt.
			var vertices = Enumerable.Range(startIndexLocation, indexCount).Select(i => (ushort)Marshal.ReadInt16(indices + i * 2) + baseVertexLocation).ToList();
			int first = vertices.Count == 0 ? 0 : vertices.Min(), count = vertices.Count == 0 ? 0 : vertices.Max() - first + 1;
			draw.VertexData = ia.VertexBuffers.Select(b =>
			{
				if (b.Buffer == null)
					return null;
				var box = b.Buffer.GetBox(0);
				int start = b.Offset + first * b.Stride;
				var bytes = new byte[Math.Max(0, Math.Min(count * b.Stride, box.RowPitch - start))];
				Utilities.Read(box.DataPointer + start, bytes, 0, bytes.Length);
				return bytes;
			}).ToArray();
			DrawCalls.Add(draw);
		}
	}

	public class InputAssemblerStage
	{
		public InputLayout InputLayout { get; set; }
		public PrimitiveTopology PrimitiveTopology { get; set; }
		public VertexBufferBinding[] VertexBuffers { get; private set; } = new VertexBufferBinding[32];
		public Buffer IndexBuffer { get; private set; }
		public Format IndexFormat { get; private set; }
		public int IndexOffset { get; private set; }

		public void SetVertexBuffers(int slot, VertexBufferBinding vertexBufferBinding) => VertexBuffers[slot] = vertexBufferBinding;

		public void SetIndexBuffer(Buffer indexBuffer, Format format, int offset)
		{
			IndexBuffer = indexBuffer;
			IndexFormat = format;
			IndexOffset = offset;
		}

		internal InputAssemblerStage Clone()
		{
			var copy = (InputAssemblerStage)MemberwiseClone();
			copy.VertexBuffers = (VertexBufferBinding[])VertexBuffers.Clone();
			return copy;
		}
	}

	public class RasterizerStage
	{
		public RasterizerState State { get; set; }
		public RawViewportF Viewport { get; private set; }
		public RawRectangle ScissorRectangle { get; private set; }

		public void SetViewport(float x, float y, float width, float height, float minZ = 0, float maxZ = 1)
		{
			Viewport = new RawViewportF { X = x, Y = y, Width = width, Height = height, MinDepth = minZ, MaxDepth = maxZ };
		}

		public void SetScissorRectangle(int left, int top, int right, int bottom) => ScissorRectangle = new RawRectangle(left, top, right, bottom);

		internal RasterizerStage Clone() => (RasterizerStage)MemberwiseClone();
	}

	public class OutputMergerStage
	{
		public RenderTargetView RenderTargetView { get; private set; }
		public DepthStencilView DepthStencilView { get; private set; }
		public BlendState BlendState { get; set; }
		public DepthStencilState DepthStencilState { get; set; }
		public int DepthStencilReference { get; set; }

		public void SetRenderTargets(DepthStencilView depthStencilView, RenderTargetView renderTargetView)
		{
			DepthStencilView = depthStencilView;
			RenderTargetView = renderTargetView;
		}

		/// <summary>
		/// blendFactor and sampleMask are discarded in this stub, while Direct3D keeps both as part
		/// of the output-merger state.
		/// </summary>
		public void SetBlendState(BlendState blendState, RawColor4? blendFactor = null, int sampleMask = -1) => BlendState = blendState;

		public void SetDepthStencilState(DepthStencilState depthStencilState, int stencilReference = 0)
		{
			DepthStencilState = depthStencilState;
			DepthStencilReference = stencilReference;
		}

		internal OutputMergerStage Clone() => (OutputMergerStage)MemberwiseClone();
	}

	public class CommonShaderStage<T> where T : ComObject
	{
		public T Shader { get; private set; }
		public Buffer[] ConstantBuffers { get; private set; } = new Buffer[14];
		public ShaderResourceView[] ShaderResources { get; private set; } = new ShaderResourceView[128];
		public SamplerState[] Samplers { get; private set; } = new SamplerState[16];

		public void Set(T shader) => Shader = shader;

		public void SetConstantBuffers(int startSlot, params Buffer[] constantBuffers) => constantBuffers?.CopyTo(ConstantBuffers, startSlot);

		public void SetShaderResource(int slot, ShaderResourceView resourceView) => ShaderResources[slot] = resourceView;

		public void SetSampler(int slot, SamplerState sampler) => Samplers[slot] = sampler;

		internal CommonShaderStage<T> Clone()
		{
			var copy = (CommonShaderStage<T>)MemberwiseClone();
			copy.ConstantBuffers = (Buffer[])ConstantBuffers.Clone();
			copy.ShaderResources = (ShaderResourceView[])ShaderResources.Clone();
			copy.Samplers = (SamplerState[])Samplers.Clone();
			return copy;
		}
	}

	/// <summary>A draw call with the context's state when it was made.</summary>
	public sealed class DrawCall
	{
		public int IndexCount { get; internal set; }
		public int StartIndex { get; internal set; }
		public int BaseVertex { get; internal set; }
		public InputAssemblerStage InputAssembler { get; internal set; }
		public RasterizerStage Rasterizer { get; internal set; }
		public OutputMergerStage OutputMerger { get; internal set; }
		public CommonShaderStage<VertexShader> VertexShader { get; internal set; }
		public CommonShaderStage<PixelShader> PixelShader { get; internal set; }
		/// <summary>Per vertex-buffer slot, the bytes of the vertices the draw reads (lowest to highest index); null where nothing is bound.</summary>
		public byte[][] VertexData { get; internal set; }
		/// <summary>Per constant-buffer slot, the buffer's bytes at the draw; null where nothing is bound.</summary>
		public byte[][] VertexConstants { get; internal set; }
		public byte[][] PixelConstants { get; internal set; }

		public TVertex[] GetVertices<TVertex>(int slot = 0) where TVertex : struct
		{
			var result = new TVertex[VertexData[slot].Length / Utilities.SizeOf<TVertex>()];
			Utilities.Pin(VertexData[slot], p => Utilities.Read(p, result, 0, result.Length));
			return result;
		}
	}
}
