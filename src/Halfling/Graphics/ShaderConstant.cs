using System;
using System.Runtime.CompilerServices;
using Halfling.Geometry;

namespace Halfling.Graphics
{
	/// <summary>
	/// A named constant of a shader. A value set reaches the graphics device at once when the shader is
	/// current, otherwise when the shader next becomes current.
	/// </summary>
	public abstract class ShaderConstant
	{
		internal Matrix _value;
		internal Texture? _texture;
		internal bool _hasValue;

		public Shader Shader { get; }
		public string Name { get; }
		public ShaderConstantType Type { get; }

		protected ShaderConstant(Shader shader, string name, ShaderConstantType type)
		{
			Shader = shader;
			Name = name;
			Type = type;
		}

		public void Set(bool value) => Store(ShaderConstantType.Bool, value);
		public void Set(int value) => Store(ShaderConstantType.Int, value);
		public void Set(float value) => Store(ShaderConstantType.Float, value);
		public void Set(Vector2D value) => Store(ShaderConstantType.Vector2D, value);
		public void Set(Vector3D value) => Store(ShaderConstantType.Vector3D, value);
		public void Set(Vector4D value) => Store(ShaderConstantType.Vector4D, value);
		public void Set(Color value) => Store(ShaderConstantType.Color, value);
		public void Set(in Matrix value) => Store(ShaderConstantType.Matrix, value);

		/// <summary>
		/// Sets the texture sampled; null samples plain white.
		/// </summary>
		public void Set(Texture? value)
		{
			CheckType(ShaderConstantType.Texture);
			_texture = value;
			Apply();
		}

		internal T Get<T>() where T : unmanaged => Unsafe.As<Matrix, T>(ref _value);

		private void Store<T>(ShaderConstantType type, T value) where T : unmanaged
		{
			CheckType(type);
			Unsafe.As<Matrix, T>(ref _value) = value;
			Apply();
		}

		private void CheckType(ShaderConstantType type)
		{
			if (type != Type)
				throw new InvalidOperationException($"Shader constant '{Name}' is of type {Type}, not {type}.");
		}

		private void Apply()
		{
			_hasValue = true;
			var gfx = Shader.GraphicsManager;
			if (gfx.CurrentShader == Shader)
				gfx.ApplyConstant(this);
		}
	}
}
