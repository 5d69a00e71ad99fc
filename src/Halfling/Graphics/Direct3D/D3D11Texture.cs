using System;
using System.ComponentModel;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Halfling.Assets;
using Halfling.Geometry;
using BindFlags = SharpDX.Direct3D11.BindFlags;
using MapFlags = SharpDX.Direct3D11.MapFlags;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// Wraps a Direct3D 11 2D texture and its shader resource view around a CPU-side TextureData.
	/// GPUOnly creates an immutable texture and frees the CPU data, so data access, cloning and
	/// UploadHint then throw. Streaming uses a dynamic texture refreshed by a write-discard map.
	/// Cached uses a default texture refreshed by UpdateSubresource. Writes mark the data dirty,
	/// and while the texture is bound they also flag the graphics manager, which calls
	/// UpdateDirtyData through ID3D11Texture.
	/// </summary>
	internal class D3D11Texture : Texture, ID3D11Texture
	{
		private readonly D3D11GraphicsManager _gfx;
		/// <summary>
		/// This field is null after construction in GPUOnly mode.
		/// </summary>
		private readonly TextureData _data;
		private bool _dataDirty;
		private SharpDX.Direct3D11.Texture2D _tex2D;
		private SharpDX.Direct3D11.ShaderResourceView _resourceView;
		/// <summary>
		/// Raised and lowered by the graphics manager through ID3D11Texture. The manager is flagged
		/// only while this count is above zero.
		/// </summary>
		private int _bindCount;
		private bool _disposed;

		#region Public Properties

		/// <summary>
		/// The texture data of the texture.
		/// <br/>Note this fails when using <see cref="PerformanceMode.GPUOnly"/>.
		/// </summary>
		public override IntColor this[int x, int y, int mipLevel = 0]
		{
			get
			{
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(D3D11Texture));
				}
				if (PerformanceMode == PerformanceMode.GPUOnly)
				{
					throw new InvalidOperationException("Cannot access texture data of immutable textures.");
				}
				return _data[x, y, mipLevel];
			}
			set
			{
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(D3D11Texture));
				}
				if (PerformanceMode == PerformanceMode.GPUOnly)
				{
					throw new InvalidOperationException("Cannot access texture data of immutable textures.");
				}
				_data[x, y, mipLevel] = value;
				_dataDirty = true;
				// An unbound texture only keeps _dataDirty set. The upload happens later through
				// UploadHint or UpdateDirtyData.
				if (_bindCount > 0)
				{
					_gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureData;
				}
			}
		}
		public override IntVector2D ActualSize { get; }
		public override int MipLevels { get; }

		private TextureSampleMode p_sampleMode = TextureSampleMode.Linear;
		public override TextureSampleMode SampleMode
		{
			get
			{
				return p_sampleMode;
			}
			set
			{
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(D3D11Texture));
				}
				if (!Enum.IsDefined(typeof(TextureSampleMode), value))
				{
					throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureSampleMode));
				}
				p_sampleMode = value;
				if (_bindCount > 0)
				{
					// Sampler settings live in the manager's sampler states, so changing them
					// needs a rebind rather than a data upload.
					_gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
				}
			}
		}

		private TextureUVMode p_uMode;
		public override TextureUVMode UMode
		{
			get
			{
				return p_uMode;
			}
			set
			{
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(D3D11Texture));
				}
				if (!Enum.IsDefined(typeof(TextureUVMode), value))
				{
					throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureUVMode));
				}
				p_uMode = value;
				if (_bindCount > 0)
				{
					_gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
				}
			}
		}

		private TextureUVMode p_vMode;
		public override TextureUVMode VMode
		{
			get
			{
				return p_vMode;
			}
			set
			{
				if (_disposed)
				{
					throw new ObjectDisposedException(nameof(D3D11Texture));
				}
				if (!Enum.IsDefined(typeof(TextureUVMode), value))
				{
					throw new InvalidEnumArgumentException(nameof(value), (int)value, typeof(TextureUVMode));
				}
				p_vMode = value;
				if (_bindCount > 0)
				{
					_gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureSamplerStates;
				}
			}
		}

		SharpDX.Direct3D11.ShaderResourceView ID3D11Texture.ResourceView => _resourceView;

		#endregion

		#region Constructors / Destructor

		internal D3D11Texture(D3D11GraphicsManager gfx, TextureData data, bool ownsData, CreationParameters createParams, PerformanceMode perfMode, IntVector2D sourceSize) : base(createParams, perfMode, sourceSize)
		{
			if (gfx == null)
			{
				throw new ArgumentNullException(nameof(gfx));
			}
			_gfx = gfx;
			// A borrowed TextureData is cloned, so this texture always owns, and later disposes,
			// the copy it holds.
			_data = ownsData ? data : data.Clone();
			SourceSize = sourceSize;
			ActualSize = _data.PixelSize;
			MipLevels = _data.MipLevels;

			ResourceUsage usage;
			CpuAccessFlags cpuAccess;
			switch (PerformanceMode)
			{
				case PerformanceMode.GPUOnly:
					usage = ResourceUsage.Immutable;
					cpuAccess = CpuAccessFlags.None;
					break;
				case PerformanceMode.Streaming:
					usage = ResourceUsage.Dynamic;
					cpuAccess = CpuAccessFlags.Write;
					break;
				case PerformanceMode.Cached:
					usage = ResourceUsage.Default;
					cpuAccess = CpuAccessFlags.None;
					break;
				default:
					throw new ArgumentOutOfRangeException();
			}

			Texture2DDescription tex2dDesc = new()
			{
				ArraySize = 1,
				BindFlags = BindFlags.ShaderResource,
				CpuAccessFlags = cpuAccess,
				Format = GetTextureFormat(_data.Format),
				Width = ActualSize.X,
				Height = ActualSize.Y,
				MipLevels = MipLevels,
				SampleDescription = new SampleDescription(1, 0),
				OptionFlags = ResourceOptionFlags.None,
				Usage = usage,
			};

			// Builds one DataBox per mip level, pointing at the CPU data with its row and slice
			// pitches. This is the texture's initial contents, which is the only way to fill an
			// immutable texture.
			DataBox[] mipDataBoxes = new DataBox[_data.MipLevels];
			for (int i = 0; i < mipDataBoxes.Length; i++)
			{
				ref DataBox dataBox = ref mipDataBoxes[i];
				_data.GetMipLevelData(i, out dataBox.DataPointer, out _, out dataBox.SlicePitch, out dataBox.RowPitch);
			}

			_tex2D = new SharpDX.Direct3D11.Texture2D(_gfx.Device, tex2dDesc, mipDataBoxes);
			_resourceView = new ShaderResourceView(_gfx.Device, _tex2D);

			// The GPU now holds the pixels, so GPUOnly frees the CPU copy. That is why every
			// accessor checks the mode.
			if (PerformanceMode == PerformanceMode.GPUOnly)
			{
				_data.Dispose();
				_data = null;
			}
		}

		~D3D11Texture()
		{
			Dispose(false);
		}

		#endregion

		#region Methods

		protected override void Dispose(bool disposing)
		{
			// The base disposal runs under the context lock. The _disposed flag makes the resource
			// release happen once, and only on the disposing path.
			lock (_gfx.ContextLock)
			{
				base.Dispose(disposing);
			}
			if (!_disposed)
			{
				if (disposing)
				{
					GC.SuppressFinalize(this);
					_resourceView?.Dispose();
					_resourceView = null;
					_tex2D?.Dispose();
					_tex2D = null;
					_data?.Dispose();
				}
				_disposed = true;
			}
		}

		public override Texture Clone(PerformanceMode perfMode)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(nameof(D3D11Texture));
			}
			if (PerformanceMode == PerformanceMode.GPUOnly)
			{
				throw new InvalidOperationException("Cannot clone immutable textures.");
			}
			// ownsData false makes the new texture clone the data. The copy may use a different
			// performance mode and keeps the sampler settings.
			return new D3D11Texture(_gfx, _data, false, CreateParams, perfMode, SourceSize) { UMode = UMode, VMode = VMode, SampleMode = SampleMode };
		}

		public override void UploadHint()
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(nameof(D3D11Texture));
			}
			if (PerformanceMode == PerformanceMode.GPUOnly)
			{
				throw new InvalidOperationException("Cannot call UploadHint() on immutable textures.");
			}
			if (_dataDirty)
			{
				// A clean texture does nothing. A dirty one has the manager's buffered primitives
				// flushed before its contents are uploaded.
				_gfx.FlushBufferedDynamicPrimitives(false);
				((ID3D11Texture)this).UpdateDirtyData();
			}
		}

		public override IntPtr GetUnsafeTempPointer(int mipLevel, out int strideBytes, bool readOnly)
		{
			if (_disposed)
			{
				throw new ObjectDisposedException(nameof(D3D11Texture));
			}
			if (PerformanceMode == PerformanceMode.GPUOnly)
			{
				throw new InvalidOperationException("Cannot access texture data of immutable textures.");
			}

			// Marks the data dirty before returning, because the caller writes through the pointer
			// afterwards. readOnly skips the marking.
			if (!readOnly)
			{
				_dataDirty = true;
				if (_bindCount > 0)
				{
					_gfx._dirty |= D3D11GraphicsManager.DirtyFlags.TextureData;
				}
			}

			_data.GetMipLevelData(mipLevel, out IntPtr pointer, out IntVector2D _, out int _, out strideBytes);
			return pointer;
		}

		public override IntVector2D GetMipLevelSize(int mipLevel)
		{
			// Each level halves the size, with a minimum of 1. Example: 100×40 at level 3 gives
			// 12×5, and at level 6 gives 1×1.
			return new IntVector2D(Math.Max(1, ActualSize.X >> mipLevel), Math.Max(1, ActualSize.Y >> mipLevel));
		}

		#endregion

		#region ID3D11Texture Implementation

		void ID3D11Texture.IncrementBindCount() => _bindCount++;
		void ID3D11Texture.DecrementBindCount() => _bindCount--;

		void ID3D11Texture.UpdateDirtyData()
		{
			DataBox dataBox = new();
			if (_dataDirty)
			{
				lock (_gfx.ContextLock)
				{
					// Cached textures use UpdateSubresource for each mip level. Streaming textures
					// are mapped with WriteDiscard, and rows are copied one by one because the
					// mapped row pitch can differ from the source pitch.
					if (PerformanceMode == PerformanceMode.Cached)
					{
						for (int mipLevel = 0; mipLevel < MipLevels; mipLevel++)
						{
							_data.GetMipLevelData(mipLevel, out dataBox.DataPointer, out IntVector2D _, out dataBox.SlicePitch, out dataBox.RowPitch);
							_gfx.Context.UpdateSubresource(dataBox, _tex2D, mipLevel);
						}
					}
					else
					{
						for (int mipLevel = 0; mipLevel < MipLevels; mipLevel++)
						{
							DataBox texDataBox = _gfx.Context.MapSubresource(_tex2D, mipLevel, MapMode.WriteDiscard, MapFlags.None);
							_data.GetMipLevelData(mipLevel, out IntPtr ptr, out IntVector2D _, out int sourceSlicePitch, out int sourcePitch);
							// The copied rectangle has width pitch ÷ 4 and height slice pitch ÷
							// pitch. Example: pitch 256 and slice 16384 give 64×64.
							TextureData.CopyRect(ptr, sourcePitch, new IntRect(0, 0, sourcePitch / 4, sourceSlicePitch / sourcePitch), texDataBox.DataPointer, texDataBox.RowPitch, IntVector2D.Zero);
							_gfx.Context.UnmapSubresource(_tex2D, mipLevel);
						}
					}
				}
				_dataDirty = false;
			}
		}

		/// <summary>
		/// Returns the <see cref="SamplerState"/> object that should be bound for this texture.
		/// </summary>
		SamplerState ID3D11Texture.GetSamplerState()
		{
			// Indexes the manager's three-dimensional sampler table by the numeric values of the
			// sample mode, U mode and V mode.
			return _gfx._samplerStates[(int)SampleMode, (int)UMode, (int)VMode];
		}

		#endregion

		#region Utilities

		protected override GraphicsManager GetGraphicsManager() => _gfx;

		/// <summary>
		/// Only BGRA8, BC1 and BC3 are accepted. Any other format throws before the texture is
		/// created.
		/// </summary>
		private static Format GetTextureFormat(TextureFormat format)
		{
			switch (format)
			{
				case TextureFormat.BGRA8:
					return Format.B8G8R8A8_UNorm;
				case TextureFormat.BC1:
					return Format.BC1_UNorm;
				case TextureFormat.BC3:
					return Format.BC3_UNorm;
				default:
					throw new ArgumentOutOfRangeException(nameof(format), format, null);
			}
		}

		#endregion
	}
}
