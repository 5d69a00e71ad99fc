using System;
using System.IO;
using System.Threading.Tasks;
using Halfling.Geometry;
using Halfling.Graphics.Text;
using Halfling.Graphics.Text.Win32;
using Halfling.Performance;
using Halfling.Windows;

namespace Halfling.Graphics
{
	/// <summary>
	/// Draws to a window. Keeps the render state; a platform subclass applies each change in
	/// <see cref="OnStateChanged"/> and each shader constant change in the OnCurrent…ConstantChanged hooks.
	/// </summary>
	public abstract class GraphicsManager : IDisposable
	{
		private static readonly ShaderConstantID TransformID = ShaderConstantID.Allocate("Transform", ShaderConstantType.Matrix);

		private readonly Window _window;
		private Shader? _shader;
		private Matrix _transform = Matrix.Identity;
		private IntRect? _viewport;
		private IntRect? _clipper;
		private RenderTarget? _renderTarget;
		private TargetBlendMode _targetBlendMode = TargetBlendMode.AlphaBlend;
		private DepthBufferMode _depthBufferMode;
		private StencilBufferMode _stencilBufferMode;
		protected readonly DrawEnder _drawEnder;

		public abstract bool CanRender { get; }
		public abstract TextureFactory Textures { get; }
		public abstract ShaderFactory Shaders { get; }
		public abstract GraphicsCapabilities Capabilities { get; }
		public FontFactory Fonts { get; }

		/// <summary>
		/// The shader drawing uses when <see cref="Shader"/> is null: it multiplies the vertex colour by the
		/// constant <c>Texture</c> (white when unset) and transforms positions by <c>Transform</c>.
		/// </summary>
		public Shader DefaultShader { get; private set; } = null!;

		/// <summary>
		/// The shader drawing uses, or null for <see cref="DefaultShader"/>. A shader that becomes current
		/// gets <see cref="Transform"/> in its matrix constant <c>Transform</c>, if it has one.
		/// </summary>
		public Shader? Shader
		{
			get => _shader;
			set
			{
				_shader = value;
				OnShaderChanged();
			}
		}

		/// <summary>
		/// The matrix given to the current shader's <c>Transform</c> constant.
		/// </summary>
		public Matrix Transform
		{
			get => _transform;
			set
			{
				_transform = value;
				SetTransformConstant();
			}
		}

		/// <summary>
		/// The part of the render target drawn to, or null for all of it.
		/// </summary>
		public IntRect? Viewport
		{
			get => _viewport;
			set
			{
				_viewport = value;
				OnStateChanged(RenderStateProperty.Viewport);
			}
		}

		/// <summary>
		/// The part of the viewport that drawing may change, relative to the viewport, or null for all of it.
		/// </summary>
		public IntRect? Clipper
		{
			get => _clipper;
			set
			{
				_clipper = value;
				OnStateChanged(RenderStateProperty.Scissor);
			}
		}

		/// <summary>
		/// The surface drawn to, or null for the window.
		/// </summary>
		public RenderTarget? RenderTarget
		{
			get => _renderTarget;
			set
			{
				_renderTarget = value;
				OnStateChanged(RenderStateProperty.RenderTarget);
			}
		}

		public TargetBlendMode TargetBlendMode
		{
			get => _targetBlendMode;
			set
			{
				_targetBlendMode = value;
				OnStateChanged(RenderStateProperty.TargetBlendMode);
			}
		}

		public DepthBufferMode DepthBufferMode
		{
			get => _depthBufferMode;
			set
			{
				_depthBufferMode = value;
				OnStateChanged(RenderStateProperty.DepthBufferMode);
			}
		}

		public StencilBufferMode StencilBufferMode
		{
			get => _stencilBufferMode;
			set
			{
				_stencilBufferMode = value;
				OnStateChanged(RenderStateProperty.StencilBufferMode);
			}
		}

		/// <summary>
		/// The size of the render target, or of the window's client area when drawing to the window.
		/// </summary>
		public IntVector2D CurrentRenderSize => _renderTarget?.Size ?? _window.ClientSize;

