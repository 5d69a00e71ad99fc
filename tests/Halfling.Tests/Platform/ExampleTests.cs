/*
 * Runs the Example.exe next to the test assembly under mono and checks its exit code and three
 * lines of its standard output.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Halfling.Tests.Platform
{
	public class ExampleTests
	{
		[Fact]
		public void TheReadmeExampleRuns()
		{
			string exe = Path.Combine(Path.GetDirectoryName(typeof(ExampleTests).Assembly.Location), "Example.exe");
			var start = new ProcessStartInfo("mono", "\"" + exe + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true
			};
			using var process = Process.Start(start);
			// Standard error is drained asynchronously, so the child does not block on a full pipe
			// while standard output is being read to its end.
			process.ErrorDataReceived += (s, e) => { };
			process.BeginErrorReadLine();
			string output = process.StandardOutput.ReadToEnd();
			// The test allows the child 60 seconds to exit.
			Assert.True(process.WaitForExit(60000));
			Assert.Equal(0, process.ExitCode);
			Assert.Contains("Screenshot: 320x240, pixel (200, 200) = R 51 G 102 B 204 A 255", output);
			Assert.Contains("Line height at 16 px: ", output);
			Assert.Contains("Tone finished", output);
		}
	}
}
