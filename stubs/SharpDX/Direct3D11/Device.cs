// Stands in for the device, resources, views, states and shaders of the Windows-only SharpDX.Direct3D11 assembly
// (d3d11.dll): resources hold process memory, one block per subresource (subresource = mip + slice * mipLevels);
// UnmapSubresource refuses a write that ran past the end of one.
using System;
using System.Linq;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.DXGI;

namespace SharpDX.Direct3D11
{
	internal static class Errors
	{
		// SharpDXException(Result, string) looks the code up with a Windows-only call; a full descriptor does not.
		public static SharpDXException InvalidArg(string message) => new SharpDXException(new ResultDescriptor(Result.InvalidArg.Result, "General", "E_INVALIDARG", "InvalidArg", message));
	}

	public class Device : ComObject
	{
		public FeatureLevel FeatureLevel => FeatureLevel.Level_11_0;
		public DeviceContext ImmediateContext { get; } = new DeviceContext();

		/// <summary>
		/// Adapter and flags are ignored and creation cannot fail here, unlike Direct3D 11, where
		/// device creation can fail; FeatureLevel above is fixed at 11_0 whatever is asked.
		/// </summary>
		public Device(Adapter adapter, DeviceCreationFlags flags)
		{
		}

		/// <summary>
		/// The format is ignored: 1, 2, 4 and 8 samples report one quality level and any other
		/// count reports none, whereas the library returns what the driver supports for that format
		/// and count.
		/// </summary>
		public int CheckMultisampleQualityLevels(Format format, int sampleCount) => sampleCount == 1 || sampleCount == 2 || sampleCount == 4 || sampleCount == 8 ? 1 : 0;
	}

	public abstract class Resource : ComObject
	{
		// Bytes of a fixed pattern after each subresource; a write through a map that runs past the end changes them.
		private const int Guard = 1024;
		private IntPtr[] _memory = new IntPtr[0];
		private int[] _pitch, _rows;
		private int _elementBytes, _blockSize;
		private readonly bool _swapChainOwned;

		protected Resource(bool swapChainOwned = false)
		{
			_swapChainOwned = swapChainOwned;
		}

		internal int SubresourceCount => _memory.Length;

		internal DataBox GetBox(int subresource) => new DataBox(_memory[subresource], _pitch[subresource], _pitch[subresource] * _rows[subresource]);

		internal static int ElementBytes(Format format, out int blockSize)
		{
			blockSize = format == Format.BC1_UNorm || format == Format.BC3_UNorm ? 4 : 1;
			switch (format)
			{
				case Format.Unknown: return 1;
				case Format.R16_UInt: return 2;
				case Format.BC1_UNorm: case Format.R32G32_Float: return 8;
				case Format.R32G32B32_Float: return 12;
				case Format.BC3_UNorm: case Format.R32G32B32A32_Float: return 16;
				default: return 4;
			}
		}

		// Allocates zeroed memory for each subresource; size gives its width and height in texels (bytes for buffers).
		protected void Allocate(Format format, int count, Func<int, (int Width, int Height)> size)
		{
			_elementBytes = ElementBytes(format, out _blockSize);
			_memory = new IntPtr[count];
			_pitch = new int[count];
			_rows = new int[count];
			for (int i = 0; i < count; i++)
			{
				var (w, h) = size(i);
				_pitch[i] = (w + _blockSize - 1) / _blockSize * _elementBytes;
				_rows[i] = (h + _blockSize - 1) / _blockSize;
				_memory[i] = Utilities.AllocateMemory(_pitch[i] * _rows[i] + Guard);
				Utilities.ClearMemory(_memory[i], 0, _pitch[i] * _rows[i]);
				Utilities.ClearMemory(_memory[i] + _pitch[i] * _rows[i], 0xCD, Guard);
			}
		}

		// The byte column, row, row length and row count a region covers in a subresource, clipped to it.
		private (int X, int Y, int Bytes, int Rows) Span(int subresource, ResourceRegion? region, int x = 0, int y = 0)
		{
			int b = _blockSize;
			var r = region ?? new ResourceRegion(x, y, 0, x + _pitch[subresource] / _elementBytes * b, y + _rows[subresource] * b, 1);
			int bx = r.Left / b * _elementBytes, by = r.Top / b;
			return (bx, by, Math.Min(_pitch[subresource] - bx, (r.Right - r.Left + b - 1) / b * _elementBytes),
			        Math.Min(_rows[subresource] - by, (r.Bottom - r.Top + b - 1) / b));
		}

