/*
 * Tests of the shared fixture's window and the manager on it: start-up state, screenshots,
 * occluding forms, swap-chain resizing, display-mode conversion and full screen. Tests that change
 * the window size set it back afterwards, because later tests in the class see the same window.
 */
using System;
using System.Drawing;
using Color = Halfling.Graphics.Color;
using System.Linq;
using System.Windows.Forms;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Graphics.D3D11;
using Halfling.Windows;
using Halfling.Windows.D3D11;
using SharpDX.Direct3D;
using SharpDX.DXGI;
using Xunit;

namespace Halfling.Tests.Graphics
{
	public class WindowTests : IClassFixture<GraphicsFixture>
	{
		private readonly GraphicsFixture _f;

		public WindowTests(GraphicsFixture f)
		{
			_f = f;
		}

		[Fact]
		public void ManagerStartsOnTheWindow()
		{
			var gfx = _f.Gfx;
			Assert.Equal(FeatureLevel.Level_11_0, _f.Window.Device.FeatureLevel);
			Assert.Equal(new IntVector2D(16384, 16384), gfx.Capabilities.MaxTextureSize);
			Assert.False(gfx.Capabilities.RequiresPow2Textures);
			// Before any test makes a texture, the manager holds exactly one, a single white
			// texel.
			var white = Assert.Single(gfx.Textures);
			Assert.Equal(new byte[] { 255, 255, 255, 255 }, _f.Read(((ID3D11Texture)white).ResourceView.Resource));
			// The manager makes two shaders, and its default shader is the last of them.
			Assert.Equal(new[] { "vert", "vert" }, gfx.Shaders.Select(s => s.CreateParams.VertexEntryPoint));
			Assert.Same(gfx.DefaultShader, gfx.Shaders.Last());
			Assert.Same(_f.Window.BackBuffer, _f.Context.OutputMerger.RenderTargetView.Resource);
			Assert.False(_f.Context.Rasterizer.State.Description.IsScissorEnabled);
			Assert.Equal(120, _f.Context.Rasterizer.Viewport.Height);
		}

		[Fact]
		public async System.Threading.Tasks.Task EndOfFrameScreenShotHasTheClearedColour()
		{
			var shot = _f.Gfx.GetEndOfFrameScreenShot();
			using (_f.Gfx.BeginDraw())
				_f.Gfx.Clear(new Color(1, 0.5f, 0), null, null);
			// The end-of-frame shot stays pending until the window ends a frame.
			Assert.False(shot.IsCompleted);
			_f.Window.BeginFrame();
			_f.Window.EndFrame();
			using var data = await shot;
			Assert.Equal(_f.Window.ClientSize, data.PixelSize);
			Assert.Equal(new IntColor(255, 128, 0, 255), data[5, 5, 0]);
		}

		[Fact]
		public void LastFrameScreenShotShowsTopMostFormsInRed()
		{
			var client = _f.Window.Form.RectangleToScreen(_f.Window.Form.ClientRectangle);
			using var cover = new Form { TopMost = true, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual };
			cover.Bounds = new Rectangle(client.X + 100, client.Y + 80, 100, 100);
			cover.Show();
			// The cover is 100x100 at (100, 80), clipped to the 160x120 client area, which leaves
			// 60x40.
			Assert.Equal(new[] { new Rectangle(100, 80, 60, 40) }, _f.Window.GetOccludedRects());
			using var shot = _f.Gfx.GetLastFrameScreenShot();
			Assert.Equal(_f.Window.ClientSize, shot.PixelSize);
			// (130, 100) is inside the covered area, which the shot marks in red.
			Assert.Equal(new IntColor(255, 0, 0, 255), shot[130, 100, 0]);
		}

		[Fact]
		public void ResizingRebuildsTheSwapChainAndDepthBuffer()
		{
			int events = 0;
			Action count = () => events++;
			_f.Window.SwapChainResizing += count;
			_f.Window.SwapChainResized += count;
			_f.Window.Form.ClientSize = new Size(200, 150);
			_f.Window.SwapChainResizing -= count;
			_f.Window.SwapChainResized -= count;
			var om = _f.Context.OutputMerger;
			// One resizing event and one resized event.
			Assert.Equal(2, events);
			Assert.Equal(200, _f.Window.BackBuffer!.Description.Width);
			Assert.Same(_f.Window.BackBuffer, om.RenderTargetView.Resource);
			Assert.Equal(150, ((SharpDX.Direct3D11.Texture2D)om.DepthStencilView.Resource).Description.Height);
			Assert.Equal(150, _f.Context.Rasterizer.Viewport.Height);
			// The size is set back for the other tests sharing the fixture.
			_f.Window.Form.ClientSize = new Size(160, 120);
		}

		[Theory]
		[InlineData(59940, 1000, 60)]
		[InlineData(144000, 1001, 144)]
		public void DisplayModeRefreshRateIsRounded(int numerator, int denominator, int hz)
		{
			var mode = new ModeDescription(800, 600, new Rational(numerator, denominator), Format.B8G8R8A8_UNorm);
			Assert.Equal(new ScreenMode(800, 600, hz), mode.ToScreenMode());
		}

		[Fact]
		public void FullScreenWindowTakesOnlyAListedMode()
		{
			using (var win = GraphicsFixture.NewWindow(WindowMode.FULLSCREEN, new ScreenMode(1280, 720, 60)))
			{
				Assert.True(win.SwapChain.IsFullScreen);
				Assert.Equal(720, win.BackBuffer!.Description.Height);
			}
			// The same size at 75 Hz is refused with an ArgumentException.
			Assert.Throws<ArgumentException>(() => GraphicsFixture.NewWindow(WindowMode.FULLSCREEN, new ScreenMode(1280, 720, 75)));
		}
	}
}
