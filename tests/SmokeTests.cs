using Xunit;

namespace UngodlyDNOResearch.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Boots()
        {
            Booted.NewGame();
            Assert.Contains(Booted.Run("show"), l => l.Contains("Sharpened Blades"));
        }
    }
}