		private static void CopyRows(IntPtr source, int sourcePitch, IntPtr dest, int destPitch, int rowBytes, int rows)
		{
			for (int i = 0; i < rows && rowBytes > 0; i++)
				Utilities.CopyMemory(dest + i * destPitch, source + i * sourcePitch, rowBytes);
		}

		internal void Write(int subresource, IntPtr source, int sourcePitch, ResourceRegion? region)
		{
			var s = Span(subresource, region);
			CopyRows(source, sourcePitch == 0 ? s.Bytes : sourcePitch, _memory[subresource] + s.Y * _pitch[subresource] + s.X, _pitch[subresource], s.Bytes, s.Rows);
		}

		internal static void Copy(Resource source, int sourceSubresource, ResourceRegion? sourceRegion, Resource dest, int destSubresource, int destX, int destY)
		{
			var s = source.Span(sourceSubresource, sourceRegion);
			var d = dest.Span(destSubresource, null, destX, destY);
			CopyRows(source._memory[sourceSubresource] + s.Y * source._pitch[sourceSubresource] + s.X, source._pitch[sourceSubresource],
			         dest._memory[destSubresource] + d.Y * dest._pitch[destSubresource] + d.X, dest._pitch[destSubresource],
			         Math.Min(s.Bytes, d.Bytes), Math.Min(s.Rows, d.Rows));
		}

		internal void CheckGuard(int subresource)
		{
			var guard = new byte[Guard];
			Utilities.Read(_memory[subresource] + _pitch[subresource] * _rows[subresource], guard, 0, Guard);
			if (guard.Any(b => b != 0xCD))
				throw new InvalidOperationException("A write through a map ran past the end of the subresource.");
		}

		internal byte[] Read(int subresource, out int pitch, out int rows)
		{
			pitch = _pitch[subresource];
			rows = _rows[subresource];
			var bytes = new byte[pitch * rows];
			Utilities.Read(_memory[subresource], bytes, 0, bytes.Length);
			return bytes;
		}

		internal void Write(int subresource, byte[] data, int pitch, int rows)
		{
			Utilities.Pin(data, p => CopyRows(p, pitch, _memory[subresource], _pitch[subresource], Math.Min(pitch, _pitch[subresource]), Math.Min(rows, _rows[subresource])));
		}

		internal void FreeMemory()
		{
			foreach (var memory in _memory)
				Utilities.FreeMemory(memory);
			_memory = new IntPtr[0];
		}

		protected override void Dispose(bool disposing)
		{
			if (!_swapChainOwned)
				FreeMemory();
			base.Dispose(disposing);
		}
	}

	public class Buffer : Resource
	{
		public BufferDescription Description { get; }

		public Buffer(Device device, BufferDescription description) : this(device, IntPtr.Zero, description)
		{
		}

		/// <summary>
		/// This accepts a zero SizeInBytes and a constant buffer size that is not a multiple of 16,
		/// though Direct3D 11 rejects both with E_INVALIDARG.
		/// </summary>
		public Buffer(Device device, IntPtr dataPointer, BufferDescription description)
		{
			Description = description;
			Allocate(Format.Unknown, 1, _ => (description.SizeInBytes, 1));
			if (dataPointer != IntPtr.Zero)
				Write(0, dataPointer, 0, null);
		}

		public Buffer(Device device, int sizeInBytes, ResourceUsage usage, BindFlags bindFlags, CpuAccessFlags accessFlags, ResourceOptionFlags optionFlags, int structureByteStride)
			: this(device, new BufferDescription(sizeInBytes, usage, bindFlags, accessFlags, optionFlags, structureByteStride))
		{
		}

		public static Buffer Create<T>(Device device, T[] data, BufferDescription description) where T : struct
		{
			var buffer = new Buffer(device, description);
			var bytes = Math.Min(description.SizeInBytes, Utilities.SizeOf<T>() * data.Length);
			Utilities.Pin(data, p => buffer.Write(0, p, 0, new ResourceRegion(0, 0, 0, bytes, 1, 1)));
			return buffer;
		}
	}

