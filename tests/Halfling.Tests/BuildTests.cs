using Xunit;

namespace Halfling.Tests
{
	public class BuildTests
	{
		[Fact]
		public void AssemblyLoads()
		{
			Assert.Equal("Halfling", typeof(Halfling.Audio.XA2.AudioUnavailableException).Assembly.GetName().Name);
		}
	}
}
