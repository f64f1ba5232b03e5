/*
 * Checks the windsurf board end to end, using the Game helpers to reset or run the fake world and
 * returning the log for assertions. Private static methods and fields are reached through
 * Harmony's AccessTools. Data.Pieces and Data.Loaded are shared static state, so any test that
 * changes them puts them back in a finally block. Game.Run or Game.Reset must come first, so that
 * ZNetScene.instance and ObjectDB.instance exist before a test reads them.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using HarmonyLib;
using UnityEngine;
using Wavekeeper;
using Xunit;

namespace Tests
{
    public class BoardTests
    {
        /// <summary>
        /// Invokes a static method by name with a null target, so instance methods cannot be called
        /// this way. This is how the private Build, AddToHammer and ReadBoard are reached.
        /// </summary>
        static object Call(Type t, string m, params object[] a) => AccessTools.Method(t, m).Invoke(null, a);
        /// <summary>
        /// Two vectors count as equal when their distance is under 1e-3. The failure message shows
        /// both values.
        /// </summary>
        static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 1e-3f, want + " vs " + got);
        /// <summary>
        /// Formats each resource as "item amount" and joins them with ", ", giving strings such as
        /// "FineWood 10, WolfPelt 4" for exact comparison.
        /// </summary>
        static string Recipe(Piece p) => string.Join(", ", p.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
        /// <summary>
        /// Looks the prefab up on every access, so it always comes from the current ZNetScene
        /// instance.
        /// </summary>
        static GameObject Prefab => ZNetScene.instance.GetPrefab(Board.PrefabName);

        [Fact]
        public void TheBoardIsBuiltFromTheRaftRegisteredAndPlacedOnTheWater()
        {
            Game.Reset();
            GameObject b = Prefab, raft = ZNetScene.instance.GetPrefab("Raft");
            Transform t = b.transform, model = t.Find("wk_model");
            Renderer[] rs = b.GetComponentsInChildren<Renderer>(true);
            // At least one renderer must be disabled. Each renderer is enabled exactly when it is
            // a particle renderer or lies under wk_model, so the raft's own visuals stay hidden.
            Assert.Contains(rs, r => !r.enabled);
            foreach (Renderer r in rs) Assert.Equal(r is ParticleSystemRenderer || r.transform.IsChildOf(model), r.enabled);

            string file = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "board.json"));
            // Counts occurrences of "key" in the raw file as a cheap count of its entries. It must
            // match the number of loaded pieces.
            Assert.Equal(Regex.Matches(file, "\"key\"").Count, Data.Pieces.Count);
            // Each piece must give exactly one mesh named "wk_" plus its key. Both lists are
            // sorted ordinally, so child order does not matter.
            Assert.Equal(Data.Pieces.Select(p => "wk_" + p.Key).OrderBy(k => k, StringComparer.Ordinal),
                model.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh.name).OrderBy(k => k, StringComparer.Ordinal));

            BoxCollider hull = t.Find("wk_hull").GetComponent<BoxCollider>(), fl = b.GetComponent<Ship>().m_floatCollider;
            Bounds deck = model.Find("wk_wood_floor_0").GetComponent<Renderer>().bounds;
            // The deck's world-space bounds are moved into the board's local space before
            // comparison. The hull box must sit at the deck's centre.
            Near(t.InverseTransformPoint(deck.center), hull.center);
            // The hull matches the deck's size but is at least 0.25 m tall. For example, a deck
            // 0.1 m thick gives a hull height of 0.25.
            Near(new Vector3(deck.size.x, Mathf.Max(0.25f, deck.size.y), deck.size.z), hull.size);
            // Goes through world space so the float collider's centre is compared in board space,
            // whatever transform the collider itself sits on.
            Vector3 fc = t.InverseTransformPoint(fl.transform.TransformPoint(fl.center));
            // Only x and z are compared, so the float collider may sit at any height.
            Near(new Vector3(hull.center.x, 0f, hull.center.z), new Vector3(fc.x, 0f, fc.z));
            // The float collider must be on, at least as wide as the hull, equal to it in length
            // to three decimals, and as tall as the raft's float collider.
            Assert.True(fl.enabled && fl.size.x >= hull.size.x);
            Assert.Equal(hull.size.z, fl.size.z, 3);
            Assert.Equal(raft.GetComponent<Ship>().m_floatCollider.size.y, fl.size.y);
            // The raft's own hull collider stays in place but is disabled, and its ladder is
            // deactivated.
            Assert.False(Utils.FindChild(t, "hull_collider").GetComponent<Collider>().enabled);
            Assert.False(Utils.FindChild(t, "ladder").gameObject.activeSelf);

            Piece pc = b.GetComponent<Piece>();
            Assert.Equal("Windsurf Board", pc.m_name);
            // The board needs its own icon object, not a shared reference to the raft's.
            Assert.NotSame(raft.GetComponent<Piece>().m_icon, pc.m_icon);
            Assert.Equal("wk_board_icon", pc.m_icon.texture.name);

            string log = Game.Run("place", "status");
            GameObject p = Host.Board;
            Assert.Contains("placed Windsurf Board", log);
            Assert.Contains("board: height 0.00 m", log);
            // The expected spot for the placed board is at water level, 3 m along z from the
            // origin.
            Near(new Vector3(0f, Floating.s_waterLevel, 3f), p.transform.position);
            var view = p.GetComponent<BoardView>();
            Assert.True(view.enabled);
            // Reads BoardView's private transform fields by reflection. Each must be set and lie
            // under the placed board, so every rig point moves with it.
            foreach (string f in new[] { "_rig", "_gripL", "_gripR", "_footL", "_footR", "_sail", "_attach" })
            {
                var x = (Transform)AccessTools.Field(typeof(BoardView), f).GetValue(view);
                Assert.True(x != null && x.IsChildOf(p.transform), f);
            }
        }

        [Fact]
        public void TheHammerListsTheBoardOnceWithItsRecipeAtTheWorkbench()
        {
            Game.Run();
            ObjectDB db = ObjectDB.instance;
            // Copies the database into itself a second time. Assert.Single then passes only if the
            // board appears once in the hammer's list, so a repeated copy must not add it again.
            db.CopyOtherDB(db);
            Assert.Single(db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces, Prefab);
            Piece pc = Prefab.GetComponent<Piece>();
            Assert.Equal("FineWood 10, WolfPelt 4, Silver 2, Needle 5", Recipe(pc));
            // Assert.Same requires the very same workbench component, not an equal one.
            Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), pc.m_craftingStation);
        }

        [Fact]
        public void AMissingRecipeItemIsLeftOut()
        {
            Game.Run();
            ObjectDB db = ObjectDB.instance;
            GameObject silver = db.GetItemPrefab("Silver");
            // Remembers Silver's index so the finally block can put it back in the same place.
            int i = db.m_items.IndexOf(silver);
            Piece pc = Prefab.GetComponent<Piece>();
            try
            {
                db.m_items.Remove(silver);
                // Game.Out runs the action and returns what it logged.
                string log = Game.Out(() => Call(typeof(Board), "AddToHammer", db));
                Assert.Equal("FineWood 10, WolfPelt 4, Needle 5", Recipe(pc));
                Assert.Contains("[board] recipe item not found: Silver", log);
            }
            finally { db.m_items.Insert(i, silver); Game.Out(() => Call(typeof(Board), "AddToHammer", db)); }
            // After the rebuild there are four resources again, so rebuilding replaces the recipe
            // rather than appending to it.
            Assert.Equal(4, pc.m_resources.Length);
        }

        [Fact]
        public void NoDataOrNoRaftBuildsNoBoard()
        {
            Game.Run();
            var go = new GameObject("wk_scene");
            // The object is inactive before AddComponent, so the new ZNetScene's Awake does not
            // run. The result is a scene with no prefabs and no raft.
            go.SetActive(false);
            ZNetScene empty = go.AddComponent<ZNetScene>();
            bool was = Data.Loaded;
            try
            {
                // With no raft, Build returns null and logs why. Only the missing-data case has
                // Data.Loaded set to false, and the real scene is used there.
                string log = Game.Out(() => Assert.Null(Call(typeof(Board), "Build", empty)));
                Data.Loaded = false;
                log += Game.Out(() => Assert.Null(Call(typeof(Board), "Build", ZNetScene.instance)));
                Assert.Contains("[board] the game's raft was not found: no board.", log);
                Assert.Contains("[board] no board data: the board is not added.", log);
            }
            finally { Data.Loaded = was; UnityEngine.Object.DestroyImmediate(go); }
        }

        /// <summary>
        /// Builds a minimal piece with a neutral transform, white tint, unit repeat and empty unit
        /// and texture. Tests then change only the fields they probe.
        /// </summary>
        static PieceDef P(string key, Vector3 pos) => new PieceDef
        { Key = key, Pos = pos, Rot = Quaternion.identity, Scale = Vector3.one, Unit = "", Tex = "", Rep = Vector2.one, Tint = Color.white };

        /// <summary>
        /// Replaces Data.Pieces with the given pieces and builds them under a fresh wk_model child
        /// of root. Returns the model, the hull bounds and the log. Callers must restore
        /// Data.Pieces.
        /// </summary>
        static (Transform, Bounds, string) Model(Transform root, params PieceDef[] ps)
        {
            Data.Pieces.Clear();
            Data.Pieces.AddRange(ps);
            Transform m = new GameObject("wk_model").transform;
            m.SetParent(root, false);
            // h is given a value before the lambda captures it, because definite assignment
            // requires it.
            Bounds h = default;
            string log = Game.Out(() => BoardModel.Build(m, 0, out h));
            return (m, h, log);
        }

        [Fact]
        public void BoardModelAppliesEditsCutsAndCentreAndFallsBackToADefaultHull()
        {
            Game.Run();
            var saved = Data.Pieces.ToList();
            Transform root = new GameObject("wk_test").transform;
            try
            {
                GamePart floor = GameParts.Find("wood_floor|model|0");
                // Every vertex is shifted by minus this centre.
                Vector3 c = new Vector3(0f, -0.05f, 0f);
                PieceDef deck = P("wood_floor|model|0", Vector3.zero), sail = P("wood_floor|model|0", new Vector3(0f, 0.2f, 3f));
                deck.Centre = c;
                deck.Scale = new Vector3(0.5f, 1f, 1f);
                deck.Edits[0] = Vector3.up;
                // The assertions below expect exactly one triangle (three indices) to be gone, and
                // no remaining triangle to use vertex 1.
                deck.Cut.Add(1);
                sail.Unit = "sail";
                sail.HasPivot = true;
                sail.Pivot = Vector3.up;
                // The third key does not exist in the game. It is logged and skipped, and the
                // build carries on.
                var (m, h, log) = Model(root, deck, sail, P("nope|x|0", Vector3.zero));
                Assert.Contains("[model] piece not found in the game: nope|x|0", log);
                Mesh mesh = m.Find("wk_wood_floor_0").GetComponent<MeshFilter>().sharedMesh;
                Vector3[] v = mesh.vertices;
                Assert.Equal(floor.V.Length, v.Length);
                // Edit 0 replaces vertex 0 with up, then the centre applies: (0,1,0) − (0,−0.05,0)
                // = (0,1.05,0).
                Assert.Equal(Vector3.up - c, v[0]);
                Assert.Equal(floor.V[5] - c, v[5]);
                Assert.Equal(floor.T.Length - 3, mesh.triangles.Length);
                Assert.DoesNotContain(1, mesh.triangles);
                Near(new Vector3(0f, 0.5f, 0f), h.center);
                Near(new Vector3(1f, 1.1f, 2f), h.size);
                Transform rig = m.Find("wk_rig");
                Near(Vector3.up, rig.localPosition);
                // A sail-unit piece goes under wk_rig, and the rig sits at the pivot (0,1,0). The
                // sail's position (0,0.2,3) minus the pivot gives (0,−0.8,3).
                Near(new Vector3(0f, -0.8f, 3f), rig.Find("wk_wood_floor_1").localPosition);
                Near(Data.GripL - Vector3.up, rig.Find("wk_gripL").localPosition);

                (m, h, _) = Model(root, P("wood_pole|model|0", Vector3.zero), P("wood_floor|model|0", new Vector3(0f, 0.6f, 0f)));
                Near(new Vector3(0f, 0.09f, 0f), h.center);
                Near(new Vector3(0.8f, 0.25f, 3f), h.size);
                Near(new Vector3(0f, 1.3f, 0.35f), m.Find("wk_rig").localPosition);
            }
            finally
            {
                // Restores the real pieces and destroys every object the test built.
                Data.Pieces.Clear();
                Data.Pieces.AddRange(saved);
                UnityEngine.Object.DestroyImmediate(root.gameObject);
            }
        }

        [Fact]
        public void GamePartsKeyRepeatsAndSubmeshesAndSkipLowerLods()
        {
            Game.Run();
            var k = GameParts.Of("Karve");
            // Keys take the form "prefab|path|n". A mesh with several submeshes gets "#index" on
            // its path, and n counts repeats of the same path, so the two oars get 0 and 1.
            Assert.Equal(new[] { "Karve|ship/hull#0|0", "Karve|ship/hull#1|0", "Karve|ship/oar|0", "Karve|ship/oar|1" }, k.Select(p => p.Key));
            Assert.Equal(new[] { "karve_hull.png", "karve_trim.png" }, k.Take(2).Select(p => p.Tex));
            Assert.Equal(12, k[1].V.Length);
            // The second submesh has 12 vertices and a highest index of 11, so indices count from
            // that submesh's own vertex list.
            Assert.Equal(11, k[1].T.Max());
            // One oar lies wholly at x > 1 and the other at x < −1, so each copy keeps its own
            // place in the prefab's space.
            Assert.True(k[2].V.All(p => p.x > 1f) && k[3].V.All(p => p.x < -1f));
            // Find returns the very same part object. A bare prefab name without path and count
            // finds nothing.
            Assert.Same(k[3], GameParts.Find("Karve|ship/oar|1"));
            Assert.Null(GameParts.Find("Karve"));
            var raft = GameParts.Of("Raft").Select(p => p.Key).ToList();
            Assert.Contains("Raft|ship/visual/hull|0", raft);
            Assert.DoesNotContain(raft, s => s.Contains("lod1"));
        }

        [Fact]
        public void MiniJsonAndTheBoardReaderFallBackOnOddInput()
        {
            Game.Run();
            // Anything after the first complete value, here " x", is ignored.
            var a = MiniJson.Arr(MiniJson.Parse(" [1, -2.5e1, \"q\\\"\\u0041\\n\", true, null, {}] x"));
            Assert.Equal(new object[] { 1.0, -25.0, "q\"A\n", true, null }, a.Take(5));
            Assert.Empty(MiniJson.Obj(a[5]));
            foreach (string bad in new[] { "", "[1 2]", "{\"a\" 1}", "{\"a\":1 \"b\":2}", "@", "1.2.3" })
                Assert.Throws<FormatException>(() => MiniJson.Parse(bad));
            // Num returns the fallback for anything that is not a double, so the string "3" gives
            // 7.
            Assert.Equal(7f, MiniJson.Num("3", 7f));
            Assert.Equal(2f, MiniJson.Num(2.0, 7f));
            // Floats maps non-numbers to 0 and a non-array to empty. Strings maps non-strings to
            // "".
            Assert.Equal(new[] { 1f, 0f }, MiniJson.Floats(MiniJson.Parse("[1, \"x\"]")));
            Assert.Empty(MiniJson.Floats("no"));
            Assert.Equal(new[] { "", "a" }, MiniJson.Strings(MiniJson.Parse("[1, \"a\"]")));
            Assert.Null(MiniJson.Get(null, "k"));

            // ReadBoard appends, so only entries past n are checked and removed.
            int n = Data.Pieces.Count;
            try
            {
                // The first entry has no key and is dropped. In the second, each malformed field
                // falls back: a three-number rot gives identity, short rep and scale give ones,
                // the "x" edit is dropped, the two-number edit gives zero, cut [3.9,3] keeps only
                // 3, and a bad pivot still sets HasPivot with a zero pivot.
                Call(typeof(Data), "ReadBoard", "{\"pieces\":[{\"tex\":\"t.png\"},{\"key\":\"k|p|0\",\"tint\":\"nope\",\"rot\":[1,2,3]," +
                    "\"rep\":[2],\"scale\":[2,2],\"edits\":{\"x\":[1,1,1],\"3\":[1,2]},\"cut\":[3.9,3],\"pivot\":\"bad\"}]}");
                PieceDef d = Assert.Single(Data.Pieces.Skip(n));
                Assert.Equal("k|p|0", d.Key);
                Assert.Equal(Color.white, d.Tint);
                Assert.Equal(Quaternion.identity, d.Rot);
                Assert.Equal(Vector2.one, d.Rep);
                Assert.Equal(Vector3.one, d.Scale);
                Assert.Equal(Vector3.zero, Assert.Single(d.Edits, e => e.Key == 3).Value);
                Assert.Single(d.Edits);
                Assert.Equal(new[] { 3 }, d.Cut);
                Assert.True(d.HasPivot && d.Pivot == Vector3.zero);
            }
            finally { Data.Pieces.RemoveRange(n, Data.Pieces.Count - n); }
        }
    }
}