	public class Texture2D : Resource
	{
		public Texture2DDescription Description { get; }

		public Texture2D(Device device, Texture2DDescription description) : this(description, false)
		{
		}

		public Texture2D(Device device, Texture2DDescription description, params DataBox[] data) : this(description, false)
		{
			for (int i = 0; i < Math.Min(data.Length, SubresourceCount); i++)
				if (data[i].DataPointer != IntPtr.Zero)
					Write(i, data[i].DataPointer, data[i].RowPitch, null);
		}

		internal Texture2D(Texture2DDescription description, bool swapChainOwned) : base(swapChainOwned)
		{
			if (description.MipLevels == 0)
				description.MipLevels = (int)Math.Floor(Math.Log(Math.Max(description.Width, description.Height), 2)) + 1;
			Description = description;
			Allocate(description.Format, description.MipLevels * description.ArraySize,
			         i => (Math.Max(1, description.Width >> (i % description.MipLevels)), Math.Max(1, description.Height >> (i % description.MipLevels))));
		}

		public override T QueryInterface<T>() => this as T ?? (T)(object)new Surface(this);
	}

	public abstract class ResourceView : ComObject
	{
		public Resource Resource { get; }

		protected ResourceView(Resource resource)
		{
			Resource = resource;
		}
	}

	public class ShaderResourceView : ResourceView
	{
		public ShaderResourceView(Device device, Resource resource) : base(resource)
		{
		}
	}

	public class RenderTargetView : ResourceView
	{
		public RenderTargetView(Device device, Resource resource) : base(resource)
		{
		}
	}

	public class DepthStencilView : ResourceView
	{
		public DepthStencilView(Device device, Resource resource) : base(resource)
		{
		}
	}

	public class BlendState : ComObject
	{
		public BlendStateDescription Description { get; }

		public BlendState(Device device, BlendStateDescription description)
		{
			description.RenderTarget = (RenderTargetBlendDescription[])description.RenderTarget?.Clone();
			Description = description;
		}
	}

	public class DepthStencilState : ComObject
	{
		public DepthStencilStateDescription Description { get; }

		public DepthStencilState(Device device, DepthStencilStateDescription description)
		{
			Description = description;
		}
	}

	public class RasterizerState : ComObject
	{
		public RasterizerStateDescription Description { get; }

		public RasterizerState(Device device, RasterizerStateDescription description)
		{
			Description = description;
		}
	}

	public class SamplerState : ComObject
	{
		public SamplerStateDescription Description { get; }

		public SamplerState(Device device, SamplerStateDescription description)
		{
			Description = description;
		}
	}

	public class ClassLinkage : ComObject
	{
	}

	public class VertexShader : ComObject
	{
		public string EntryPoint { get; }

		public VertexShader(Device device, byte[] shaderBytecode, ClassLinkage linkage = null)
		{
			EntryPoint = ShaderBytecode.EntryPointOf(shaderBytecode, "vs_");
		}
	}

	public class PixelShader : ComObject
	{
		public string EntryPoint { get; }

		public PixelShader(Device device, byte[] shaderBytecode, ClassLinkage linkage = null)
		{
			EntryPoint = ShaderBytecode.EntryPointOf(shaderBytecode, "ps_");
		}
	}

	public class InputLayout : ComObject
	{
		public InputElement[] Elements { get; }

		// Every vertex shader input that is not a system value needs an element with its semantic.
		public InputLayout(Device device, byte[] shaderBytecode, InputElement[] elements)
		{
			using (var reflection = new ShaderReflection(shaderBytecode))
			{
				for (int i = 0; i < reflection.Description.InputParameters; i++)
				{
					var p = reflection.GetInputParameterDescription(i);
					if (p.SystemValueType == SystemValueType.Undefined
					 && !elements.Any(e => string.Equals(e.SemanticName, p.SemanticName, StringComparison.OrdinalIgnoreCase) && e.SemanticIndex == p.SemanticIndex))
						throw Errors.InvalidArg($"The input layout has no element for the vertex shader input {p.SemanticName}{p.SemanticIndex}.");
				}
			}
			Elements = elements;
		}
	}
}
