/*
 * Runs the engine once end to end: a Win32 window and graphics manager draw one cleared frame with
 * a white quad, and that frame is read back as a screenshot. A generic font is then measured, and
 * a generated tone is played until it stops. The using declarations dispose these objects in
 * reverse order when Main returns.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Halfling;
using Halfling.Geometry;
using Halfling.Graphics;
using Halfling.Platforms.Win32;

// Starts the Win32 platform, draws and clears one frame, reads it back, measures text and plays a tone.
internal static class Program
{
	private static void Main()
	{
		var platform = new Win32Platform();
		Console.WriteLine("Machine: " + platform.MachineID);
		Console.WriteLine("GPU: " + platform.GetSystemInfo().GpuName);

		using var window = platform.CreateWindow(windowedSize: new IntVector2D(320, 240), caption: "Halfling example");
		using var gfx = platform.CreateGraphicsManager(window);
		// The screenshot is requested before drawing, and its task is only awaited after EndFrame
		// below.
		var shot = gfx.GetEndOfFrameScreenShot();
		window.BeginFrame();
		using (gfx.BeginDraw())
		{
			gfx.Clear(new Color(0.2f, 0.4f, 0.8f), 1f, 0);
			gfx.Draw(new Quad(new Rect(10, 10, 100, 50), new Color(1f, 1f, 1f)));
		}
		window.EndFrame();
		// Pumps window messages until the screenshot task completes.
		while (!shot.IsCompleted)
			Application.DoEvents();
		using (var data = shot.Result)
		{
			// Point (200, 200) lies outside the quad's rect (10 to 110, 10 to 60), so it falls in
			// the cleared area.
			var pixel = data[200, 200, 0];
			Console.WriteLine($"Screenshot: {data.PixelSize.X}x{data.PixelSize.Y}, pixel (200, 200) = R {pixel.R} G {pixel.G} B {pixel.B} A {pixel.A}");
		}

		using var font = gfx.Fonts.CreateGeneric();
		Console.WriteLine($"Line height at 16 px: {font.GetLineHeight(16)}, kerning of 'AV': {font.GetKerningValue(0, 'A', 'V', 16)}");

		using var audio = platform.CreateAudioManager();
		var sound = audio.Sounds.CreateSound(new Halfling.Audio.SoundStream(new MemoryStream(Tone(44100, 0.3f))));
		var instance = audio.Play(sound, null);
		Console.WriteLine($"Playing a {(float)sound.Duration:0.00} s tone on {audio.GetType().Name}");
		// Pumps audio events, which update playing instances, every 20 ms until the tone ends.
		while (!instance.IsStopped)
		{
			audio.HandleEvents();
			Thread.Sleep(20);
		}
		Console.WriteLine("Tone finished");
	}

	/// <summary>
	/// A 16-bit mono WAVE file of a 440 Hz tone.
	/// </summary>
	private static byte[] Tone(int rate, float seconds)
	{
		// With rate 44100 and 0.3 s this gives 13230 samples and 26460 data bytes, so the RIFF
		// size is 36 + 26460 = 26496.
		int samples = (int)(rate * seconds);
		var ms = new MemoryStream();
		var w = new BinaryWriter(ms);
		w.Write("RIFF".ToCharArray());
		w.Write(36 + samples * 2);
		w.Write("WAVEfmt ".ToCharArray());
		w.Write(16);
		w.Write((short)1);
		w.Write((short)1);
		w.Write(rate);
		w.Write(rate * 2);
		w.Write((short)2);
		w.Write((short)16);
		w.Write("data".ToCharArray());
		w.Write(samples * 2);
		for (int i = 0; i < samples; i++)
			w.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 8000));
		return ms.ToArray();
	}
}
