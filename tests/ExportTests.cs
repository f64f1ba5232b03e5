/*
 * Tests the F8 export: with the detailed-log setting on, F8 writes parts.json and one PNG per
 * texture into a folder under the config path. The tests read that output back and compare it with
 * the game's meshes and materials. The setting, the local player and the folder are shared state,
 * so each is reset in a finally block.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using StbImageSharp;
using UnityEngine;
using Wavekeeper;
using Xunit;

namespace Tests
{
    public class ExportTests
    {
        static readonly string Dir = Path.Combine(BepInEx.Paths.ConfigPath, "Wavekeeper_parts");

        /// <summary>
        /// Deletes recursively, so each test leaves no output behind.
        /// </summary>
        static void Clean() { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }

        // F8 with the setting on; the log.
        static string Export()
        {
            Plugin.DetailedLog.Value = true;
            try { return Game.Run("press F8"); }
            finally { Plugin.DetailedLog.Value = false; }
        }

        [Fact]
        public void F8WritesThePartsAndTheirTexturesAsPng()
        {
            Game.Reset();
            try
            {
                Assert.Contains("[export] saved ", Export());
                var parts = JsonDocument.Parse(File.ReadAllText(Path.Combine(Dir, "parts.json"))).RootElement.GetProperty("parts")
                    .EnumerateArray().ToList();
                // Sorted paths for one prefab. Duplicates are kept, so both oars appear.
                string[] Paths(string prefab) => parts.Where(p => p.GetProperty("prefab").GetString() == prefab)
                    .Select(p => p.GetProperty("path").GetString()).OrderBy(s => s, System.StringComparer.Ordinal).ToArray();
                // The raft without its lower LOD; the locked karve hull by submesh; the skinned banner.
                Assert.Equal(new[] { "ship/ladder", "ship/visual/Sail", "ship/visual/hull", "ship/visual/mast" }, Paths("Raft"));
                Assert.Equal(new[] { "ship/hull#0", "ship/hull#1", "ship/oar", "ship/oar" }, Paths("Karve"));
                Assert.Equal(new[] { "cloth" }, Paths("piece_banner01"));
                // Vertices in the prefab's space (the mast stands 1.7 m up); each submesh with its own material.
                JsonElement Part(string path) => parts.First(p => p.GetProperty("path").GetString() == path);
                // v is a flat float list, so this maximum covers every coordinate of the mast.
                Assert.Equal(3.2f, Part("ship/visual/mast").GetProperty("v").EnumerateArray().Max(x => x.GetSingle()), 3);
                Assert.Equal("karve_trim.png", Part("ship/hull#1").GetProperty("tex").GetString());
                foreach (var p in parts)
                {
                    int n = p.GetProperty("v").GetArrayLength(), tn = p.GetProperty("t").GetArrayLength();
                    Assert.True(n > 0 && n % 3 == 0 && tn > 0 && tn % 3 == 0);
                    // v holds xyz triples, t holds index triples and uv holds two floats per
                    // vertex. For example, 12 v floats mean 4 vertices and 8 uv floats.
                    Assert.Equal(n / 3 * 2, p.GetProperty("uv").GetArrayLength());
                    Assert.True(p.GetProperty("t").EnumerateArray().All(i => i.GetInt32() < n / 3));
                    string tex = p.GetProperty("tex").GetString();
                    // Maps each exported texture file name back to its material.
                    Material m = GameParts.ByTexture[tex];
                    Assert.Equal(m.name, p.GetProperty("mat").GetString());
                    Assert.Equal(new[] { m.color.r, m.color.g, m.color.b, m.color.a },
                        p.GetProperty("color").EnumerateArray().Select(c => c.GetSingle()));
                    var png = ImageResult.FromMemory(File.ReadAllBytes(Path.Combine(Dir, "textures", tex)), ColorComponents.RedGreenBlueAlpha);
                    // Exported textures are at most 1024 pixels on a side.
                    Assert.True(png.Width <= 1024 && png.Height <= 1024);
                    Color32 want = ((Texture2D)m.mainTexture).GetPixel(0, 0);
                    byte[] w = { want.r, want.g, want.b, want.a };
                    // Every RGBA byte must equal the source texture's pixel (0,0), so the check
                    // passes only for an export that is uniform in that colour.
                    Assert.False(png.Data.Where((b, i) => b != w[i % 4]).Any(), tex);
                    if (tex == "karve_hull.png") Assert.Equal((1024, 1024), (png.Width, png.Height));
                }
            }
            finally { Clean(); }
        }

        [Fact]
        public void F8DoesNothingWithTheSettingOffAndOutsideAWorldAsksToEnterOne()
        {
            Game.Reset();
            // With the setting off, F8 logs nothing from the export and creates no folder.
            Assert.DoesNotContain("[export]", Game.Run("press F8"));
            Assert.False(Directory.Exists(Dir));
            Player me = Player.m_localPlayer;
            // With no local player, the export only asks for a world and writes nothing. The
            // player is restored afterwards.
            Player.m_localPlayer = null;
            try { Assert.Contains("[export] F8: enter a world first", Export()); }
            finally { Player.m_localPlayer = me; }
            Assert.False(Directory.Exists(Dir));
        }

        [Fact]
        public void AMissingPrefabGivesNoPartsAndASecondExportReusesTheFirstsParts()
        {
            Game.Reset();
            try
            {
                Export();
                // The first export fills the parts cache.
                var raft = GameParts.Of("Raft");
                string again = Export();
                // The second run logs no "[parts]" lines and returns the same list instance, so
                // the cached parts are reused. A prefab missing from the scene gives zero parts.
                Assert.Contains("[export] VikingShip: 0 parts", again);
                Assert.DoesNotContain("[parts]", again);
                Assert.Same(raft, GameParts.Of("Raft"));
                Assert.Empty(GameParts.Of("NoSuchPrefab"));
            }
            finally { Clean(); }
        }
    }
}
