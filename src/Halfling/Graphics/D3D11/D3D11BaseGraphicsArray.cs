/*
 * Keeps every primitive in a CPU-side array and tracks one half-open dirty range that grows to
 * cover all writes since the last upload. UpdateDirtyData pins the array and passes that range to
 * the subclass's Upload, which chooses how to copy it into the vertex buffer, then resets the
 * range. The array registers with the graphics manager, and Dispose undoes that registration.
 */
using System;
using System.Runtime.CompilerServices;
using Halfling.Performance;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;

namespace Halfling.Graphics.D3D11
{
	/// <summary>
	/// A graphics array kept in a CPU copy and a vertex buffer; written primitives are uploaded before the array is drawn.
	/// </summary>
	internal abstract unsafe class D3D11BaseGraphicsArray<T> : GraphicsArray<T> where T : unmanaged
	{
		protected readonly D3D11GraphicsManager _gfx;
		private readonly T[] _data;
		/// <summary>
		/// A start of int.MaxValue with an end of 0 marks the range as empty, so Math.Min and
		/// Math.Max adopt the first write's bounds.
		/// </summary>
		private int _dirtyStart = int.MaxValue;
		private int _dirtyEnd;
		private WeakReference<IDisposable>? _ownerRef;
		internal Buffer _vertices;

		protected D3D11BaseGraphicsArray(D3D11GraphicsManager gfx, int size, T[]? initData, PerformanceMode perfMode, ResourceUsage usage)
			: base(size, perfMode)
		{
			_gfx = gfx;
			_data = new T[size];
			// Shorter initial data leaves the rest at default; the buffer below is created from
			// this copy, so no upload is pending.
			initData?.CopyTo(_data, 0);
			var cpuAccess = usage == ResourceUsage.Dynamic ? CpuAccessFlags.Write : CpuAccessFlags.None;
			_vertices = Buffer.Create(gfx.Device, _data, new BufferDescription(size * sizeof(T), usage, BindFlags.VertexBuffer, cpuAccess,
			                                                                   ResourceOptionFlags.None, 0));
			gfx.AddOwnedDisposable(this, out _ownerRef);
		}

		public override T this[int index]
		{
			get => _data[index];
			set
			{
				_data[index] = value;
				MarkDirty(index, index + 1);
			}
		}

		public override void SetData(T[] data, int start)
		{
			Array.Copy(data, 0, _data, start, data.Length);
			MarkDirty(start, start + data.Length);
		}

		protected virtual void MarkDirty(int start, int end)
		{
			// Writes to [3] and then [7] give the range 3 to 8, which also uploads the untouched
			// elements 4 to 6.
			_dirtyStart = Math.Min(_dirtyStart, start);
			_dirtyEnd = Math.Max(_dirtyEnd, end);
		}

		/// <summary>
		/// Uploads the primitives written since the last upload.
		/// </summary>
		internal void UpdateDirtyData()
		{
			if (_dirtyEnd > _dirtyStart)
			{
				fixed (T* data = _data)
				{
					Upload((IntPtr)data, _dirtyStart, _dirtyEnd);
				}
				_dirtyStart = int.MaxValue;
				_dirtyEnd = 0;
			}
		}

		/// <summary>
		/// Uploads at least the primitives from <paramref name="start"/> to <paramref name="end"/> of <paramref name="data"/>.
		/// </summary>
		protected abstract void Upload(IntPtr data, int start, int end);

		protected void UploadMapped(MapMode mode, IntPtr data, int start, int end)
		{
			var box = _gfx.Context.MapSubresource(_vertices, 0, mode, MapFlags.None);
			// Elements land at the same offsets in the mapped memory as in the CPU array.
			Unsafe.CopyBlock((T*)box.DataPointer + start, (T*)data + start, (uint)((end - start) * sizeof(T)));
			_gfx.Context.UnmapSubresource(_vertices, 0);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _ownerRef is not null)
			{
				_gfx.RemoveOwnedDisposable(ref _ownerRef);
				_vertices.Dispose();
			}
		}
	}
}
