/*
 * Creates, places and shows a WinForms form in the constructor, then keeps it responsive by
 * running Application.DoEvents at each BeginFrame and EndFrame. ClientSize and IsMinimized read
 * the form live, GetOccludedRects reports overlap by other top-most forms, and disposing disposes
 * the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Halfling.Geometry;

namespace Halfling.Windows.Win32
{
	/// <summary>
	/// A window backed by a WinForms form; pumps the form's messages at the start and end of each frame.
	/// </summary>
	public abstract class Win32BaseWindow : Window
	{
		private static readonly Size DefaultClientSize = new Size(800, 600);

		public Form Form { get; }
		public override IntVector2D ClientSize => new IntVector2D(Form.ClientSize.Width, Form.ClientSize.Height);
		public override bool IsMinimized => Form.WindowState == FormWindowState.Minimized;

		[DllImport("user32.dll")]
		private static extern bool SetProcessDPIAware();

		protected Win32BaseWindow(WindowMode windowMode, IntVector2D windowedLocation, IntVector2D windowedSize, bool maximized,
		                          int monitorIndex, string caption, string? iconFile, bool ignoreDisplayDpi)
		{
			// Called before any form exists, so that Windows does not scale this process's
			// windows; it only runs on NT-family systems.
			if (ignoreDisplayDpi && Environment.OSVersion.Platform == PlatformID.Win32NT)
				SetProcessDPIAware();
			// An out-of-range monitorIndex throws here.
			var screen = Screen.AllScreens[monitorIndex].Bounds;
			Form = new Form
			{
				Text = caption,
				StartPosition = FormStartPosition.Manual,
				ClientSize = windowedSize == default ? DefaultClientSize : new Size(windowedSize.X, windowedSize.Y)
			};
			// A default location centres the whole form, borders included, on the monitor: a
			// 1000x700 form on a 1920x1080 monitor at 0,0 lands at 460,190. Otherwise the location
			// is taken relative to the monitor's top-left corner.
			Form.Location = windowedLocation == default
				? new Point(screen.X + (screen.Width - Form.Width) / 2, screen.Y + (screen.Height - Form.Height) / 2)
				: new Point(screen.X + windowedLocation.X, screen.Y + windowedLocation.Y);
			if (iconFile != null)
				Form.Icon = new Icon(iconFile);
			// Borderless and fullscreen are handled alike, both covering the monitor's bounds;
			// maximized only applies in windowed mode.
			if (windowMode != WindowMode.WINDOWED)
			{
				Form.FormBorderStyle = FormBorderStyle.None;
				Form.Bounds = screen;
			}
			else if (maximized)
			{
				Form.WindowState = FormWindowState.Maximized;
			}
			Form.Show();
			Application.DoEvents();
		}

		public override void BeginFrame() => Application.DoEvents();

		public override void EndFrame() => Application.DoEvents();

		/// <summary>
		/// Returns the parts of the client area (in client coordinates) covered by this application's top-most forms.
		/// </summary>
		public List<Rectangle> GetOccludedRects()
		{
			var client = Form.RectangleToScreen(Form.ClientRectangle);
			var ret = new List<Rectangle>();
			foreach (Form other in Application.OpenForms)
			{
				// A form that is itself top-most never reports anything as occluded.
				if (other != Form && other.Visible && other.TopMost && !Form.TopMost)
				{
					var rect = Rectangle.Intersect(client, other.Bounds);
					if (!rect.IsEmpty)
					{
						// Converts from screen to client coordinates.
						rect.Offset(-client.X, -client.Y);
						ret.Add(rect);
					}
				}
			}
			return ret;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Form.Dispose();
		}
	}
}
