/*
 * Checks how D3D11GraphicsManager batches and issues draws, through the shared fixture's Draws
 * list of recorded draw calls and its Read, which returns a resource's bytes. Queued quads and
 * custom primitives are drawn with the shared 16-bit index buffer when the batch ends, when the
 * primitive type or a state changes, or when the dynamic buffer fills. Graphics arrays draw from
 * their own buffers. Later tests cover full and partial clears, the viewport and clipper, depth
 * and stencil modes, and render targets.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.D3D11;
using Halfling.Performance;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.Mathematics.Interop;
using Xunit;

namespace Halfling.Tests.Graphics
{
	public class DrawingTests : IClassFixture<GraphicsFixture>
	{
		/// <summary>
		/// A custom primitive of two QuadVertex values drawn as a line list, so two Lines yield the
		/// indices 0, 1, 2, 3 checked below.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		[CustomPrimitive(typeof(QuadVertex), UnderlyingPrimitiveType.Line, 1, 0, 1)]
		private struct Line
		{
			public QuadVertex A, B;
		}

		public struct Tint
		{
			/// <summary>
			/// Uses semantic index 1 of Color.
			/// </summary>
			[VertexField(Semantic.Color, 1)]
			public Color Color;
		}

		/// <summary>
		/// Four tint vertices per quad, drawn as two triangles in the same 0,1,2 / 2,1,3 order that
		/// queued quads use.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		[CustomPrimitive(typeof(Tint), UnderlyingPrimitiveType.Triangle, 2, 0, 1, 2, 2, 1, 3)]
		private struct TintQuad
		{
			public Tint A, B, C, D;
		}

		private readonly GraphicsFixture _f;
		private readonly D3D11GraphicsManager _gfx;

		public DrawingTests(GraphicsFixture f)
		{
			_f = f;
			_gfx = f.Gfx;
			// xUnit builds a new test class for each test but shares the fixture, so the recorded
			// draws are cleared every time.
			_f.Draws.Clear();
		}

		/// <summary>
		/// The quad's red channel equals x, so each quad's bytes differ.
		/// </summary>
		internal static Quad Q(float x) => new Quad(new Rect(x, 0, 1, 1), new Color(x, 0, 0));

		/// <summary>
		/// Copies the structs' raw memory, so the bytes can be compared with the uploaded vertex
		/// data.
		/// </summary>
		private static unsafe byte[] Bytes<T>(params T[] items) where T : unmanaged
		{
			var bytes = new byte[items.Length * sizeof(T)];
			fixed (T* p = items)
				Marshal.Copy((IntPtr)p, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// Indices are 16-bit, so each index takes two bytes.
		/// </summary>
		private int[] Indices(DrawCall draw, int count)
		{
			var bytes = _f.Read(draw.InputAssembler.IndexBuffer);
			return Enumerable.Range(0, count).Select(i => (int)BitConverter.ToUInt16(bytes, i * 2)).ToArray();
		}

		[Fact]
		public void QuadsAreQueuedInTheDynamicBufferAndDrawnIndexedAtTheEnd()
		{
			using (_gfx.BeginDraw())
			{
				_gfx.Draw(Q(0));
				_gfx.Draw(Q(1));
				Assert.Empty(_f.Draws);
			}
			var draw = Assert.Single(_f.Draws);
			Assert.Equal(12, draw.IndexCount);
			Assert.Equal(PrimitiveTopology.TriangleList, draw.InputAssembler.PrimitiveTopology);
			Assert.Equal(Bytes(Q(0), Q(1)), draw.VertexData[0]);
			// Two quads give 12 indices, with the second quad's indices offset by its four
			// vertices.
			Assert.Equal(new[] { 0, 1, 2, 2, 1, 3, 4, 5, 6, 6, 5, 7 }, Indices(draw, 12));
		}

		[Fact]
		public void AnotherPrimitiveTypeOrAStateChangeFlushes()
		{
			using (_gfx.BeginDraw())
			{
				_gfx.Draw(Q(0));
				// Switching from quads to lines flushes the six quad indices as a triangle list.
				_gfx.Draw(new Line());
				_gfx.Draw(new Line());
				// Changing the blend mode flushes the two queued lines, so the third line is drawn
				// with blending off.
				_gfx.TargetBlendMode = TargetBlendMode.ReplaceNoBlend;
				_gfx.Draw(new Line());
				// Restores the default for later tests; the draw count of three shows this adds no
				// draw.
				_gfx.TargetBlendMode = TargetBlendMode.AlphaBlend;
			}
			Assert.Equal(new[] { (6, PrimitiveTopology.TriangleList), (4, PrimitiveTopology.LineList), (2, PrimitiveTopology.LineList) },
			             _f.Draws.Select(d => (d.IndexCount, d.InputAssembler.PrimitiveTopology)));
			Assert.Equal(new[] { 0, 1, 2, 3 }, Indices(_f.Draws[1], 4));
			Assert.Equal(new[] { true, true, false }, _f.Draws.Select(d => (bool)d.OutputMerger.BlendState.Description.RenderTarget[0].IsBlendEnabled));
		}

		[Fact]
		public void AFullDynamicBufferIsDiscardedAndRestarted()
		{
			// The test treats 0x1B000 bytes as the dynamic buffer's size, so drawing perBuffer + 1
			// quads overflows it by one quad.
			int quadBytes = Marshal.SizeOf<Quad>();
			int perBuffer = 0x1B000 / quadBytes;
			using (_gfx.BeginDraw())
			{
				for (int i = 0; i <= perBuffer; i++)
					_gfx.Draw(Q(i));
			}
			Assert.Equal(2, _f.Draws.Count);
			var full = _f.Draws[0].InputAssembler.VertexBuffers[0];
			// The first draw's data ends within one quad of the end of the buffer.
			Assert.InRange(0x1B000 - full.Offset - _f.Draws[0].IndexCount / 6 * quadBytes, 0, quadBytes - 1);
			// The overflowing quad restarts the buffer at offset 0 and is the last quad uploaded.
			Assert.Equal(0, _f.Draws[1].InputAssembler.VertexBuffers[0].Offset);
			Assert.Equal(Bytes(Q(perBuffer)), _f.Draws[1].VertexData[0].Skip(_f.Draws[1].VertexData[0].Length - quadBytes));
			// No quad is lost or drawn twice across the two draws.
			Assert.Equal(perBuffer + 1, _f.Draws.Sum(d => d.IndexCount / 6));
		}

		[Theory]
		[InlineData(PerformanceMode.Immutable)]
		[InlineData(PerformanceMode.Static)]
		[InlineData(PerformanceMode.Dynamic)]
		[InlineData(PerformanceMode.DynamicCpuStreaming)]
		public void ArraysUploadWritesAndDrawFromTheirOwnBuffer(PerformanceMode mode)
		{
			using var array = _gfx.CreateGraphicsArray(new[] { Q(0), Q(1), Q(2), Q(3) }, mode);
			if (mode == PerformanceMode.Immutable)
			{
				// Immutable arrays refuse every write after creation.
				Assert.Throws<InvalidOperationException>(() => array[1] = Q(5));
				Assert.Throws<InvalidOperationException>(() => array.SetData(new[] { Q(5) }, 2));
			}
			else
			{
				array[1] = Q(5);
				array.SetData(new[] { Q(6) }, 2);
			}
			using (_gfx.BeginDraw())
				_gfx.Draw(array, 1, 2);
			var draw = Assert.Single(_f.Draws);
			// Drawing elements 1 and 2 gives 12 indices with base vertex 4, one quad's four
			// vertices in.
			Assert.Equal((12, 4), (draw.IndexCount, draw.BaseVertex));
			// The draw binds the array's own vertex buffer, not the dynamic one.
			Assert.Same(((D3D11BaseGraphicsArray<Quad>)array)._vertices, draw.InputAssembler.VertexBuffers[0].Buffer);
			Assert.Equal(mode == PerformanceMode.Immutable ? Bytes(Q(1), Q(2)) : Bytes(Q(5), Q(6)), draw.VertexData[0]);
			// Once the draw is done, slot 0 is unbound again.
			Assert.Null(_f.Context.InputAssembler.VertexBuffers[0].Buffer);
		}

		[Fact]
		public void RefusedWritesLeaveAStreamingArrayUploadInsideItsBuffer()
		{
			using var array = _gfx.CreateGraphicsArray(new[] { Q(0), Q(1), Q(2) }, PerformanceMode.DynamicCpuStreaming);
			// Index 3 and a write at offset 3 both fall past the three elements, and the refused
			// writes must leave the uploaded data unchanged.
			Assert.Throws<IndexOutOfRangeException>(() => array[3] = Q(3));
			Assert.ThrowsAny<ArgumentException>(() => array.SetData(new[] { Q(4) }, 3));
			using (_gfx.BeginDraw())
				_gfx.Draw(array, 0, 3);
			Assert.Equal(Bytes(Q(0), Q(1), Q(2)), Assert.Single(_f.Draws).VertexData[0]);
		}

		[Fact]
		public void ImmutableArraysNeedData()
		{
			// An immutable array cannot be created from a count alone or from null data.
			Assert.Throws<ArgumentException>(() => _gfx.CreateGraphicsArray<Quad>(2, PerformanceMode.Immutable));
			Assert.Throws<ArgumentException>(() => _gfx.CreateGraphicsArray<Quad>(null, PerformanceMode.Immutable));
		}

		[Fact]
		public void ArrayDrawsAreSplitAtTheIndexBufferLength()
		{
			// 16-bit indices cap a single draw, so perDraw quads (0xFFFF / 6) fit in one draw.
			// Drawing perDraw + 1 quads from element 1 splits into perDraw quads at base vertex 4
			// and one quad at base vertex (perDraw + 1) * 4.
			int perDraw = 0xFFFF / 6;
			using var array = _gfx.CreateGraphicsArray<Quad>(perDraw + 2, PerformanceMode.Static);
			using (_gfx.BeginDraw())
				_gfx.Draw(array, 1, perDraw + 1);
			Assert.Equal(new[] { (perDraw * 6, 4), (6, (perDraw + 1) * 4) }, _f.Draws.Select(d => (d.IndexCount, d.BaseVertex)));
		}

		[Fact]
		public void InterleavedArraysTakeOneSlotEach()
		{
			using var quads = _gfx.CreateGraphicsArray(new[] { Q(0), Q(1) }, PerformanceMode.Static);
			using var tints = _gfx.CreateGraphicsArray<TintQuad>(2, PerformanceMode.Dynamic);
			using (_gfx.BeginDraw())
				_gfx.DrawInterleaved(quads, tints, 1, 1);
			var ia = Assert.Single(_f.Draws).InputAssembler;
			Assert.Same(((D3D11BaseGraphicsArray<Quad>)quads)._vertices, ia.VertexBuffers[0].Buffer);
			Assert.Same(((D3D11BaseGraphicsArray<TintQuad>)tints)._vertices, ia.VertexBuffers[1].Buffer);
			// The quad's vertex elements sit in slot 0, and the tint colour is the one element in
			// slot 1.
			Assert.Equal(new[] { 0, 0, 0, 1 }, ia.InputLayout.Elements.Select(e => e.Slot));
			Assert.Null(_f.Context.InputAssembler.VertexBuffers[1].Buffer);
		}

		[Fact]
		public void ClearingTheWholeSurfaceFillsColourDepthAndStencil()
		{
			using (_gfx.BeginDraw())
				_gfx.Clear(new Color(0, 0, 1), 1f, 7);
			Assert.Empty(_f.Draws);
			var om = _f.Context.OutputMerger;
			// Pure blue reads back as the bytes 255, 0, 0, 255, so blue comes first in memory.
			Assert.Equal(new byte[] { 255, 0, 0, 255 }, _f.Read(om.RenderTargetView.Resource).Take(4));
			// Depth 1 becomes the 24-bit maximum 0xFFFFFF, with stencil 7 in the top byte.
			Assert.Equal(0x07FFFFFFu, BitConverter.ToUInt32(_f.Read(om.DepthStencilView.Resource), 0));
		}

		[Fact]
		public void ClearingPartOfTheSurfaceDrawsAQuadWithTheClearShaderAndRestoresTheState()
		{
			// This state is captured so the test can show that a partial clear restores the
			// shader, the blend state and the transform.
			var before = (_f.Context.VertexShader.Shader, _f.Context.OutputMerger.BlendState, _gfx.Transform);
			using (_gfx.BeginDraw())
			{
				_gfx.Viewport = new IntRect(10, 10, 20, 20);
				_gfx.Clear(new Color(0, 1, 0), null, 5);
				_gfx.Viewport = null;
			}
			var draw = Assert.Single(_f.Draws);
			// The partial clear draws a quad covering clip space from -1 to 1 in the clear colour,
			// with a Y-flip transform, inside the viewport.
			Assert.Equal(Bytes(new Quad(new Rect(-1, -1, 2, 2), new Color(0, 1, 0))), draw.VertexData[0]);
			Assert.Equal(Bytes(Matrix.YFlip), draw.VertexConstants[0]);
			Assert.Equal(10, draw.Rasterizer.Viewport.X);
			Assert.False(draw.OutputMerger.BlendState.Description.RenderTarget[0].IsBlendEnabled);
			var ds = draw.OutputMerger.DepthStencilState.Description;
			// The depth test is off, and the stencil is replaced with reference 5 through a full
			// write mask.
			Assert.Equal((false, StencilOperation.Replace, (byte)0xFF, 5), ((bool)ds.IsDepthEnabled, ds.FrontFace.PassOperation, ds.StencilWriteMask, draw.OutputMerger.DepthStencilReference));
			Assert.Equal(before, (_f.Context.VertexShader.Shader, _f.Context.OutputMerger.BlendState, _gfx.Transform));
		}

		[Fact]
		public void AClipperThatTheViewportShiftsOffTheSurfaceClearsOnlyWhatItCovers()
		{
			using (_gfx.BeginDraw())
			{
				_gfx.Viewport = new IntRect(-10, -10, 200, 200);
				_gfx.Clipper = new IntRect(0, 0, 160, 120);
				_gfx.Clear(new Color(0, 0, 1), null, null);
				_gfx.Viewport = null;
				_gfx.Clipper = null;
			}
			// The clipper (0,0,160,120) is shifted by the viewport's (-10,-10), so the scissor
			// runs from (-10,-10) to (150,110) and hangs off the top-left edge.
			Assert.Equal(new RawRectangle(-10, -10, 150, 110), Assert.Single(_f.Draws).Rasterizer.ScissorRectangle);
		}

		[Theory]
		[InlineData(null, 0)]
		[InlineData(0, 0xFF)]
		public void ASlowClearWritesTheStencilOnlyWhenOneIsGiven(int? stencil, int writeMask)
		{
			using (_gfx.BeginDraw())
			{
				_gfx.Viewport = new IntRect(10, 10, 20, 20);
				_gfx.Clear(null, null, (byte?)stencil);
				_gfx.Viewport = null;
			}
			Assert.Equal(writeMask, Assert.Single(_f.Draws).OutputMerger.DepthStencilState.Description.StencilWriteMask);
		}

		[Fact]
		public void ViewportAndClipperReachTheRasterizer()
		{
			var rs = _f.Context.Rasterizer;
			_gfx.Viewport = new IntRect(10, 20, 100, 50);
			_gfx.Clipper = new IntRect(5, 5, 10, 10);
			// Depth runs from 0 to 1, and the clipper is offset by the viewport origin, so
			// (5,5,10,10) becomes the scissor from (15,25) to (25,35).
			Assert.Equal(new RawViewportF { X = 10, Y = 20, Width = 100, Height = 50, MaxDepth = 1 }, rs.Viewport);
			Assert.True(rs.State.Description.IsScissorEnabled);
			Assert.Equal(new RawRectangle(15, 25, 25, 35), rs.ScissorRectangle);
			// A clipper that covers the whole 100x50 viewport turns scissoring off.
			_gfx.Clipper = new IntRect(-5, 0, 200, 50);
			Assert.False(rs.State.Description.IsScissorEnabled);
			// Resets the shared fixture's state for later tests.
			_gfx.Viewport = null;
			_gfx.Clipper = null;
		}

		[Fact]
		public void DepthAndStencilModesReachTheNextDraw()
		{
			using (_gfx.BeginDraw())
			{
				_gfx.DepthBufferMode = new DepthBufferMode(true, false);
				// The depth test is on without writes, and the stencil uses read mask 0xF0, write
				// mask 0, reference 3 and an Equal comparison.
				_gfx.StencilBufferMode = new StencilBufferMode(0xF0, 0, 3, StencilComparison.Equal, StencilModification.Keep);
				_gfx.Draw(Q(0));
				_gfx.DepthBufferMode = default;
				_gfx.StencilBufferMode = default;
			}
			var om = Assert.Single(_f.Draws).OutputMerger;
			var ds = om.DepthStencilState.Description;
			Assert.Equal((true, DepthWriteMask.Zero, true, (byte)0xF0, (byte)0, Comparison.Equal, 3),
			             ((bool)ds.IsDepthEnabled, ds.DepthWriteMask, (bool)ds.IsStencilEnabled, ds.StencilReadMask, ds.StencilWriteMask, ds.FrontFace.Comparison, om.DepthStencilReference));
		}

		[Fact]
		public void DrawingGoesToTheRenderTargetAndTheBackBufferCopiesIntoIt()
		{
			using var rt = (D3D11RenderTarget)_gfx.CreateRenderTarget(new IntVector2D(32, 16));
			using (_gfx.BeginDraw())
			{
				// The back buffer is cleared red and the target blue; only the quad is recorded,
				// with the target's views and its 16-pixel height.
				_gfx.Clear(new Color(1, 0, 0), null, null);
				_gfx.RenderTarget = rt;
				_gfx.Clear(new Color(0, 0, 1), null, null);
				_gfx.Draw(Q(0));
				_gfx.RenderTarget = null;
				// After the target is unbound, the back buffer's (0,0,8,8) is copied to (4,2) of
				// the target.
				_gfx.CopyBackBufferTo(rt, new IntRect(0, 0, 8, 8), new IntVector2D(4, 2));
			}
			var om = Assert.Single(_f.Draws).OutputMerger;
			Assert.Equal((rt.RenderTargetView, rt.DepthStencilView), (om.RenderTargetView, om.DepthStencilView));
			Assert.Equal(16, Assert.Single(_f.Draws).Rasterizer.Viewport.Height);
			// Unbinding the target restores the window's back buffer as the render target.
			Assert.Same(_f.Window.BackBuffer, _f.Context.OutputMerger.RenderTargetView.Resource);
			var pixels = _f.Read(rt.RgbaTexture);
			Assert.Equal(new byte[] { 255, 0, 0, 255 }, pixels.Take(4));
			// The byte offset (2*32+4)*4 is pixel (4,2), the first pixel the copy wrote, so it
			// holds the back buffer's red in blue-first byte order.
			Assert.Equal(new byte[] { 0, 0, 255, 255 }, pixels.Skip(2 * 32 * 4 + 4 * 4).Take(4));
		}
	}
}
