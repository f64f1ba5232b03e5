/*
 * Checks that loading through the host patches the game, reads the board data and writes a config
 * file. It also checks that a board file that is missing or will not parse is logged with its
 * reason, while the data loaded earlier stays as it was. Game.Run comes first in each test, so the
 * log and Data already hold the loaded state.
 */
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
            // Each count must start with a digit from 1 to 9, so an empty table fails.
            Assert.Matches(@"\[data\] board [1-9]\d* pieces, rider poses [1-9]\d*, rest bones [1-9]\d*", Game.LoadLog);
            Assert.True(Data.Loaded);
            Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, "dalvolin.Wavekeeper.cfg")));
        }

        [Fact]
        public void AMissingOrBrokenBoardFileIsLoggedWithItsReason()
        {
            Game.Run();
            string dir = Directory.CreateTempSubdirectory("wk").FullName;
            // Taken before the failing loads, to show a failed read keeps the pieces already
            // loaded.
            int n = Data.Pieces.Count;
            try
            {
                // The empty directory has no board.json, so this load fails on the missing file;
                // Game.Out returns what the call logged.
                string log = Game.Out(() => Data.Load(dir));
                // The array lacks a comma, so the second load fails while parsing instead.
                File.WriteAllText(Path.Combine(dir, "board.json"), "{\"pieces\": [1 2]}");
                log += Game.Out(() => Data.Load(dir));
                Assert.Matches(@"\[Error *: Wavekeeper\] \[data\] could not read the board files next to the dll: .*board\.json", log);
                Assert.Contains("[data] could not read the board files next to the dll: expected ',' or ']' at", log);
                // Neither load may print the success summary.
                Assert.DoesNotContain("[data] board ", log);
                Assert.Equal(n, Data.Pieces.Count);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}
