using System.IO;
using Wavekeeper;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadsThroughTheHostWithItsPatchesAndData()
        {
            Game.Run();
            Assert.Contains("Wavekeeper 0.1.0 loaded (11 patched methods)", Game.LoadLog);
            Assert.Matches(@"\[data\] board [1-9]\d* pieces, rider poses [1-9]\d*, rest bones [1-9]\d*", Game.LoadLog);
            Assert.True(Data.Loaded);
            Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "dalvolin.Wavekeeper.cfg")));
        }
    }
}
