/*
 * Direct3D 11 backend that turns the base manager's state changes and draw calls into commands on
 * the window's immediate context. Single primitives are copied into a shared, permanently mapped
 * dynamic vertex buffer and drawn in batches. A batch is flushed when state changes, when the
 * buffer fills, or when drawing ends. Graphics arrays are drawn from their own vertex buffers,
 * using immutable index buffers built once per primitive type. Blend, depth-stencil, sampler and
 * rasterizer states are created once per configuration and cached, and some state changes wait in
 * a dirty-flag set until the next draw. Callers bracket drawing with BeginDraw and EndDraw, which
 * hold the window's context lock, and swap-chain resize events rebuild the back-buffer view and
 * depth-stencil.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Halfling.Async;
using Halfling.Geometry;
using Halfling.Performance;
using Halfling.Properties;
using Halfling.Windows;
using Halfling.Windows.D3D11;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// Owns the pipeline-state objects, index buffers and dynamic buffer it creates and releases
	/// them in Dispose; the draw methods take no lock themselves, so callers hold ContextLock
	/// through BeginDraw.
	/// </summary>
	internal class D3D11GraphicsManager : GraphicsManager
	{
		/// <summary>
		/// Parts of device state changed since they were last pushed to the context;
		/// OnStateChanged, SetShader and the constant callbacks set bits, and UpdateDirtyStates
		/// applies each set bit just before a draw.
		/// </summary>
		[Flags]
		internal enum DirtyFlags : uint
		{
			ConstantBuffers = 0x1,
			PrimitiveType = 0x2,
			TextureData = 0x4,
			TextureSamplerStates = 0x8,
			DepthStencilState = 0x10,
			
			/// <summary>
			/// Every bit set, so the first draw after construction applies all deferred state.
			/// </summary>
			All = uint.MaxValue
		}

		/// <summary>
		/// Entry count of each shared index buffer: 65535 16-bit indices, so every index buffer
		/// occupies 131070 bytes.
		/// </summary>
		internal const int INDEX_BUFFER_COUNT = ushort.MaxValue;

		/// <summary>
		/// Render-target view of the swap chain's back buffer; disposed in OnSwapChainResizing and
		/// recreated in OnSwapChainResized, so it is null between those two events.
		/// </summary>
		private RenderTargetView? _rtView;
		/// <summary>
		/// Depth-stencil texture sized to the back buffer, with the same lifetime as _rtView.
		/// </summary>
		private Texture2D? _depthStencil;
		private DepthStencilView? _dsView;
		/// <summary>
		/// Blend states keyed by the uint form of TargetBlendMode, so each distinct mode builds its
		/// BlendState once.
		/// </summary>
		private readonly Dictionary<uint, BlendState> _blendStates = new Dictionary<uint, BlendState>();
		/// <summary>
		/// Depth-stencil states keyed by the 64-bit value built in UpdateDepthStencilState.
		/// </summary>
		private readonly Dictionary<ulong, DepthStencilState> _depthStencilStates = new Dictionary<ulong, DepthStencilState>();
		/// <summary>
		/// One-pixel white texture bound whenever a texture constant is set to null.
		/// </summary>
		private readonly Texture _whiteTex;
		/// <summary>
		/// Shader for the slow Clear path, which draws a quad instead of clearing views.
		/// </summary>
		private readonly Shader _clearShader;
		/// <summary>
		/// Chosen by SetScissorRect when no clipping is needed; the enabled twin differs only in
		/// IsScissorEnabled.
		/// </summary>
		private readonly RasterizerState _scissorDisabledRasterizerState;
		private readonly RasterizerState _scissorEnabledRasterizerState;
		/// <summary>
		/// Every sampler state, indexed by the integer values of sample mode, U mode and V mode.
		/// </summary>
		internal readonly Fast3DArray<SamplerState> _samplerStates;
		internal DirtyFlags _dirty = DirtyFlags.All;
		/// <summary>
		/// Index buffers built lazily by GetIndexBuffer, one per PrimitiveInfo.
		/// </summary>
		private readonly Dictionary<PrimitiveInfo, Buffer> _indexBuffers = new Dictionary<PrimitiveInfo, Buffer>();
		/// <summary>
		/// Raised between BeginDraw and EndDraw, and briefly during construction, disposal and
		/// swap-chain resizing.
		/// </summary>
		private bool _canDraw;
		private D3D11Shader? _curShader;
		/// <summary>
		/// Size of the shared dynamic vertex buffer: 0x1B000 is 110592 bytes.
		/// </summary>
		private const int DYNAMIC_BUFFER_BYTES = 0x1B000;
		/// <summary>
		/// Vertex buffer that Draw&lt;T&gt; fills with single primitives; it stays mapped for CPU
		/// writes except during a flush.
		/// </summary>
		private readonly Buffer _dynamicVBuffer;
		/// <summary>
		/// CPU address of the mapped dynamic buffer; IntPtr.Zero only while it is unmapped.
		/// </summary>
		private IntPtr _dynamicVBufferMapBasePtr;
		/// <summary>
		/// Bytes at the front of the dynamic buffer already submitted for drawing since the last
		/// discard map; new writes go after them, so data the GPU may still read is not
		/// overwritten.
		/// </summary>
		private int _dynamicBytesRendered;
		/// <summary>
		/// Bytes written after _dynamicBytesRendered but not yet drawn; Draw&lt;T&gt; flushes
		/// before rendered plus queued could pass DYNAMIC_BUFFER_BYTES.
		/// </summary>
		private int _dynamicBytesQueued;
		/// <summary>
		/// Primitive layout currently bound to the input assembler; FlushBufferedDynamicPrimitives
		/// reads its Prim0 sizes to turn queued bytes into an index count.
		/// </summary>
		private MultiPrimitiveInfo _curMpi;
		/// <summary>
		/// Resumed in OnFrameEnded, releasing whatever awaits the end of the current frame.
		/// </summary>
		private readonly AwaitResumer _endFrameResumer = new AwaitResumer();
		/// <summary>
		/// Device objects created here, released in insertion order by Dispose.
		/// </summary>
		private readonly List<IDisposable> _toDispose = new List<IDisposable>();
		/// <summary>
		/// Weak references registered by AddOwnedDisposable; only the keys matter and every value
		/// is null, and being weak they do not keep the registered objects alive.
		/// </summary>
		private readonly ConcurrentDictionary<WeakReference<IDisposable>, object?> _ownedDisposables = new ConcurrentDictionary<WeakReference<IDisposable>, object?>();
		private bool _disposed;

		/// <summary>
		/// Rendering is reported impossible while the window is minimized.
		/// </summary>
		public override bool CanRender => !Window.IsMinimized;
		public override TextureFactory Textures { get; }
		public override ShaderFactory Shaders { get; }
		public override GraphicsCapabilities Capabilities { get; }

		internal D3D11Window Window { get; }
		internal Device Device { get; }
		internal DeviceContext Context { get; private set; }
		/// <summary>
		/// The window owns this lock; BeginDraw holds it until EndDraw, and the screenshot and
		/// resize paths take it themselves.
		/// </summary>
		internal LockObject ContextLock => Window.ContextLock;

		/// <summary>
		/// Builds the back-buffer views first, then the white texture, the clear shader, the
		/// sampler and rasterizer states and the mapped dynamic buffer, and finally pushes the
		/// initial viewport, scissor and blend state to the context.
		/// </summary>
		public D3D11GraphicsManager(D3D11Window win) : base(win)
		{
			if (win is null)
				throw new ArgumentNullException(nameof(win));

			Window = win;
			Device = win.Device;
			Context = Device.ImmediateContext;
			Textures = new D3D11TextureFactory(this);
			Shaders = new D3D11ShaderFactory(this);
			// Both limits depend only on the device feature level.
			Capabilities = new GraphicsCapabilities(GetMaxTextureSize(Device), GetRequiresPow2Textures(Device));
			OnSwapChainResized();
			// These handlers are removed again in Dispose.
			win.FrameBeginning += OnFrameBeginning;
			win.FrameEnded += OnFrameEnded;
			win.SwapChainResizing += OnSwapChainResizing;
			win.SwapChainResized += OnSwapChainResized;
			// Kept raised while the resources below are set up, and lowered at the end of the
			// constructor.
			_canDraw = true;

			using (var whiteTexData = new TextureData(new IntVector2D(1, 1), 1, TextureFormat.BGRA8))
			{
				// The single pixel at mip 0, position (0,0) is set to white before the texture is
				// created from this data.
				whiteTexData[0, 0, 0] = IntColor.White;
				_whiteTex = Textures.Create(whiteTexData, TextureSampleMode.Linear, TextureUVMode.Clamp, TextureUVMode.Clamp);
			}

			// Compiled from embedded source with entry points "vert" and "pix".
			_clearShader = Shaders.Create(Resources.ClearShader, "vert", "pix");

			// Creates one sampler per combination: with the two sample modes and two UV modes that
			// GetSamplerStateDescription accepts, that is 2 × 2 × 2 = 8 states. Enum values double
			// as array indexes, so they must start at zero without gaps.
			var samplingModes = (TextureSampleMode[])Enum.GetValues(typeof(TextureSampleMode));
			var uvModes = (TextureUVMode[])Enum.GetValues(typeof(TextureUVMode));
			_samplerStates = new Fast3DArray<SamplerState>(samplingModes.Length, uvModes.Length, uvModes.Length);
			foreach (var sampleMode in samplingModes)
			{
				foreach (var uMode in uvModes)
				{
					foreach (var vMode in uvModes)
					{
						GetSamplerStateDescription(sampleMode, uMode, vMode, out var desc);
						var samplerState = new SamplerState(Device, desc);
						_samplerStates[(int)sampleMode, (int)uMode, (int)vMode] = samplerState;
						_toDispose.Add(samplerState);
					}
				}
			}

			// Two rasterizer states that differ only in scissor testing, so SetScissorRect
			// switches between them instead of creating new states.
			var rasterizerDesc = RasterizerStateDescription.Default();
			rasterizerDesc.IsScissorEnabled = false;
			_scissorDisabledRasterizerState = new RasterizerState(Device, rasterizerDesc);
			_toDispose.Add(_scissorDisabledRasterizerState);

			rasterizerDesc.IsScissorEnabled = true;
			_scissorEnabledRasterizerState = new RasterizerState(Device, rasterizerDesc);
			_toDispose.Add(_scissorEnabledRasterizerState);

			// Selects the rasterizer state for the initial Clipper; the flush inside returns at
			// once because nothing is queued yet.
			OnStateChanged(RenderStateProperty.Scissor);

			var dynamicBufferDesc = new BufferDescription
			{
				BindFlags = BindFlags.VertexBuffer,
				CpuAccessFlags = CpuAccessFlags.Write,
				OptionFlags = ResourceOptionFlags.None,
				SizeInBytes = DYNAMIC_BUFFER_BYTES,
				StructureByteStride = 0,
				Usage = ResourceUsage.Dynamic
			};
			_dynamicVBuffer = new Buffer(Device, dynamicBufferDesc);
			_toDispose.Add(_dynamicVBuffer);
			// Mapped with discard from the start so Draw<T> can write through
			// _dynamicVBufferMapBasePtr right away; the buffer stays mapped until a flush or
			// Dispose.
			_dynamicVBufferMapBasePtr = Context.MapSubresource(_dynamicVBuffer, 0, MapMode.WriteDiscard, MapFlags.None).DataPointer;
			_dynamicBytesRendered = 0;
			_dynamicBytesQueued = 0;
			
			InitDefaultShader();
			// Viewport, scissor and blend state are pushed to the context from their current
			// values.
			SetViewport(Viewport);
			SetScissorRect(Clipper);
			SetBlendState(TargetBlendMode);
			_canDraw = false;
		}

		/// <summary>
		/// Only marks the instance disposed; native objects are released only on the Dispose(true)
		/// path.
		/// </summary>
		~D3D11GraphicsManager()
		{
			Dispose(false);
		}

		/// <summary>
		/// Releases user textures and shaders, then the white texture and default shader, then
		/// still-alive owned objects, then the dynamic buffer mapping, the cached device objects,
		/// the back-buffer views and the context, and finally unsubscribes from the window. Any
		/// call after the first does nothing.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					GC.SuppressFinalize(this);
					_canDraw = true;
					// The factories enumerate what they created; the white texture and default
					// shader are skipped here and disposed explicitly below.
					foreach (var tex in Textures)
					{
						if (tex != _whiteTex)
							tex.Dispose();
					}
					foreach (var shader in Shaders)
					{
						if (shader != DefaultShader)
							shader.Dispose();
					}
					_whiteTex.Dispose();
					DefaultShader.Dispose();
					// Only owned objects that are still alive are disposed; collected ones are
					// skipped and no entry is removed.
					foreach (var kvp in _ownedDisposables)
					{
						var wr = kvp.Key;
						if (wr.TryGetTarget(out var obj))
						{
							obj.Dispose();
						}
					}
					// Unmapped before the loop below disposes the buffer itself.
					Context.UnmapSubresource(_dynamicVBuffer, 0);
					_dynamicVBufferMapBasePtr = IntPtr.Zero;
					_dynamicBytesQueued = 0;
					_dynamicBytesRendered = 0;
					for (int i = 0; i < _toDispose.Count; i++)
					{
						_toDispose[i].Dispose();
					}
					_toDispose.Clear();
					_rtView!.Dispose();
					_rtView = null;
					_depthStencil!.Dispose();
					_depthStencil = null;
					_dsView!.Dispose();
					_dsView = null;
					Context.Dispose();
					Context = null!;
					// Unsubscribing keeps frame and resize events from reaching released objects.
					Window.FrameBeginning -= OnFrameBeginning;
					Window.FrameEnded -= OnFrameEnded;
					Window.SwapChainResizing -= OnSwapChainResizing;
					Window.SwapChainResized -= OnSwapChainResized;
					_canDraw = false;
				}
				_disposed = true;
			}
		}

		/// <summary>
		/// Enters ContextLock and keeps it until EndDraw, so draws and state changes in between run
		/// under the lock; Monitor requires EndDraw on the same thread.
		/// </summary>
		public override DrawEnder BeginDraw()
		{
			Monitor.Enter(ContextLock);
			_canDraw = true;
			return _drawEnder;
		}

		public override void EndDraw()
		{
			// Queued single primitives are drawn before the lock is released; without forceDiscard
			// the buffer is remapped with no-overwrite unless it is nearly full.
			FlushBufferedDynamicPrimitives(false);
			_canDraw = false;
			Monitor.Exit(ContextLock);
		}
		
		/// <inheritdoc />
		public override unsafe void Draw<T>(in T primitive)
		{
			// Appends one primitive to the dynamic buffer rather than drawing it. A new primitive
			// type marks the layout dirty. If the bytes would not fit, the queue is drawn and the
			// buffer discarded first. Otherwise, pending state changes force the queued bytes to
			// be drawn under the old state before the new state is applied. Example: with 110000
			// bytes rendered, 500 queued and a 96-byte primitive, 110596 exceeds 110592, so the
			// batch is drawn, the buffer rewinds and the primitive lands at offset 0.
			var primInfo = MultiPrimitiveInfo.Instances<T>.Instance;
			if (!ReferenceEquals(primInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			if (_dynamicBytesRendered + _dynamicBytesQueued + sizeof(T) > DYNAMIC_BUFFER_BYTES)
			{
				FlushBufferedDynamicPrimitives(true);
				// The forced flush has already drawn the queue, so dirty state can be applied
				// without another flush.
				if (_dirty != 0)
				{
					UpdateDirtyStates(primInfo);
				}
			}
			else
			{
				if (_dirty != 0)
				{
					FlushBufferedDynamicPrimitives(false);
					UpdateDirtyStates(primInfo);
				}
			}
			// Writes the whole primitive struct after the queue; a flush later reads its bytes
			// with Prim0's vertex stride.
			var ptr = (T*)(_dynamicVBufferMapBasePtr + _dynamicBytesRendered + _dynamicBytesQueued);
			*ptr = primitive;
			_dynamicBytesQueued += sizeof(T);
		}

		/// <inheritdoc />
		public override void Draw<T>(GraphicsArray<T> array, int start, int count)
		{
			// Draws count primitives starting at index start from the array's own vertex buffer.
			// Queued dynamic primitives are flushed first to keep drawing order, dirty state is
			// applied, and UpdateDirtyData uploads the array's pending changes. A count of 0
			// returns before any flush or state change.
			if (count == 0)
				return;
			var primInfo = PrimitiveInfos<T>.Info;
			var mpInfo = MultiPrimitiveInfo.Instances<T>.Instance;
			if (!ReferenceEquals(mpInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			FlushBufferedDynamicPrimitives(false);
			if (_dirty != 0)
			{
				UpdateDirtyStates(mpInfo);
			}
			var d3dArray = (D3D11BaseGraphicsArray<T>)array;
			d3dArray.UpdateDirtyData();
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray._vertices, primInfo.VertexByteSize, 0));
			// The shared index buffer covers only IndexBufferPrimitives primitives, so larger
			// ranges are drawn in chunks, each moving the base vertex. With IndexBufferPrimitives
			// 100, start 0 and count 250, the calls draw 100, 100 and 50 primitives at base
			// vertices 0, 100 and 200 times TotalVertexCount.
			do
			{
				int curTris = Mathx.Min(count, primInfo.IndexBufferPrimitives);
				Context.DrawIndexed(primInfo.TotalIndexCount * curTris, 0, start * primInfo.TotalVertexCount);
				start += curTris;
				count -= curTris;
			}
			while (count > 0);
			// Leaves slot 0 empty, so the array's buffer is no longer bound when the call returns;
			// the next dynamic flush binds its own buffer there.
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null, 0, 0));
		}
		
		/// <inheritdoc />
		public override void DrawInterleaved<T1, T2>(GraphicsArray<T1> array1, GraphicsArray<T2> array2,
		                                             int start, int count)
		{
			// Same flow as the single-array Draw, except that array N goes to vertex slot N-1 with
			// its own stride and the input layout comes from the combined type of all arrays.
			// Chunk size, index count and base vertex come only from the first array's info, so
			// every array is read at the same primitive positions.
			if (count == 0)
				return;
			var primInfo1 = PrimitiveInfos<T1>.Info;
			var primInfo2 = PrimitiveInfos<T2>.Info;
			var mpInfo = MultiPrimitiveInfo.Instances<T1, T2>.Instance;
			if (!ReferenceEquals(mpInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			FlushBufferedDynamicPrimitives(false);
			if (_dirty != 0)
			{
				UpdateDirtyStates(mpInfo);
			}
			var d3dArray1 = (D3D11BaseGraphicsArray<T1>)array1;
			var d3dArray2 = (D3D11BaseGraphicsArray<T2>)array2;
			d3dArray1.UpdateDirtyData();
			d3dArray2.UpdateDirtyData();
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
			do
			{
				int curTris = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
				Context.DrawIndexed(primInfo1.TotalIndexCount * curTris, 0, start * primInfo1.TotalVertexCount);
				start += curTris;
				count -= curTris;
			}
			while (count > 0);
			// Both slots are cleared after drawing.
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null, 0, 0));
		}
		
		/// <inheritdoc />
		public override void DrawInterleaved<T1, T2, T3>(GraphicsArray<T1> array1, GraphicsArray<T2> array2,
		                                                 GraphicsArray<T3> array3, int start, int count)
		{
			// Three-array form of the same flow: the arrays bind to slots 0 to 2 in argument
			// order, and the first array's info drives the chunked draws.
			if (count == 0)
				return;
			var primInfo1 = PrimitiveInfos<T1>.Info;
			var primInfo2 = PrimitiveInfos<T2>.Info;
			var primInfo3 = PrimitiveInfos<T3>.Info;
			var mpInfo = MultiPrimitiveInfo.Instances<T1, T2, T3>.Instance;
			if (!ReferenceEquals(mpInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			FlushBufferedDynamicPrimitives(false);
			if (_dirty != 0)
			{
				UpdateDirtyStates(mpInfo);
			}
			var d3dArray1 = (D3D11BaseGraphicsArray<T1>)array1;
			var d3dArray2 = (D3D11BaseGraphicsArray<T2>)array2;
			var d3dArray3 = (D3D11BaseGraphicsArray<T3>)array3;
			d3dArray1.UpdateDirtyData();
			d3dArray2.UpdateDirtyData();
			d3dArray3.UpdateDirtyData();
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
			do
			{
				int curTris = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
				Context.DrawIndexed(primInfo1.TotalIndexCount * curTris, 0, start * primInfo1.TotalVertexCount);
				start += curTris;
				count -= curTris;
			}
			while (count > 0);
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null, 0, 0));
		}
		
		/// <inheritdoc />
		public override void DrawInterleaved<T1, T2, T3, T4>(GraphicsArray<T1> array1, GraphicsArray<T2> array2,
		                                                     GraphicsArray<T3> array3, GraphicsArray<T4> array4,
		                                                     int start, int count)
		{
			// Four-array form: slots 0 to 3, with chunks sized by the first array's info.
			if (count == 0)
				return;
			var primInfo1 = PrimitiveInfos<T1>.Info;
			var primInfo2 = PrimitiveInfos<T2>.Info;
			var primInfo3 = PrimitiveInfos<T3>.Info;
			var primInfo4 = PrimitiveInfos<T4>.Info;
			var mpInfo = MultiPrimitiveInfo.Instances<T1, T2, T3, T4>.Instance;
			if (!ReferenceEquals(mpInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			FlushBufferedDynamicPrimitives(false);
			if (_dirty != 0)
			{
				UpdateDirtyStates(mpInfo);
			}
			var d3dArray1 = (D3D11BaseGraphicsArray<T1>)array1;
			var d3dArray2 = (D3D11BaseGraphicsArray<T2>)array2;
			var d3dArray3 = (D3D11BaseGraphicsArray<T3>)array3;
			var d3dArray4 = (D3D11BaseGraphicsArray<T4>)array4;
			d3dArray1.UpdateDirtyData();
			d3dArray2.UpdateDirtyData();
			d3dArray3.UpdateDirtyData();
			d3dArray4.UpdateDirtyData();
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
			do
			{
				int curTris = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
				Context.DrawIndexed(primInfo1.TotalIndexCount * curTris, 0, start * primInfo1.TotalVertexCount);
				start += curTris;
				count -= curTris;
			}
			while (count > 0);
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null, 0, 0));
		}
		
		/// <inheritdoc />
		public override void DrawInterleaved<T1, T2, T3, T4, T5>(GraphicsArray<T1> array1, GraphicsArray<T2> array2,
		                                                         GraphicsArray<T3> array3, GraphicsArray<T4> array4,
		                                                         GraphicsArray<T5> array5, int start, int count)
		{
			// Five-array form: slots 0 to 4, with chunks sized by the first array's info.
			if (count == 0)
				return;
			var primInfo1 = PrimitiveInfos<T1>.Info;
			var primInfo2 = PrimitiveInfos<T2>.Info;
			var primInfo3 = PrimitiveInfos<T3>.Info;
			var primInfo4 = PrimitiveInfos<T4>.Info;
			var primInfo5 = PrimitiveInfos<T5>.Info;
			var mpInfo = MultiPrimitiveInfo.Instances<T1, T2, T3, T4, T5>.Instance;
			if (!ReferenceEquals(mpInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			FlushBufferedDynamicPrimitives(false);
			if (_dirty != 0)
			{
				UpdateDirtyStates(mpInfo);
			}
			var d3dArray1 = (D3D11BaseGraphicsArray<T1>)array1;
			var d3dArray2 = (D3D11BaseGraphicsArray<T2>)array2;
			var d3dArray3 = (D3D11BaseGraphicsArray<T3>)array3;
			var d3dArray4 = (D3D11BaseGraphicsArray<T4>)array4;
			var d3dArray5 = (D3D11BaseGraphicsArray<T5>)array5;
			d3dArray1.UpdateDirtyData();
			d3dArray2.UpdateDirtyData();
			d3dArray3.UpdateDirtyData();
			d3dArray4.UpdateDirtyData();
			d3dArray5.UpdateDirtyData();
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(d3dArray5._vertices, primInfo5.VertexByteSize, 0));
			do
			{
				int curTris = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
				Context.DrawIndexed(primInfo1.TotalIndexCount * curTris, 0, start * primInfo1.TotalVertexCount);
				start += curTris;
				count -= curTris;
			}
			while (count > 0);
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(null, 0, 0));
		}
		
		/// <inheritdoc />
		public override void DrawInterleaved<T1, T2, T3, T4, T5, T6>(GraphicsArray<T1> array1, GraphicsArray<T2> array2,
		                                                             GraphicsArray<T3> array3, GraphicsArray<T4> array4,
		                                                             GraphicsArray<T5> array5, GraphicsArray<T6> array6,
		                                                             int start, int count)
		{
			// Six-array form: slots 0 to 5, with chunks sized by the first array's info.
			if (count == 0)
				return;
			var primInfo1 = PrimitiveInfos<T1>.Info;
			var primInfo2 = PrimitiveInfos<T2>.Info;
			var primInfo3 = PrimitiveInfos<T3>.Info;
			var primInfo4 = PrimitiveInfos<T4>.Info;
			var primInfo5 = PrimitiveInfos<T5>.Info;
			var primInfo6 = PrimitiveInfos<T6>.Info;
			var mpInfo = MultiPrimitiveInfo.Instances<T1, T2, T3, T4, T5, T6>.Instance;
			if (!ReferenceEquals(mpInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			FlushBufferedDynamicPrimitives(false);
			if (_dirty != 0)
			{
				UpdateDirtyStates(mpInfo);
			}
			var d3dArray1 = (D3D11BaseGraphicsArray<T1>)array1;
			var d3dArray2 = (D3D11BaseGraphicsArray<T2>)array2;
			var d3dArray3 = (D3D11BaseGraphicsArray<T3>)array3;
			var d3dArray4 = (D3D11BaseGraphicsArray<T4>)array4;
			var d3dArray5 = (D3D11BaseGraphicsArray<T5>)array5;
			var d3dArray6 = (D3D11BaseGraphicsArray<T6>)array6;
			d3dArray1.UpdateDirtyData();
			d3dArray2.UpdateDirtyData();
			d3dArray3.UpdateDirtyData();
			d3dArray4.UpdateDirtyData();
			d3dArray5.UpdateDirtyData();
			d3dArray6.UpdateDirtyData();
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(d3dArray5._vertices, primInfo5.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(d3dArray6._vertices, primInfo6.VertexByteSize, 0));
			do
			{
				int curTris = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
				Context.DrawIndexed(primInfo1.TotalIndexCount * curTris, 0, start * primInfo1.TotalVertexCount);
				start += curTris;
				count -= curTris;
			}
			while (count > 0);
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(null, 0, 0));
		}
		
		/// <inheritdoc />
		public override void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7>(GraphicsArray<T1> array1,
		                                                                 GraphicsArray<T2> array2,
		                                                                 GraphicsArray<T3> array3,
		                                                                 GraphicsArray<T4> array4,
		                                                                 GraphicsArray<T5> array5,
		                                                                 GraphicsArray<T6> array6,
		                                                                 GraphicsArray<T7> array7,
		                                                                 int start, int count)
		{
			// Seven-array form: slots 0 to 6, with chunks sized by the first array's info.
			if (count == 0)
				return;
			var primInfo1 = PrimitiveInfos<T1>.Info;
			var primInfo2 = PrimitiveInfos<T2>.Info;
			var primInfo3 = PrimitiveInfos<T3>.Info;
			var primInfo4 = PrimitiveInfos<T4>.Info;
			var primInfo5 = PrimitiveInfos<T5>.Info;
			var primInfo6 = PrimitiveInfos<T6>.Info;
			var primInfo7 = PrimitiveInfos<T7>.Info;
			var mpInfo = MultiPrimitiveInfo.Instances<T1, T2, T3, T4, T5, T6, T7>.Instance;
			if (!ReferenceEquals(mpInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			FlushBufferedDynamicPrimitives(false);
			if (_dirty != 0)
			{
				UpdateDirtyStates(mpInfo);
			}
			var d3dArray1 = (D3D11BaseGraphicsArray<T1>)array1;
			var d3dArray2 = (D3D11BaseGraphicsArray<T2>)array2;
			var d3dArray3 = (D3D11BaseGraphicsArray<T3>)array3;
			var d3dArray4 = (D3D11BaseGraphicsArray<T4>)array4;
			var d3dArray5 = (D3D11BaseGraphicsArray<T5>)array5;
			var d3dArray6 = (D3D11BaseGraphicsArray<T6>)array6;
			var d3dArray7 = (D3D11BaseGraphicsArray<T7>)array7;
			d3dArray1.UpdateDirtyData();
			d3dArray2.UpdateDirtyData();
			d3dArray3.UpdateDirtyData();
			d3dArray4.UpdateDirtyData();
			d3dArray5.UpdateDirtyData();
			d3dArray6.UpdateDirtyData();
			d3dArray7.UpdateDirtyData();
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(d3dArray5._vertices, primInfo5.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(d3dArray6._vertices, primInfo6.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(6, new VertexBufferBinding(d3dArray7._vertices, primInfo7.VertexByteSize, 0));
			do
			{
				int curTris = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
				Context.DrawIndexed(primInfo1.TotalIndexCount * curTris, 0, start * primInfo1.TotalVertexCount);
				start += curTris;
				count -= curTris;
			}
			while (count > 0);
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(6, new VertexBufferBinding(null, 0, 0));
		}
		
		/// <inheritdoc />
		public override void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7, T8>(GraphicsArray<T1> array1,
		                                                                     GraphicsArray<T2> array2,
		                                                                     GraphicsArray<T3> array3,
		                                                                     GraphicsArray<T4> array4,
		                                                                     GraphicsArray<T5> array5,
		                                                                     GraphicsArray<T6> array6,
		                                                                     GraphicsArray<T7> array7,
		                                                                     GraphicsArray<T8> array8, int start,
		                                                                     int count)
		{
			// Eight-array form: slots 0 to 7, with chunks sized by the first array's info.
			if (count == 0)
				return;
			var primInfo1 = PrimitiveInfos<T1>.Info;
			var primInfo2 = PrimitiveInfos<T2>.Info;
			var primInfo3 = PrimitiveInfos<T3>.Info;
			var primInfo4 = PrimitiveInfos<T4>.Info;
			var primInfo5 = PrimitiveInfos<T5>.Info;
			var primInfo6 = PrimitiveInfos<T6>.Info;
			var primInfo7 = PrimitiveInfos<T7>.Info;
			var primInfo8 = PrimitiveInfos<T8>.Info;
			var mpInfo = MultiPrimitiveInfo.Instances<T1, T2, T3, T4, T5, T6, T7, T8>.Instance;
			if (!ReferenceEquals(mpInfo, _curMpi))
			{
				_dirty |= DirtyFlags.PrimitiveType;
			}
			FlushBufferedDynamicPrimitives(false);
			if (_dirty != 0)
			{
				UpdateDirtyStates(mpInfo);
			}
			var d3dArray1 = (D3D11BaseGraphicsArray<T1>)array1;
			var d3dArray2 = (D3D11BaseGraphicsArray<T2>)array2;
			var d3dArray3 = (D3D11BaseGraphicsArray<T3>)array3;
			var d3dArray4 = (D3D11BaseGraphicsArray<T4>)array4;
			var d3dArray5 = (D3D11BaseGraphicsArray<T5>)array5;
			var d3dArray6 = (D3D11BaseGraphicsArray<T6>)array6;
			var d3dArray7 = (D3D11BaseGraphicsArray<T7>)array7;
			var d3dArray8 = (D3D11BaseGraphicsArray<T8>)array8;
			d3dArray1.UpdateDirtyData();
			d3dArray2.UpdateDirtyData();
			d3dArray3.UpdateDirtyData();
			d3dArray4.UpdateDirtyData();
			d3dArray5.UpdateDirtyData();
			d3dArray6.UpdateDirtyData();
			d3dArray7.UpdateDirtyData();
			d3dArray8.UpdateDirtyData();
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(d3dArray1._vertices, primInfo1.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(d3dArray2._vertices, primInfo2.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(d3dArray3._vertices, primInfo3.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(d3dArray4._vertices, primInfo4.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(d3dArray5._vertices, primInfo5.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(d3dArray6._vertices, primInfo6.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(6, new VertexBufferBinding(d3dArray7._vertices, primInfo7.VertexByteSize, 0));
			Context.InputAssembler.SetVertexBuffers(7, new VertexBufferBinding(d3dArray8._vertices, primInfo8.VertexByteSize, 0));
			do
			{
				int curTris = Mathx.Min(count, primInfo1.IndexBufferPrimitives);
				Context.DrawIndexed(primInfo1.TotalIndexCount * curTris, 0, start * primInfo1.TotalVertexCount);
				start += curTris;
				count -= curTris;
			}
			while (count > 0);
			Context.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(1, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(2, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(3, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(4, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(5, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(6, new VertexBufferBinding(null, 0, 0));
			Context.InputAssembler.SetVertexBuffers(7, new VertexBufferBinding(null, 0, 0));
		}
		
		/// <inheritdoc />
		public override void Clear(Color? color, float? depth, byte? stencil)
		{
			// Flushes queued primitives so they are drawn before the clear, then picks the views
			// of the active render target, or of the back buffer when the target is not a
			// D3D11RenderTarget (null included).
			FlushBufferedDynamicPrimitives(false);
			RenderTargetView rtView;
			DepthStencilView dsView;
			if (RenderTarget is D3D11RenderTarget d3drt)
			{
				rtView = d3drt.RenderTargetView;
				dsView = d3drt.DepthStencilView;
			}
			else
			{
				rtView = _rtView!;
				dsView = _dsView!;
			}

			// The fast path applies only when neither viewport nor clipper restricts the surface;
			// the clipper is in viewport space, so it is shifted by the viewport location first.
			// On an 800×600 surface with no viewport, clipper (0,0,800,600) allows the fast clear,
			// while (10,10,100,100) forces the quad path.
			var fullSurface = new IntRect(IntVector2D.Zero, CurrentRenderSize);
			if ((Viewport == null || Viewport.Value.Contains(fullSurface))
			 && (Clipper == null || new IntRect(Clipper.Value.Location + (Viewport?.Location ?? IntVector2D.Zero), Clipper.Value.Size).Contains(fullSurface)))
			{	// can use fast clear
				if (color is not null)
				{
					Context.ClearRenderTargetView(rtView, color.Value.ToRawColor4());
				}

				if (depth is not null || stencil is not null)
				{
					// Only the requested parts go into the flags, so the 0 placeholders for an
					// absent depth or stencil are never written.
					var clearFlags = (DepthStencilClearFlags)0;
					if (depth is not null)
						clearFlags |= DepthStencilClearFlags.Depth;
					if (stencil is not null)
						clearFlags |= DepthStencilClearFlags.Stencil;
					Context.ClearDepthStencilView(dsView, clearFlags, depth ?? 0, stencil ?? 0);
				}
			}
			else
			{	// must use slow clear
				// Saves every state the quad draw overrides, so the caller's state can be put back
				// afterwards.
				var oldShader = Shader;
				var oldTransform = Transform;
				var oldBlendMode = TargetBlendMode;
				var oldDepthBufferMode = DepthBufferMode;
				var oldStencilBufferMode = StencilBufferMode;
				Shader = _clearShader;
				Transform = Matrix.YFlip;
				// Without a colour, colour writes are disabled; with one, the colour replaces
				// pixels without blending.
				TargetBlendMode = color is null ? TargetBlendMode.DisableWriting : TargetBlendMode.ReplaceNoBlend;
				DepthBufferMode = new DepthBufferMode(false, depth is not null);
				// The stencil comparison always passes and replaces; the 0xFF mask is used only
				// when a stencil value was given, which also supplies the value.
				StencilBufferMode = new StencilBufferMode(0,
				                                          stencil is null ? (byte)0 : (byte)0xFF,
				                                          stencil ?? 0,
				                                          StencilComparison.Always,
				                                          StencilModification.Replace);
				// The quad spans -1 to 1 on both axes, and its z carries the requested depth.
				var quad = new Quad(new Rect(-1, -1, 2, 2), color ?? Color.Zero);
				quad.SetZ(depth ?? 0);
				Draw(quad);
				Shader = oldShader;
				Transform = oldTransform;
				TargetBlendMode = oldBlendMode;
				DepthBufferMode = oldDepthBufferMode;
				StencilBufferMode = oldStencilBufferMode;
			}
		}

		/// <inheritdoc />
		public override RenderTarget CreateRenderTarget(IntVector2D size)
		{
			return new D3D11RenderTarget(this, size);
		}
		
		/// <inheritdoc />
		public override GraphicsArray<T> CreateGraphicsArray<T>(int size, PerformanceMode perfMode)
		{
			// A size-only array cannot be Immutable, since that mode needs its contents at
			// creation; the other modes map to their array classes with no initial data.
			return perfMode switch
			{
				PerformanceMode.Immutable => throw new ArgumentException(
					"Cannot specify PerformanceMode.Immutable without also providing initial data.",
					nameof(perfMode)),
				PerformanceMode.Static => new D3D11StaticGraphicsArray<T>(this, size, null),
				PerformanceMode.Dynamic => new D3D11DynamicGraphicsArray<T>(this, size, null),
				PerformanceMode.DynamicCpuStreaming => new D3D11DynamicStreamingGraphicsArray<T>(this, size, null),
				_ => throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode))
			};
		}

		/// <inheritdoc />
		public override GraphicsArray<T> CreateGraphicsArray<T>(T[]? initData, PerformanceMode perfMode)
		{
			// A null initData is rejected only for Immutable; other modes then create an empty
			// array of size 0.
			if (!Enum.IsDefined(typeof(PerformanceMode), perfMode))
				throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode));
			switch (perfMode)
			{
				case PerformanceMode.Immutable:
				{
					if (initData is null)
						throw new ArgumentException(
							"Cannot specify PerformanceMode.Immutable without also providing initial data.", nameof(perfMode));
					return new D3D11ImmutableGraphicsArray<T>(this, initData);
				}
				case PerformanceMode.Static:
					return new D3D11StaticGraphicsArray<T>(this, initData?.Length ?? 0, initData);
				case PerformanceMode.Dynamic:
					return new D3D11DynamicGraphicsArray<T>(this, initData?.Length ?? 0, initData);
				case PerformanceMode.DynamicCpuStreaming:
					return new D3D11DynamicStreamingGraphicsArray<T>(this, initData?.Length ?? 0, initData);
				default:
					throw new InvalidEnumArgumentException(nameof(perfMode), (int)perfMode, typeof(PerformanceMode));
			}
		}
		
		/// <inheritdoc />
		public override TextureData GetLastFrameScreenShot()
		{
			// Full-screen mode copies the output's display surface into a CPU-readable staging
			// texture. Windowed mode grabs the client area from the screen and paints the
			// rectangles from GetOccludedRects red.
			TextureData ret;
			if (Window.SwapChain.IsFullScreen)
			{
				var backBufDesc = Window.BackBuffer!.Description;
				var desc = new Texture2DDescription
				{
					ArraySize = 1,
					BindFlags = BindFlags.None,
					CpuAccessFlags = CpuAccessFlags.Read,
					Format = Format.B8G8R8A8_UNorm,
					Width = backBufDesc.Width,
					Height = backBufDesc.Height,
					MipLevels = 1,
					OptionFlags = ResourceOptionFlags.None,
					SampleDescription = new SampleDescription(1, 0),
					Usage = ResourceUsage.Staging
				};
				// The context lock guards mapping of the staging texture; the mapping's row pitch
				// and the destination's bytes per row are passed separately, so a padded pitch is
				// handled.
				lock (ContextLock)
				{
					using var stagingTex = new Texture2D(Device, desc);
					using var stagingSurface = stagingTex.QueryInterface<Surface>();
					using var output = Window.SwapChain.ContainingOutput;
					output.CopyDisplaySurfaceTo(stagingSurface);
					var texData = Context.MapSubresource(stagingTex, 0, MapMode.Read, MapFlags.None);
					ret = new TextureData(backBufDesc.Width, backBufDesc.Height, 1, TextureFormat.BGRA8);
					ret.GetMipLevelData(0, out var buf, out _, out _, out var bpr);
					TextureData.CopyRect(texData.DataPointer,
					                     texData.RowPitch,
					                     new IntRect(0, 0, backBufDesc.Width, backBufDesc.Height),
					                     buf,
					                     bpr,
					                     IntVector2D.Zero);
					Context.UnmapSubresource(stagingTex, 0);
				}
			}
			else
			{
				// PointToScreen(default) gives the client area's top-left corner in screen
				// coordinates.
				var shotRect = new Rectangle {Location = Window.Form.PointToScreen(default),
				                              Size = Window.Form.ClientSize};
				using var shot = new Bitmap(shotRect.Width, shotRect.Height);
				using var graphics = System.Drawing.Graphics.FromImage(shot);
				graphics.CopyFromScreen(new Point(shotRect.Left, shotRect.Top), default, shotRect.Size);
				foreach (var occRect in Window.GetOccludedRects())
				{
					graphics.FillRectangle(Brushes.Red, (Rectangle)occRect);
				}
				// The bitmap is locked read-only, and its stride is given to CopyRect as the
				// source pitch.
				using var lockedBits = BitmapLock.LockBitmap(shot, ImageLockMode.ReadOnly);
				ret = new TextureData(shot.Width, shot.Height, 1, TextureFormat.BGRA8);
				ret.GetMipLevelData(0, out var buf, out _, out _, out var bpr);
				TextureData.CopyRect(lockedBits.Pointer,
				                     lockedBits.Stride,
				                     new IntRect(0, 0, shot.Width, shot.Height),
				                     buf,
				                     bpr,
				                     IntVector2D.Zero);
			}
			return ret;
		}

		/// <inheritdoc />
		public override async Task<TextureData> GetEndOfFrameScreenShot()
		{
			// Completes only after OnFrameEnded resumes the waiter, then reads the back buffer
			// through a staging copy under the context lock.
			await _endFrameResumer.UntilResumed();
			var backBufDesc = Window.BackBuffer!.Description;
			var desc = new Texture2DDescription
			           {
				           ArraySize = 1,
				           BindFlags = BindFlags.None,
				           CpuAccessFlags = CpuAccessFlags.Read,
				           Format = Format.B8G8R8A8_UNorm,
				           Width = backBufDesc.Width,
				           Height = backBufDesc.Height,
				           MipLevels = 1,
				           OptionFlags = ResourceOptionFlags.None,
				           SampleDescription = new SampleDescription(1, 0),
				           Usage = ResourceUsage.Staging
			           };
			lock (ContextLock)
			{
				using var stagingTex = new Texture2D(Device, desc);
				// The staging texture takes the back buffer's size, with CPU read access, so it
				// can be mapped after the copy.
				Context.CopyResource(Window.BackBuffer, stagingTex);
				var data = Context.MapSubresource(stagingTex, 0, MapMode.Read, MapFlags.None);
				var ret = new TextureData(backBufDesc.Width, backBufDesc.Height, 1, TextureFormat.BGRA8);
				ret.GetMipLevelData(0, out var buf, out _, out _, out var bpr);
				TextureData.CopyRect(data.DataPointer,
				                     data.RowPitch,
				                     new IntRect(0, 0, backBufDesc.Width, backBufDesc.Height),
				                     buf,
				                     bpr,
				                     IntVector2D.Zero);
				Context.UnmapSubresource(stagingTex, 0);
				return ret;
			}
		}

		/// <inheritdoc />
		public override void CopyBackBufferTo(RenderTarget target, IntRect sourceRect, IntVector2D destLoc, bool copyRgba = true, bool copyDepthStencil = true)
		{
			// Flushes queued primitives first so they are drawn before the copy. Colour and
			// depth-stencil can be copied separately, and both use the same source rectangle and
			// destination point.
			if (target is null)
				throw new ArgumentNullException(nameof(target));
			var d3dTarget = (D3D11RenderTarget) target;
			FlushBufferedDynamicPrimitives(false);
			if (copyRgba)
			{
				Context.CopySubresourceRegion(Window.BackBuffer, 0,
				                              sourceRect.ToResourceRegion(),
				                              d3dTarget.RgbaTexture, 0,
				                              destLoc.X, destLoc.Y, 0);
			}
			if (copyDepthStencil)
			{
				Context.CopySubresourceRegion(_depthStencil, 0,
				                              sourceRect.ToResourceRegion(),
				                              d3dTarget.DepthStencilTexture, 0,
				                              destLoc.X, destLoc.Y, 0);
			}
		}

		/// <inheritdoc />
		public override string GetDebugText()
		{
			// Reports only the concrete type name, followed by a newline.
			var ret = new StringBuilder("");
			ret.Append(GetType().Name + "\n");
			return ret.ToString();
		}

		private static IntVector2D GetMaxTextureSize(Device device)
		{
			// Maximum 2D texture size per feature level; an unknown level throws
			// ArgumentOutOfRangeException.
			return device.FeatureLevel switch
			{
				FeatureLevel.Level_9_1 => new IntVector2D(2048, 2048),
				FeatureLevel.Level_9_2 => new IntVector2D(2048, 2048),
				FeatureLevel.Level_9_3 => new IntVector2D(4096, 4096),
				FeatureLevel.Level_10_0 => new IntVector2D(8192, 8192),
				FeatureLevel.Level_10_1 => new IntVector2D(8192, 8192),
				FeatureLevel.Level_11_0 => new IntVector2D(16384, 16384),
				FeatureLevel.Level_11_1 => new IntVector2D(16384, 16384),
				FeatureLevel.Level_12_0 => new IntVector2D(16384, 16384),
				FeatureLevel.Level_12_1 => new IntVector2D(16384, 16384),
				_ => throw new ArgumentOutOfRangeException()
			};
		}

		private static bool GetRequiresPow2Textures(Device device)
		{
			// Feature levels 9_1 to 9_3 report power-of-two textures as required; 10_0 and above
			// do not, and an unknown level throws.
			return device.FeatureLevel switch
			{
				FeatureLevel.Level_9_1 => true,
				FeatureLevel.Level_9_2 => true,
				FeatureLevel.Level_9_3 => true,
				FeatureLevel.Level_10_0 => false,
				FeatureLevel.Level_10_1 => false,
				FeatureLevel.Level_11_0 => false,
				FeatureLevel.Level_11_1 => false,
				FeatureLevel.Level_12_0 => false,
				FeatureLevel.Level_12_1 => false,
				_ => throw new ArgumentOutOfRangeException()
			};
		}
		
		private void OnFrameBeginning()
		{
		}

		/// <summary>
		/// Wakes callers waiting in GetEndOfFrameScreenShot.
		/// </summary>
		private void OnFrameEnded()
		{
			_endFrameResumer.Resume();
		}

		/// <summary>
		/// Releases every view this manager holds on the back buffer and its depth-stencil before
		/// the swap chain resizes, as DXGI requires outstanding back-buffer references to be
		/// released first.
		/// </summary>
		private void OnSwapChainResizing()
		{
			if (RenderTarget is null)
			{
				// The back buffer is unbound only while it is the current target; a custom render
				// target stays bound.
				lock (ContextLock) { Context.OutputMerger.SetRenderTargets(null, null); }
			}
			_rtView!.Dispose();
			_rtView = null;
			_dsView!.Dispose();
			_dsView = null;
			_depthStencil!.Dispose();
			_depthStencil = null;
		}

		/// <summary>
		/// Recreates the back-buffer view and a matching depth-stencil after a resize; the
		/// constructor also calls it once.
		/// </summary>
		private void OnSwapChainResized()
		{
			lock (ContextLock)
			{
				var backBufDesc = Window.BackBuffer!.Description;
				int width = backBufDesc.Width;
				int height = backBufDesc.Height;
				_rtView = new RenderTargetView(Device, Window.BackBuffer);
				// 24-bit depth with 8-bit stencil. The sample count is the window's antialias mode
				// as an integer; for example, a reported quality-level count of 1 gives quality 0.
				var dsTexDesc = new Texture2DDescription
				                {
					                ArraySize = 1,
					                BindFlags = BindFlags.DepthStencil,
					                CpuAccessFlags = CpuAccessFlags.None,
					                Format = Format.D24_UNorm_S8_UInt,
					                Width = width,
					                Height = height,
					                MipLevels = 1,
					                OptionFlags = ResourceOptionFlags.None,
					                SampleDescription = new SampleDescription
					                                    {
						                                    Count = (int)Window.AntialiasMode,
						                                    // the reported quality level count is one greater than the highest usable quality level
						                                    Quality = (Device.CheckMultisampleQualityLevels(Format.B8G8R8A8_UNorm, (int)Window.AntialiasMode) - 1)
					                                    },
					                Usage = ResourceUsage.Default
				                };
				_depthStencil = new Texture2D(Device, dsTexDesc);
				_dsView = new DepthStencilView(Device, _depthStencil);
				// The new views are bound only when drawing to the back buffer, so an active
				// custom target is left in place.
				if (RenderTarget is null)
				{
					Context.OutputMerger.SetRenderTargets(_dsView, _rtView);
				}
				// The viewport is recomputed because the render size may have changed.
				_canDraw = true;
				SetViewport(Viewport);
				_canDraw = false;
			}
		}

		/// <summary>
		/// Draws every queued dynamic primitive and remaps the buffer for further writes. With
		/// forceDiscard the flush runs even when nothing is queued and always remaps with discard;
		/// Draw&lt;T&gt; uses this when the next primitive will not fit.
		/// </summary>
		internal void FlushBufferedDynamicPrimitives(bool forceDiscard)
		{
			if (_dynamicBytesQueued == 0 && !forceDiscard)
				return;
			// unmap GPU resource to allow rendering
			Context.UnmapSubresource(_dynamicVBuffer, 0);
			_dynamicVBufferMapBasePtr = IntPtr.Zero;
			// do we have any buffered primitives to render?
			if (_dynamicBytesQueued > 0)
			{
				// bind the vertex buffer at unrendered offset
				var binding = new VertexBufferBinding(_dynamicVBuffer, 
				                                      _curMpi.Prim0.VertexByteSize,
				                                      _dynamicBytesRendered);
				// Binding at byte offset _dynamicBytesRendered makes index 0 of the shared index
				// buffer point at the first queued vertex.
				Context.InputAssembler.SetVertexBuffers(0, binding);
				// render the buffered primitives
				var curPrimCount = _dynamicBytesQueued / _curMpi.Prim0.PrimitiveByteSize;
				// Example: 384 queued bytes of a 96-byte primitive give 4 primitives; with 6
				// indices each, 24 indices are drawn.
				var curIndexCount = curPrimCount * _curMpi.Prim0.TotalIndexCount;
				Context.DrawIndexed(curIndexCount, 0, 0);
				// The drawn bytes join the rendered region, so later writes start after them and
				// no-overwrite mapping leaves them untouched.
				_dynamicBytesRendered += _dynamicBytesQueued;
				_dynamicBytesQueued = 0;
			}
			// remap GPU resource to allow further queuing
			if (forceDiscard || _dynamicBytesRendered + _dynamicBytesQueued + _curMpi.Prim0.PrimitiveByteSize > DYNAMIC_BUFFER_BYTES)
			{
				// the buffer is full and will likely stop the GPU from processing more commands, so discard it
				_dynamicVBufferMapBasePtr = 
					Context.MapSubresource(_dynamicVBuffer, 0, MapMode.WriteDiscard, MapFlags.None).DataPointer;
				// After a discard map the buffer counts as empty, so writing restarts at offset 0.
				_dynamicBytesRendered = 0;
			}
			else
			{
				// the buffer is not yet full, and we want to avoid stalling the GPU, so don't discard it yet
				_dynamicVBufferMapBasePtr = 
					Context.MapSubresource(_dynamicVBuffer, 0, MapMode.NoOverwrite, MapFlags.None).DataPointer;
			}
		}

		/// <summary>
		/// Applies each dirty part in a fixed order (constant buffers, primitive type, texture
		/// data, sampler states, depth-stencil). A current shader must already be set.
		/// </summary>
		private void UpdateDirtyStates(MultiPrimitiveInfo mpi)
		{
			if ((_dirty & DirtyFlags.ConstantBuffers) != 0)
			{
				_curShader!.UpdateDirtyBuffers(Context);
			}

			if ((_dirty & DirtyFlags.PrimitiveType) != 0)
			{
				SetPrimitiveType(mpi);
			}

			if ((_dirty & DirtyFlags.TextureData) != 0)
			{
				_curShader!.UpdateDirtyTextureData();
			}

			if ((_dirty & DirtyFlags.TextureSamplerStates) != 0)
			{
				_curShader!.UpdateSamplerStates(Context);
			}

			if ((_dirty & DirtyFlags.DepthStencilState) != 0)
			{
				UpdateDepthStencilState();
			}

			// Clears every bit, including those that have no handler above.
			_dirty = 0;
		}

		/// <summary>
		/// The input layout depends on both the shader and the primitive combination, which is why
		/// SetShader marks the primitive type dirty. Topology and the 16-bit index buffer come from
		/// the first primitive type.
		/// </summary>
		private void SetPrimitiveType(MultiPrimitiveInfo primInfo)
		{
			Context.InputAssembler.InputLayout = _curShader!.GetInputLayout(Device, primInfo);
			Context.InputAssembler.PrimitiveTopology = primInfo.Prim0.UnderlyingTopology;
			Context.InputAssembler.SetIndexBuffer(GetIndexBuffer(primInfo.Prim0), Format.R16_UInt, 0);
			_curMpi = primInfo;
		}

		private unsafe Buffer GetIndexBuffer(PrimitiveInfo primInfo)
		{
			if (!_indexBuffers.TryGetValue(primInfo, out var indexBuffer))
			{
				var desc = new BufferDescription
				           {
					           BindFlags = BindFlags.IndexBuffer,
					           CpuAccessFlags = CpuAccessFlags.None,
					           OptionFlags = ResourceOptionFlags.None,
					           SizeInBytes = 2 * INDEX_BUFFER_COUNT,
					           StructureByteStride = 0,
					           Usage = ResourceUsage.Immutable
				           };
				// The immutable buffer takes its contents at creation, so the indices are built in
				// an aligned temporary block that is freed right after.
				MemoryTools.AllocAligned(desc.SizeInBytes, 16, out var bufPtr, out var bufPtrToFree);
				var indPtr = (ushort*)bufPtr;
				// Repeats IndexPattern once per primitive, offset by TotalVertexCount. For a
				// pattern {0,1,2,0,2,3} with 4 vertices, primitive 1 gets {4,5,6,4,6,7}. Entries
				// beyond IndexBufferPrimitives × TotalIndexCount are left unset.
				for (int i = 0; i < primInfo.IndexBufferPrimitives; ++i)
				{
					int idOffset = i * primInfo.TotalVertexCount;
					for (int j = 0; j < primInfo.TotalIndexCount; ++j)
					{
						indPtr[i * primInfo.TotalIndexCount + j] = 
							(ushort)(primInfo.IndexPattern[j] + idOffset);
					}
				}
				indexBuffer = new Buffer(Device, bufPtr, desc);
				MemoryTools.DeallocAligned(bufPtrToFree);
				// The cache and _toDispose both hold the buffer, so it is built once and released
				// in Dispose.
				_indexBuffers.Add(primInfo, indexBuffer);
				_toDispose.Add(indexBuffer);
			}
			return indexBuffer;
		}

		private void SetBlendState(TargetBlendMode tbm)
		{
			var hash = (uint)tbm;
			
			if (!_blendStates.TryGetValue(hash, out var blendState))
			{
				var blendDesc = BlendStateDescription.Default();
				blendDesc.RenderTarget![0].RenderTargetWriteMask = tbm.ChannelWriteMask;
				// Blending turns on only when some channel is written and the mode differs from
				// source factors One and destination factors Zero with Add, Subtract or
				// ReverseSubtract, for both colour and alpha; any other operator forces blending
				// on.
				blendDesc.RenderTarget[0].IsBlendEnabled = tbm.ChannelWriteMask != 0
				                   && (tbm.SourceRgbFactor != BlendFactor.One
				                    || tbm.DestRgbFactor != BlendFactor.Zero
				                    || (tbm.RgbOperator != BlendOperator.Add
				                     && tbm.RgbOperator != BlendOperator.ReverseSubtract
				                     && tbm.RgbOperator != BlendOperator.Subtract)
				                    || tbm.SourceAlphaFactor != BlendFactor.One
				                    || tbm.DestAlphaFactor != BlendFactor.Zero
				                    || (tbm.AlphaOperator != BlendOperator.Add
				                     && tbm.AlphaOperator != BlendOperator.ReverseSubtract
				                     && tbm.AlphaOperator != BlendOperator.Subtract));
				blendDesc.RenderTarget[0].SourceBlend = tbm.SourceRgbFactor.ToD3DBlendOption();
				blendDesc.RenderTarget[0].DestinationBlend = tbm.DestRgbFactor.ToD3DBlendOption();
				blendDesc.RenderTarget[0].BlendOperation = tbm.RgbOperator.ToD3DBlendOperation();
				blendDesc.RenderTarget[0].SourceAlphaBlend = tbm.SourceAlphaFactor.ToD3DBlendOption();
				blendDesc.RenderTarget[0].DestinationAlphaBlend = tbm.DestAlphaFactor.ToD3DBlendOption();
				blendDesc.RenderTarget[0].AlphaBlendOperation = tbm.AlphaOperator.ToD3DBlendOperation();
				blendState = new BlendState(Device, blendDesc);
				_blendStates.Add(hash, blendState);
				_toDispose.Add(blendState);
			}
			
			// Cached or new, the state is bound immediately instead of through a dirty flag.
			Context.OutputMerger.SetBlendState(blendState);
		}

		private void UpdateDepthStencilState()
		{
			// Stencil mode's uint form fills bits 8 and up, and depth mode's byte fills the low 8
			// bits; a stencil value 0x12345678 with depth byte 0x03 gives key 0x1234567803.
			var hash = ((ulong)(uint)StencilBufferMode << 8) | (byte)DepthBufferMode;
			
			if (!_depthStencilStates.TryGetValue(hash, out var depthStencilState))
			{
				// Stencil reads are enabled only when the comparison is not Always; writes only
				// when the modification is not Keep and the write mask is non-zero. The mask for a
				// disabled side is set to 0.
				bool stencilReadingEnabled = StencilBufferMode.Comparison != StencilComparison.Always;
				bool stencilWritingEnabled = StencilBufferMode.Modification != StencilModification.Keep
				                          && StencilBufferMode.WriteMask != 0;
				// Depth uses LessEqual; both faces share the same stencil settings, and a failed
				// stencil or depth test keeps the stored value.
				var desc = new DepthStencilStateDescription
				           {
					           IsDepthEnabled = DepthBufferMode.TestingEnabled,
					           DepthWriteMask = DepthBufferMode.WritingEnabled ? DepthWriteMask.All : DepthWriteMask.Zero,
					           DepthComparison = Comparison.LessEqual,
					           IsStencilEnabled = stencilReadingEnabled || stencilWritingEnabled,
					           StencilReadMask = (byte)(stencilReadingEnabled ? StencilBufferMode.TestMask : 0),
					           StencilWriteMask = (byte)(stencilWritingEnabled ? StencilBufferMode.WriteMask : 0),
					           FrontFace = new DepthStencilOperationDescription
					           {
						           Comparison = StencilBufferMode.Comparison.ToD3DComparison(),
						           PassOperation = StencilBufferMode.Modification.ToD3DStencilOperation(),
						           FailOperation = StencilOperation.Keep,
						           DepthFailOperation = StencilOperation.Keep
					           },
					           BackFace = new DepthStencilOperationDescription
					           {
						           Comparison = StencilBufferMode.Comparison.ToD3DComparison(),
						           PassOperation = StencilBufferMode.Modification.ToD3DStencilOperation(),
						           FailOperation = StencilOperation.Keep,
						           DepthFailOperation = StencilOperation.Keep
					           }
				           };
				depthStencilState = new DepthStencilState(Device, desc);
				_depthStencilStates.Add(hash, depthStencilState);
				_toDispose.Add(depthStencilState);
			}
			
			// The stencil reference is supplied when the state is bound.
			Context.OutputMerger.SetDepthStencilState(depthStencilState, StencilBufferMode.Reference);
		}

		/// <summary>
		/// Unbinds the old shader's textures before the new one binds itself, and marks the
		/// primitive type dirty because the input layout is fetched per shader.
		/// </summary>
		private void SetShader(D3D11Shader shader)
		{
			_curShader?.UnbindTextures(Context);
			_curShader = shader;
			_curShader.BindToContext(Context);
			_dirty |= DirtyFlags.PrimitiveType;
		}

		/// <summary>
		/// Clips the viewport to the render surface; no overlap gives a zero rectangle, and null
		/// means the whole surface. Example: (700,500,200,200) on 800×600 becomes
		/// (700,500,100,100). The scissor is then recomputed because it depends on the viewport.
		/// </summary>
		private void SetViewport(IntRect? viewport)
		{
			var renderSize = new IntRect(IntVector2D.Zero, CurrentRenderSize);
			if (viewport != null)
			{
				viewport = viewport.Value.FindIntersection(renderSize) ?? IntRect.Zero;
			}
			if (viewport is null)
			{
				Context.Rasterizer.SetViewport(0, 0, renderSize.Width, renderSize.Height);
			}
			else
			{
				var vp = viewport.Value;
				Context.Rasterizer.SetViewport(vp.X, vp.Y, vp.Width, vp.Height);
			}
			SetScissorRect(Clipper);
		}

		/// <summary>
		/// The clipper is in viewport space: it is clipped to the viewport size and shifted by the
		/// viewport's location. Example: a viewport at (100,50) with room for clipper (10,10,20,20)
		/// gives scissor (110,60)-(130,80).
		/// </summary>
		private void SetScissorRect(IntRect? rect)
		{
			var backBufBounds = new IntRect(IntVector2D.Zero, CurrentViewportSize);
			if (rect != null)
			{
				rect = rect.Value.FindIntersection(backBufBounds) ?? IntRect.Zero;
			}
			// The comparison follows the clipping, so a clipper larger than the viewport also
			// disables scissor testing.
			if (rect is null || rect == backBufBounds)
			{
				Context.Rasterizer.State = _scissorDisabledRasterizerState;
			}
			else
			{
				var offsetRect = rect.Value;
				if (Viewport != null)
				{
					offsetRect.Location += Viewport.Value.Location;
				}
				Context.Rasterizer.State = _scissorEnabledRasterizerState;
				Context.Rasterizer.SetScissorRectangle(offsetRect.Left, offsetRect.Top, offsetRect.Right, offsetRect.Bottom);
			}
		}

		/// <summary>
		/// A null target binds the back buffer's views again; either way, viewport and scissor are
		/// recomputed for the new surface.
		/// </summary>
		private void SetRenderTarget(D3D11RenderTarget renderTarget)
		{
			if (renderTarget is not null)
			{
				Context.OutputMerger.SetRenderTargets(renderTarget.DepthStencilView, renderTarget.RenderTargetView);
			}
			else
			{
				Context.OutputMerger.SetRenderTargets(_dsView!, _rtView!);
			}
			SetViewport(Viewport);
			SetScissorRect(Clipper);
		}
		
		/// <inheritdoc />
		protected override void OnStateChanged(RenderStateProperty changedProperty)
		{
			// Flushes first so queued primitives are drawn with the old state. Shader, viewport,
			// scissor, render target and blend changes go to the context at once; an unknown
			// property throws.
			FlushBufferedDynamicPrimitives(false);
			switch (changedProperty)
			{
				case RenderStateProperty.Shader:
					// A null Shader falls back to DefaultShader.
					SetShader((D3D11Shader)(Shader ?? DefaultShader));
					break;
				case RenderStateProperty.Viewport:
					SetViewport(Viewport);
					break;
				case RenderStateProperty.Scissor:
					SetScissorRect(Clipper);
					break;
				case RenderStateProperty.RenderTarget:
					SetRenderTarget((D3D11RenderTarget)RenderTarget!);
					break;
				case RenderStateProperty.TargetBlendMode:
					SetBlendState(TargetBlendMode);
					break;
				case RenderStateProperty.DepthBufferMode:
				case RenderStateProperty.StencilBufferMode:
					// Depth and stencil modes are only marked dirty; the state object is looked up
					// when the next draw calls UpdateDirtyStates.
					_dirty |= DirtyFlags.DepthStencilState;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(changedProperty), changedProperty, null);
			}
		}

		/// <inheritdoc />
		protected override void OnCurrentBoolConstantChanged(ShaderConstant curConstant, bool value)
		{
			// Flushes so queued primitives keep the old value, stores the new one, and marks
			// constant buffers dirty so the next draw uploads them; every constant callback below
			// follows this sequence.
			FlushBufferedDynamicPrimitives(false);
			((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, (RawBool)value);
			_dirty |= DirtyFlags.ConstantBuffers;
		}
		
		/// <inheritdoc />
		protected override void OnCurrentIntConstantChanged(ShaderConstant curConstant, int value)
		{
			FlushBufferedDynamicPrimitives(false);
			((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
			_dirty |= DirtyFlags.ConstantBuffers;
		}
		
		/// <inheritdoc />
		protected override void OnCurrentFloatConstantChanged(ShaderConstant curConstant, float value)
		{
			FlushBufferedDynamicPrimitives(false);
			((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
			_dirty |= DirtyFlags.ConstantBuffers;
		}
		
		/// <inheritdoc />
		protected override void OnCurrentVector2DConstantChanged(ShaderConstant curConstant, Vector2D value)
		{
			FlushBufferedDynamicPrimitives(false);
			((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
			_dirty |= DirtyFlags.ConstantBuffers;
		}
		
		/// <inheritdoc />
		protected override void OnCurrentVector3DConstantChanged(ShaderConstant curConstant, Vector3D value)
		{
			FlushBufferedDynamicPrimitives(false);
			((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
			_dirty |= DirtyFlags.ConstantBuffers;
		}
		
		/// <inheritdoc />
		protected override void OnCurrentVector4DConstantChanged(ShaderConstant curConstant, Vector4D value)
		{
			FlushBufferedDynamicPrimitives(false);
			((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
			_dirty |= DirtyFlags.ConstantBuffers;
		}
		
		/// <inheritdoc />
		protected override void OnCurrentColorConstantChanged(ShaderConstant curConstant, Color value)
		{
			FlushBufferedDynamicPrimitives(false);
			((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
			_dirty |= DirtyFlags.ConstantBuffers;
		}
		
		/// <inheritdoc />
		[SuppressMessage("ReSharper", "MergeIntoPattern")]
		protected override unsafe void OnCurrentMatrixConstantChanged(ShaderConstant curConstant, Matrix* value)
		{
			FlushBufferedDynamicPrimitives(false);
			((D3D11Shader.D3D11BufferConstant)curConstant).Update(this, value);
			_dirty |= DirtyFlags.ConstantBuffers;
		}

		/// <inheritdoc />
		protected override void OnCurrentTextureConstantChanged(ShaderConstant curConstant, Texture value)
		{
			// A null texture binds the white texture. Pending texture data is uploaded and the
			// texture is handed to the constant along with the context, and no dirty flag is set
			// here.
			FlushBufferedDynamicPrimitives(false);
			var d3dTex = (ID3D11Texture)(value ?? _whiteTex);
			d3dTex.UpdateDirtyData();
			var d3dTexConst = (D3D11Shader.D3D11TextureConstant)curConstant;
			d3dTexConst.UpdateTexture(this, Context, d3dTex);
		}

		private static void GetSamplerStateDescription(TextureSampleMode sampleMode, TextureUVMode uMode, TextureUVMode vMode,
		                                               out SamplerStateDescription desc)
		{
			// Point mode keeps linear mip filtering, and the W address mode is always Clamp; an
			// unknown enum value throws.
			desc = SamplerStateDescription.Default();
			switch (sampleMode)
			{
				case TextureSampleMode.Point:
					desc.Filter = Filter.MinMagPointMipLinear;
					break;
				case TextureSampleMode.Linear:
					desc.Filter = Filter.MinMagMipLinear;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(sampleMode), sampleMode, null);
			}
			switch (uMode)
			{
				case TextureUVMode.Wrap:
					desc.AddressU = TextureAddressMode.Wrap;
					break;
				case TextureUVMode.Clamp:
					desc.AddressU = TextureAddressMode.Clamp;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(uMode), uMode, null);
			}
			switch (vMode)
			{
				case TextureUVMode.Wrap:
					desc.AddressV = TextureAddressMode.Wrap;
					break;
				case TextureUVMode.Clamp:
					desc.AddressV = TextureAddressMode.Clamp;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(vMode), vMode, null);
			}
			desc.AddressW = TextureAddressMode.Clamp;
		}
		
		internal void AddOwnedDisposable(IDisposable obj, out WeakReference<IDisposable> wr)
		{
			// The new weak reference is the key the caller later passes to RemoveOwnedDisposable;
			// because it is weak, it does not keep the object alive.
			wr = new WeakReference<IDisposable>(obj);
			if (!_ownedDisposables.TryAdd(wr, null))
				throw new Exception("Internal error.");
		}

		internal void RemoveOwnedDisposable(ref WeakReference<IDisposable>? wr)
		{
			// A null reference is ignored, and the caller's reference is cleared, so a second call
			// does nothing.
			if (wr is not null)
			{
				if (!_ownedDisposables.TryRemove(wr, out _))
					throw new Exception("Internal error.");
				wr = null;
			}
		}

		/// <summary>
		/// Because of the Conditional attribute, calls to it exist only in builds that define
		/// DEBUG; the body is empty.
		/// </summary>
		[Conditional("DEBUG")]
		internal void AssertOnMainThread()
		{
		}
	}
}