		/// <summary>
		/// The size of the viewport, or <see cref="CurrentRenderSize"/> when there is none.
		/// </summary>
		public IntVector2D CurrentViewportSize => _viewport?.Size ?? CurrentRenderSize;

		internal Shader? CurrentShader => _shader ?? DefaultShader;

		protected GraphicsManager(Window window)
		{
			_window = window;
			_drawEnder = new DrawEnder(this);
			Fonts = new Win32FontFactory(this);
		}

		public void Dispose()
		{
			foreach (var font in Fonts)
				font.Dispose();
			Dispose(true);
		}

		protected abstract void Dispose(bool disposing);

		/// <summary>
		/// Compiles the default shader shipped with the engine and, unless another shader is set, makes it current.
		/// </summary>
		protected void InitDefaultShader()
		{
			using (var stream = typeof(GraphicsManager).Assembly.GetManifestResourceStream("Halfling.Graphics.DefaultShader.hlsl")!)
			using (var bytes = new MemoryStream())
			{
				stream.CopyTo(bytes);
				DefaultShader = Shaders.Create(bytes.ToArray(), "vert", "pix");
			}
			if (_shader is null)
				OnShaderChanged();
		}

		/// <summary>
		/// Starts drawing; dispose the result (or call <see cref="EndDraw"/>) to end it.
		/// </summary>
		public abstract DrawEnder BeginDraw();
		public abstract void EndDraw();

		public abstract void Draw<T>(in T primitive) where T : unmanaged;
		public abstract void Draw<T>(GraphicsArray<T> array, int start, int count) where T : unmanaged;

