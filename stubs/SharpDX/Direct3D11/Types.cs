// Stands in for the enums and description structs of the Windows-only SharpDX.Direct3D11 assembly (d3d11.dll),
// with the real names and numeric values.
using System;
using SharpDX.DXGI;

namespace SharpDX.Direct3D11
{
	[Flags] public enum BindFlags { None = 0, VertexBuffer = 1, IndexBuffer = 2, ConstantBuffer = 4, ShaderResource = 8, RenderTarget = 0x20, DepthStencil = 0x40 }
	[Flags] public enum CpuAccessFlags { None = 0, Write = 0x10000, Read = 0x20000 }
	public enum ResourceUsage { Default = 0, Immutable = 1, Dynamic = 2, Staging = 3 }
	[Flags] public enum ResourceOptionFlags { None = 0 }
	public enum MapMode { Read = 1, WriteDiscard = 4, NoOverwrite = 5 }
	[Flags] public enum MapFlags { None = 0 }
	[Flags] public enum DepthStencilClearFlags { Depth = 1, Stencil = 2 }
	[Flags] public enum DeviceCreationFlags { None = 0, Debug = 2 }
	public enum Filter { MinMagPointMipLinear = 1, MinMagMipLinear = 0x15 }
	public enum TextureAddressMode { Wrap = 1, Mirror = 2, Clamp = 3, Border = 4, MirrorOnce = 5 }
	public enum Comparison { Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
	public enum BlendOption
	{
		Zero = 1, One = 2, SourceColor = 3, InverseSourceColor = 4, SourceAlpha = 5, InverseSourceAlpha = 6,
		DestinationAlpha = 7, InverseDestinationAlpha = 8, DestinationColor = 9, InverseDestinationColor = 10
	}
	public enum BlendOperation { Add = 1, Subtract = 2, ReverseSubtract = 3, Minimum = 4, Maximum = 5 }
	[Flags] public enum ColorWriteMaskFlags { None = 0, Red = 1, Green = 2, Blue = 4, Alpha = 8, All = 15 }
	public enum DepthWriteMask { Zero = 0, All = 1 }
	public enum StencilOperation { Keep = 1, Zero = 2, Replace = 3, IncrementAndClamp = 4, DecrementAndClamp = 5, Invert = 6, Increment = 7, Decrement = 8 }
	public enum InputClassification { PerVertexData = 0 }

	public struct BufferDescription
	{
		public int SizeInBytes;
		public ResourceUsage Usage;
		public BindFlags BindFlags;
		public CpuAccessFlags CpuAccessFlags;
		public ResourceOptionFlags OptionFlags;
		public int StructureByteStride;

		public BufferDescription(int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags cpuAccessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
		{
			SizeInBytes = sizeInBytes;
			Usage = usage;
			BindFlags = bindFlags;
			CpuAccessFlags = cpuAccessFlags;
			OptionFlags = optionFlags;
			StructureByteStride = structureByteStride;
		}
	}

	public struct Texture2DDescription
	{
		public int Width, Height, MipLevels, ArraySize;
		public Format Format;
		public SampleDescription SampleDescription;
		public ResourceUsage Usage;
		public BindFlags BindFlags;
		public CpuAccessFlags CpuAccessFlags;
		public ResourceOptionFlags OptionFlags;
	}

	public struct ResourceRegion
	{
		public int Left, Top, Front, Right, Bottom, Back;

		public ResourceRegion(int left, int top, int front, int right, int bottom, int back)
		{
			Left = left;
			Top = top;
			Front = front;
			Right = right;
			Bottom = bottom;
			Back = back;
		}
	}

	public struct InputElement
	{
		public string SemanticName;
		public int SemanticIndex;
		public Format Format;
		public int Slot, AlignedByteOffset;
		public InputClassification Classification;
		public int InstanceDataStepRate;
	}

	public struct VertexBufferBinding
	{
		public Buffer Buffer;
		public int Stride, Offset;

		public VertexBufferBinding(Buffer buffer, int stride, int offset)
		{
			Buffer = buffer;
			Stride = stride;
			Offset = offset;
		}
	}

	public struct RenderTargetBlendDescription
	{
		public bool IsBlendEnabled;
		public BlendOption SourceBlend, DestinationBlend;
		public BlendOperation BlendOperation;
		public BlendOption SourceAlphaBlend, DestinationAlphaBlend;
		public BlendOperation AlphaBlendOperation;
		public ColorWriteMaskFlags RenderTargetWriteMask;
	}

	public struct BlendStateDescription
	{
		public RenderTargetBlendDescription[] RenderTarget;

		public static BlendStateDescription Default()
		{
			var desc = new BlendStateDescription { RenderTarget = new RenderTargetBlendDescription[8] };
			for (int i = 0; i < desc.RenderTarget.Length; i++)
			{
				desc.RenderTarget[i] = new RenderTargetBlendDescription
				{
					SourceBlend = BlendOption.One, DestinationBlend = BlendOption.Zero, BlendOperation = BlendOperation.Add,
					SourceAlphaBlend = BlendOption.One, DestinationAlphaBlend = BlendOption.Zero, AlphaBlendOperation = BlendOperation.Add,
					RenderTargetWriteMask = ColorWriteMaskFlags.All
				};
			}
			return desc;
		}
	}

	public struct DepthStencilOperationDescription
	{
		public StencilOperation FailOperation, DepthFailOperation, PassOperation;
		public Comparison Comparison;
	}

	public struct DepthStencilStateDescription
	{
		public bool IsDepthEnabled;
		public DepthWriteMask DepthWriteMask;
		public Comparison DepthComparison;
		public bool IsStencilEnabled;
		public byte StencilReadMask, StencilWriteMask;
		public DepthStencilOperationDescription FrontFace, BackFace;
	}

	/// <summary>
	/// This struct carries only the scissor flag, so Default() returns it cleared and nothing more;
	/// SharpDX's Default() also turns on solid fill, back-face culling and depth clipping, which
	/// this stub has no fields for.
	/// </summary>
	public struct RasterizerStateDescription
	{
		public bool IsScissorEnabled;

		public static RasterizerStateDescription Default() => new RasterizerStateDescription();
	}

	public struct SamplerStateDescription
	{
		public Filter Filter;
		public TextureAddressMode AddressU, AddressV, AddressW;

		/// <summary>
		/// Only the filter and the three address modes are set here; SharpDX's Default() also sets
		/// the LOD range, maximum anisotropy, comparison function and border colour, which this
		/// stub lacks.
		/// </summary>
		public static SamplerStateDescription Default() => new SamplerStateDescription
		{
			Filter = Filter.MinMagMipLinear, AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp
		};
	}
}
