using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Wavekeeper {
    // Exports stock game art from a running game. One press of F8 walks the
    // candidate prefab list, takes every shown renderer's mesh with its transform
    // baked into the vertices, saves each source texture as a PNG of at most
    // 1024 pixels a side, and writes Wavekeeper_parts/parts.json under the
    // BepInEx config folder. The log also names other prefabs whose names look
    // like candidates.
    internal static class Exporter {
        private const int MaxTex = 1024;

        internal static readonly string[] Candidates = {
            // ships and the windmill
            "Raft", "Karve", "VikingShip", "VikingShip_Ashlands", "windmill",
            // wood poles, logs, beams and floors
            "wood_pole", "wood_pole2", "wood_pole_log", "wood_beam", "wood_beam_1",
            "wood_beam_26", "wood_beam_45", "wood_floor", "wood_floor_1x1", "darkwood_pole",
            "darkwood_beam",
            // banners
            "piece_banner01", "piece_banner02", "piece_banner03", "piece_banner04",
            "piece_banner05", "piece_banner06", "piece_banner07", "piece_banner08",
            "piece_banner09", "piece_banner10", "piece_banner11",
            // hand-held items: shields, bows, a spear and a club
            "ShieldWood", "ShieldWoodTower", "ShieldBronzeBuckler", "Bow",
            "BowFineWood", "BowHuntsman", "SpearFlint", "Club",
            // cloth, rugs and tar
            "piece_cloth_hanging_door", "rug_deer", "rug_wolf", "Tar"
        };

        // Any prefab in the running ZNetScene whose name contains one of these
        // goes to the log as a candidate to add.
        private static readonly string[] LookFor = {
            "raft", "karve", "ship", "sail", "mast", "windmill", "banner", "pole",
            "beam", "plank", "floor", "oar", "rope", "cloth", "flag", "tarp", "shield",
            "bow", "rug", "drape", "curtain", "tent", "awning"
        };

        internal static void Update() {
            // Export runs only with DetailedLog on, and only in the frame F8 goes down.
            if (!Plugin.DetailedLog.Value || !Input.GetKeyDown(KeyCode.F8)) return;
            if (ZNetScene.instance == null || Player.m_localPlayer == null) {
                Plugin.Log.LogInfo("[export] F8: enter a world first");
                return;
            }
            Export();
        }

        private static void Export() {
            string root = Path.Combine(BepInEx.Paths.ConfigPath, "Wavekeeper_parts");
            string texDir = Path.Combine(root, "textures");
            Directory.CreateDirectory(texDir);

            // Keyed by the source texture's name. Two textures with the same name share the first
            // file. A failed save is stored as "" and is not retried in this export.
            Dictionary<string, string> texDone = new Dictionary<string, string>();
            // The JSON is written by hand. The first flag puts a comma between parts but not
            // before the first one.
            StringBuilder json = new StringBuilder("{\"parts\":[");
            bool first = true;
            int n = 0;
            foreach (string prefab in Candidates) {
                // Of caches per prefab, so a second F8 reuses the parts found the first time. A
                // missing prefab logs 0 parts.
                List<GamePart> parts = GameParts.Of(prefab);
                foreach (GamePart p in parts) {
                    string tex = SaveTexture(p.Mat, texDir, texDone);
                    if (!first) json.Append(",");
                    first = false;
                    WritePart(json, p, tex);
                    n++;
                }
                Plugin.Log.LogInfo("[export] " + prefab + ": " + parts.Count + " parts");
            }
            json.Append("]}");
            File.WriteAllText(Path.Combine(root, "parts.json"), json.ToString());
            Plugin.Log.LogInfo("[export] saved " + n + " parts and " + texDone.Count
                + " textures to " + root);

            StringBuilder seen = new StringBuilder();
            // Runs after parts.json is written. Prefabs that are already candidates also match
            // here.
            foreach (GameObject go in ZNetScene.instance.m_prefabs) {
                if (go == null) continue;
                string lower = go.name.ToLowerInvariant();
                foreach (string s in LookFor) {
                    if (lower.Contains(s)) { seen.Append(" ").Append(go.name); break; }
                }
            }
            Plugin.Log.LogInfo("[export] other prefabs that may help:" + seen);
        }

        private static void WritePart(StringBuilder sb, GamePart p, string tex) {
            Material m = p.Mat;
            sb.Append("{\"prefab\":\"").Append(p.Prefab)
              .Append("\",\"path\":\"").Append(Esc(p.Path)).Append("\"");
            sb.Append(",\"mat\":\"").Append(Esc(m != null ? m.name : ""))
              .Append("\",\"tex\":\"").Append(Esc(tex)).Append("\"");
            // Color is written only when the shader has _Color.
            if (m != null && m.HasProperty("_Color")) { Color c = m.color;
                sb.Append(",\"color\":[").Append(F(c.r)).Append(",").Append(F(c.g))
                  .Append(",").Append(F(c.b)).Append(",").Append(F(c.a)).Append("]"); }
            sb.Append(",\"v\":[");
            // v is flat x,y,z triples, so vertex i starts at index 3i. t indexes vertices, three
            // per triangle.
            for (int i = 0; i < p.V.Length; i++) {
                Vector3 v = p.V[i];
                if (i > 0) sb.Append(",");
                sb.Append(F(v.x)).Append(",").Append(F(v.y)).Append(",").Append(F(v.z));
            }
            sb.Append("],\"uv\":[");
            // uv stays an empty array when the mesh has no per-vertex UVs.
            if (p.Uv != null) for (int i = 0; i < p.Uv.Length; i++) {
                Vector2 u = p.Uv[i];
                if (i > 0) sb.Append(",");
                sb.Append(F(u.x)).Append(",").Append(F(u.y));
            }
            sb.Append("],\"t\":[");
            for (int i = 0; i < p.T.Length; i++) { if (i > 0) sb.Append(",");
                sb.Append(p.T[i]); }
            sb.Append("]}");
        }

        // One PNG per source texture; "" if the material has no texture or it
        // could not be saved.
        private static string SaveTexture(Material mat, string texDir,
            Dictionary<string, string> done) {
            Texture t = mat != null && mat.HasProperty("_MainTex") ? mat.mainTexture : null;
            if (t == null) return "";
            string name = t.name;
            string file;
            if (done.TryGetValue(name, out file)) return file;
            file = GameParts.Safe(name) + ".png";
            // Another name that gives the same file name gets a number, so neither PNG overwrites
            // the other.
            for (int i = 2; done.ContainsValue(file); i++) file = GameParts.Safe(name) + "_" + i + ".png";
            // The active render target is put back so the game's own rendering is not left
            // pointing at rt; rt and tex are let go even when a step throws.
            RenderTexture prev = RenderTexture.active, rt = null;
            Texture2D tex = null;
            try {
                // Each side is clamped on its own, and Blit stretches to fit. A 2048x1024 texture
                // becomes 1024x1024.
                int w = Mathf.Min(MaxTex, t.width), h = Mathf.Min(MaxTex, t.height);
                // Copying through a render texture also reads textures the CPU cannot access
                // directly.
                rt = RenderTexture.GetTemporary(w, h, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(t, rt);
                RenderTexture.active = rt;
                tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                tex.Apply();
                File.WriteAllBytes(Path.Combine(texDir, file), tex.EncodeToPNG());
            } catch (System.Exception e) {
                Plugin.Log.LogWarning("[export] texture " + name + ": " + e.Message);
                file = "";
            } finally {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (tex != null) Object.Destroy(tex);
            }
            done[name] = file;
            return file;
        }

        private static string Esc(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\""); }
        /// <summary>
        /// Invariant culture keeps "." as the decimal point in any locale. Up to four decimals:
        /// 0.123456 gives "0.1235" and 2.0 gives "2".
        /// </summary>
        private static string F(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
    }
}