		/// <summary>
		/// Draws primitives whose vertices are spread over several arrays, one vertex buffer slot each.
		/// </summary>
		public abstract void DrawInterleaved<T1, T2>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, int start, int count)
			where T1 : unmanaged where T2 : unmanaged;
		public abstract void DrawInterleaved<T1, T2, T3>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3,
		                                                 int start, int count)
			where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged;
		public abstract void DrawInterleaved<T1, T2, T3, T4>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3,
		                                                     GraphicsArray<T4> array4, int start, int count)
			where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged;
		public abstract void DrawInterleaved<T1, T2, T3, T4, T5>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3,
		                                                         GraphicsArray<T4> array4, GraphicsArray<T5> array5, int start, int count)
			where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged;
		public abstract void DrawInterleaved<T1, T2, T3, T4, T5, T6>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3,
		                                                             GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6,
		                                                             int start, int count)
			where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged;
		public abstract void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3,
		                                                                 GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6,
		                                                                 GraphicsArray<T7> array7, int start, int count)
			where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged
			where T7 : unmanaged;
		public abstract void DrawInterleaved<T1, T2, T3, T4, T5, T6, T7, T8>(GraphicsArray<T1> array1, GraphicsArray<T2> array2, GraphicsArray<T3> array3,
		                                                                     GraphicsArray<T4> array4, GraphicsArray<T5> array5, GraphicsArray<T6> array6,
		                                                                     GraphicsArray<T7> array7, GraphicsArray<T8> array8, int start, int count)
			where T1 : unmanaged where T2 : unmanaged where T3 : unmanaged where T4 : unmanaged where T5 : unmanaged where T6 : unmanaged
			where T7 : unmanaged where T8 : unmanaged;

		/// <summary>
		/// Clears the colour, depth and/or stencil (those not null) of the viewport's clipped area.
		/// </summary>
		public abstract void Clear(Color? color, float? depth, byte? stencil);

		public abstract RenderTarget CreateRenderTarget(IntVector2D size);
		public abstract GraphicsArray<T> CreateGraphicsArray<T>(int size, PerformanceMode perfMode) where T : unmanaged;
		public abstract GraphicsArray<T> CreateGraphicsArray<T>(T[]? initData, PerformanceMode perfMode) where T : unmanaged;

		/// <summary>
		/// The last presented frame, as shown on screen.
		/// </summary>
		public abstract TextureData GetLastFrameScreenShot();

		/// <summary>
		/// The frame being drawn, captured when it ends.
		/// </summary>
		public abstract Task<TextureData> GetEndOfFrameScreenShot();

		public abstract void CopyBackBufferTo(RenderTarget target, IntRect sourceRect, IntVector2D destLoc, bool copyRgba = true,
		                                      bool copyDepthStencil = true);

		public abstract string GetDebugText();

		protected abstract void OnStateChanged(RenderStateProperty changedProperty);

		protected abstract void OnCurrentBoolConstantChanged(ShaderConstant curConstant, bool value);
		protected abstract void OnCurrentIntConstantChanged(ShaderConstant curConstant, int value);
		protected abstract void OnCurrentFloatConstantChanged(ShaderConstant curConstant, float value);
		protected abstract void OnCurrentVector2DConstantChanged(ShaderConstant curConstant, Vector2D value);
		protected abstract void OnCurrentVector3DConstantChanged(ShaderConstant curConstant, Vector3D value);
		protected abstract void OnCurrentVector4DConstantChanged(ShaderConstant curConstant, Vector4D value);
		protected abstract void OnCurrentColorConstantChanged(ShaderConstant curConstant, Color value);
		protected abstract unsafe void OnCurrentMatrixConstantChanged(ShaderConstant curConstant, Matrix* value);

		/// <param name="value">The texture, or null for plain white.</param>
		protected abstract void OnCurrentTextureConstantChanged(ShaderConstant curConstant, Texture? value);

		/// <summary>
		/// Passes a constant's value of the current shader to the hook of its type.
		/// </summary>
		internal unsafe void ApplyConstant(ShaderConstant constant)
		{
			switch (constant.Type)
			{
				case ShaderConstantType.Bool:
					OnCurrentBoolConstantChanged(constant, constant.Get<bool>());
					break;
				case ShaderConstantType.Int:
					OnCurrentIntConstantChanged(constant, constant.Get<int>());
					break;
				case ShaderConstantType.Float:
					OnCurrentFloatConstantChanged(constant, constant.Get<float>());
					break;
				case ShaderConstantType.Vector2D:
					OnCurrentVector2DConstantChanged(constant, constant.Get<Vector2D>());
					break;
				case ShaderConstantType.Vector3D:
					OnCurrentVector3DConstantChanged(constant, constant.Get<Vector3D>());
					break;
				case ShaderConstantType.Vector4D:
					OnCurrentVector4DConstantChanged(constant, constant.Get<Vector4D>());
					break;
				case ShaderConstantType.Color:
					OnCurrentColorConstantChanged(constant, constant.Get<Color>());
					break;
				case ShaderConstantType.Matrix:
					fixed (Matrix* value = &constant._value)
						OnCurrentMatrixConstantChanged(constant, value);
					break;
				case ShaderConstantType.Texture:
					OnCurrentTextureConstantChanged(constant, constant._texture);
					break;
			}
		}

		/// <summary>
		/// Makes the current shader current on the device, then gives it the transform, its textures
		/// (white when unset) and the other constant values set so far.
		/// </summary>
		private void OnShaderChanged()
		{
			OnStateChanged(RenderStateProperty.Shader);
			var shader = CurrentShader!;
			if (shader.TryGetConstant(TransformID, ShaderConstantType.Matrix, out var transform))
			{
				transform._value = _transform;
				transform._hasValue = true;
			}
			var constants = shader.Constants;
			for (int i = 0; i < constants.Count; i++)
			{
				if (constants[i]._hasValue || constants[i].Type == ShaderConstantType.Texture)
					ApplyConstant(constants[i]);
			}
		}

		private void SetTransformConstant()
		{
			if (CurrentShader?.TryGetConstant(TransformID, ShaderConstantType.Matrix, out var transform) == true)
				transform.Set(in _transform);
		}
	}
}
