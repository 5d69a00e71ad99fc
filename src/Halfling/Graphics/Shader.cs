using System;
using System.Collections.Generic;
using Halfling.IO;

namespace Halfling.Graphics
{
	/// <summary>
	/// A vertex and pixel shader pair with its constants.
	/// </summary>
	public abstract class Shader : IDisposable
	{
		/// <summary>
		/// What a shader was compiled from: its file (none when compiled from text) and entry points.
		/// </summary>
		public sealed class CreationParameters
		{
			public AbsolutePath? FilePath { get; }
			public string VertexEntryPoint { get; }
			public string PixelEntryPoint { get; }

			public CreationParameters(AbsolutePath? filePath, string vertexEntryPoint, string pixelEntryPoint)
			{
				FilePath = filePath;
				VertexEntryPoint = vertexEntryPoint;
				PixelEntryPoint = pixelEntryPoint;
			}
		}

		public CreationParameters CreateParams { get; }
		public abstract IReadOnlyList<ShaderConstant> Constants { get; }

		internal GraphicsManager GraphicsManager => GetGraphicsManager();

		protected Shader(CreationParameters createParams)
		{
			CreateParams = createParams;
		}

		public abstract ShaderConstant GetConstant(ShaderConstantID id, ShaderConstantType type);
		public abstract bool TryGetConstant(ShaderConstantID id, ShaderConstantType type, out ShaderConstant sc);
		public abstract bool DefinesConstant(ShaderConstantID id, ShaderConstantType type);

		protected abstract GraphicsManager GetGraphicsManager();

		public void Dispose() => Dispose(true);

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
				GetGraphicsManager().Shaders.Remove(this);
		}
	}
}
