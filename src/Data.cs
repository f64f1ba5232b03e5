/*
 * Reads board, rider and rest data from JSON files in one folder into static fields, using
 * MiniJson for parsing. Load reads the three files in order: board, then rider, then rest. If any
 * step throws, the files after it are not read, one error is logged, and Loaded keeps its earlier
 * value. A missing or malformed field takes a default instead of failing. Loaded becomes true only
 * when the board gave at least one piece.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Wavekeeper {
    // One object of the board as the board file gives it. centre is the
    // bounding-box centre; edits and cut are the per-vertex offsets and cut
    // faces, keyed by vertex index in the object's own mesh.
    internal class PieceDef {
        /// <summary>
        /// Key decides whether the piece is kept: a null or empty key drops the whole entry. Tex
        /// falls back to "" when absent.
        /// </summary>
        internal string Key, Tex;
        internal string Unit; // asset path of the one mesh this object instances
        /// <summary>
        /// Pivot carries meaning only when HasPivot is set. Scale defaults to one and the other
        /// vectors to zero.
        /// </summary>
        internal Vector3 Centre, Pos, Scale, Pivot;
        internal Quaternion Rot;
        /// <summary>
        /// Rep needs exactly two numbers; anything else gives (1, 1).
        /// </summary>
        internal Vector2 Rep;
        /// <summary>
        /// A missing tint reads as "#ffffff". An HTML colour string that cannot be parsed also
        /// gives white.
        /// </summary>
        internal Color Tint;
        internal Dictionary<int, Vector3> Edits = new Dictionary<int, Vector3>();
        /// <summary>
        /// Cut indices come in as floats and are truncated by the int cast, so 3.7 becomes 3.
        /// Repeated indices collapse into one entry.
        /// </summary>
        internal HashSet<int> Cut = new HashSet<int>();
        /// <summary>
        /// Set whenever the pivot key is present, even if its value yields fewer than three floats;
        /// Pivot is then zero.
        /// </summary>
        internal bool HasPivot;
    }

    /// <summary>
    /// A named rider pose. Lean, Drop and Side default to 0, and Turns maps a bone name to a
    /// three-float vector.
    /// </summary>
    internal class PoseKey {
        internal float Lean, Drop, Side;
        internal Dictionary<string, Vector3> Turns = new Dictionary<string, Vector3>();
    }

    // Everything read from the data files. Vectors are x, y, z; quaternions
    // are four floats x, y, z, w.
    internal static class Data {
        internal static readonly List<PieceDef> Pieces = new List<PieceDef>();
        /// <summary>
        /// Also passed as the fallback when rider.json has no yaw, so both cases give -90.
        /// </summary>
        internal static float Yaw = -90f;
        internal static Vector3 Stand;
        internal static Vector3 FootL, FootR, GripL, GripR;
        internal static readonly Dictionary<string, PoseKey> Keys = new Dictionary<string, PoseKey>();

        /// <summary>
        /// Stays identity unless rest.json gives exactly four floats for hipsRot.
        /// </summary>
        internal static Quaternion HipsRot = Quaternion.identity;
        internal static Vector3 HipsPos;
        /// <summary>
        /// Bone name to local rest rotation. Only entries with exactly four floats are stored.
        /// </summary>
        internal static readonly Dictionary<string, Quaternion> RestLocal
            = new Dictionary<string, Quaternion>();
        internal static bool Loaded;

        // Reads the three files; any failure is logged once as an error.
        internal static void Load(string dir) {
            try {
                ReadBoard(File.ReadAllText(Path.Combine(dir, "board.json")));
                ReadRider(File.ReadAllText(Path.Combine(dir, "rider.json")));
                ReadRest(File.ReadAllText(Path.Combine(dir, "rest.json")));
                // Only the board count matters here: poses or rest bones can be empty while Loaded
                // is true.
                Loaded = Pieces.Count > 0;
                Plugin.Log.LogInfo("[data] board " + Pieces.Count + " pieces, rider poses " + Keys.Count
                    + ", rest bones " + RestLocal.Count);
            } catch (System.Exception e) {
                Plugin.Log.LogError("[data] could not read the board files next to the dll: " + e.Message);
            }
        }

        /// <summary>
        /// Takes the first three floats and ignores any extra, so [1,2,3,4] gives (1,2,3). Null or
        /// fewer than three floats returns fallback.
        /// </summary>
        private static Vector3 V(object o, Vector3 fallback) {
            float[] a = MiniJson.Floats(o);
            return a != null && a.Length >= 3 ? new Vector3(a[0], a[1], a[2]) : fallback;
        }

        // board.json: { pieces: [ { key, tex, unit, centre, pos, rot, scale,
        // pivot, rep, tint, edits:{vertexIndex:[x,y,z]}, cut:[vertexIndex,...] } ] }
        private static void ReadBoard(string json) {
            var root = MiniJson.Obj(MiniJson.Parse(json));
            foreach (object o in MiniJson.Arr(MiniJson.Get(root, "pieces"))) {
                var p = MiniJson.Obj(o);
                PieceDef d = new PieceDef();
                d.Key = MiniJson.Str(MiniJson.Get(p, "key"));
                d.Centre = V(MiniJson.Get(p, "centre"), Vector3.zero);
                d.Pos = V(MiniJson.Get(p, "pos"), Vector3.zero);
                float[] q = MiniJson.Floats(MiniJson.Get(p, "rot"));
                // Needs exactly four floats, in x, y, z, w order. Three floats fall back to
                // identity rather than being read as Euler angles.
                d.Rot = q != null && q.Length == 4 ? new Quaternion(q[0], q[1], q[2], q[3]) : Quaternion.identity;
                d.Scale = V(MiniJson.Get(p, "scale"), Vector3.one);
                d.Tex = MiniJson.Str(MiniJson.Get(p, "tex")) ?? "";
                float[] rp = MiniJson.Floats(MiniJson.Get(p, "rep"));
                d.Rep = rp != null && rp.Length == 2 ? new Vector2(rp[0], rp[1]) : Vector2.one;
                Color tint;
                d.Tint = ColorUtility.TryParseHtmlString(MiniJson.Str(MiniJson.Get(p, "tint")) ?? "#ffffff", out tint)
                    ? tint : Color.white;
                Dictionary<string, object> edits = MiniJson.Obj(MiniJson.Get(p, "edits"));
                if (edits != null) foreach (var e in edits) {
                    int v;
                    // Edit keys that are not integers are skipped without notice.
                    if (int.TryParse(e.Key, out v)) d.Edits[v] = V(e.Value, Vector3.zero);
                }
                float[] cut = MiniJson.Floats(MiniJson.Get(p, "cut"));
                if (cut != null) foreach (float c in cut) d.Cut.Add((int)c);

                d.Unit = MiniJson.Str(MiniJson.Get(p, "unit")) ?? "";
                object pivot = MiniJson.Get(p, "pivot");
                if (pivot != null) { d.Pivot = V(pivot, Vector3.zero); d.HasPivot = true; }
                // Entries with no key are parsed but never added.
                if (!string.IsNullOrEmpty(d.Key)) Pieces.Add(d);
            }
        }

        // rider.json: { stand, yaw, feet:{L,R}, grips:{L,R}, keys:{name:{lean,drop,side,pose:{bone:[x,y,z]}}} }
        private static void ReadRider(string json) {
            var r = MiniJson.Obj(MiniJson.Parse(json));
            Stand = V(MiniJson.Get(r, "stand"), Vector3.zero);
            Yaw = MiniJson.Num(MiniJson.Get(r, "yaw"), -90f);
            var feet = MiniJson.Obj(MiniJson.Get(r, "feet"));
            var grips = MiniJson.Obj(MiniJson.Get(r, "grips"));
            FootL = V(MiniJson.Get(feet, "L"), Vector3.zero);
            FootR = V(MiniJson.Get(feet, "R"), Vector3.zero);
            GripL = V(MiniJson.Get(grips, "L"), Vector3.zero);
            GripR = V(MiniJson.Get(grips, "R"), Vector3.zero);
            var keys = MiniJson.Obj(MiniJson.Get(r, "keys"));
            // Stand, yaw, feet and grips are already set, so a file without keys still counts,
            // just with no poses.
            if (keys == null) return;
            foreach (var kv in keys) {
                var k = MiniJson.Obj(kv.Value);
                PoseKey pk = new PoseKey();
                pk.Lean = MiniJson.Num(MiniJson.Get(k, "lean"), 0f);
                pk.Drop = MiniJson.Num(MiniJson.Get(k, "drop"), 0f);
                pk.Side = MiniJson.Num(MiniJson.Get(k, "side"), 0f);
                var pose = MiniJson.Obj(MiniJson.Get(k, "pose"));
                if (pose != null) foreach (var b in pose) pk.Turns[b.Key] = V(b.Value, Vector3.zero);
                // A later pose with the same name replaces the earlier one.
                Keys[kv.Key] = pk;
            }
        }

        // rest.json: { hipsPos:[x,y,z], hipsRot:[x,y,z,w], lr:{ boneName:[x,y,z,w] } }
        private static void ReadRest(string json) {
            var root = MiniJson.Obj(MiniJson.Parse(json));
            // With no hipsPos, the default stands 0.9 up on y.
            HipsPos = V(MiniJson.Get(root, "hipsPos"), new Vector3(0f, 0.9f, 0f));
            float[] hr = MiniJson.Floats(MiniJson.Get(root, "hipsRot"));
            if (hr != null && hr.Length == 4) HipsRot = new Quaternion(hr[0], hr[1], hr[2], hr[3]);
            var lr = MiniJson.Obj(MiniJson.Get(root, "lr"));
            if (lr != null) foreach (var b in lr) {
                float[] q = MiniJson.Floats(b.Value);
                if (q != null && q.Length == 4) RestLocal[b.Key] = new Quaternion(q[0], q[1], q[2], q[3]);
            }
        }
    }
}
