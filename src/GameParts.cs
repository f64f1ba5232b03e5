/*
 * Lists the meshes of a game prefab as exportable parts, one per non-empty submesh. Of makes a
 * hidden, inactive copy of the prefab and keeps renderers that are enabled, shown and not in a
 * lower LOD level. Each submesh becomes a part with only its own vertices, moved into the prefab
 * root's space, and triangles renumbered to match. Results are cached by prefab name, and
 * ByTexture records the first material seen for each texture file name. Find resolves a part key
 * by calling Of for the prefab named before the first '|'.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Wavekeeper {
    // One submesh of one prefab, ready to export: vertices in the prefab root's
    // local space, the material it draws with, and its texture file name.
    internal class GamePart {
        /// <summary>
        /// Key is prefab|path|order. Tex is a PNG file name, or "" when the material has no main
        /// texture.
        /// </summary>
        internal string Prefab, Path, Key, Tex;
        internal Vector3[] V;
        /// <summary>
        /// Null when the mesh's UV count differs from its vertex count.
        /// </summary>
        internal Vector2[] Uv;
        /// <summary>
        /// Indices into V, three per triangle.
        /// </summary>
        internal int[] T;
        internal Material Mat;
    }

    // Walks the game's own prefabs for their meshes. Parts are keyed
    // prefab|path|order, where path runs from the prefab's root and carries
    // #submesh when the mesh has more than one.
    internal static class GameParts {
        private static readonly Dictionary<string, List<GamePart>> Cache
            = new Dictionary<string, List<GamePart>>();

        // Keyed by texture file name (Safe(name) + ".png"), filled as Of()
        // uncovers materials.
        internal static readonly Dictionary<string, Material> ByTexture
            = new Dictionary<string, Material>();

        internal static List<GamePart> Of(string prefabName) {
            List<GamePart> hit;
            // The empty list is cached before any work, so a missing prefab or a failed walk is
            // not retried on later calls.
            if (Cache.TryGetValue(prefabName, out hit)) return hit;
            List<GamePart> result = new List<GamePart>();
            Cache[prefabName] = result;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            if (prefab == null) { Plugin.Debug("[parts] no prefab named " + prefabName); return result; }

            GameObject inst = null;
            // The prefab's own active flag is restored after instantiating and again in finally,
            // so an exception cannot leave it inactive.
            bool was = prefab.activeSelf;
            Dictionary<string, int> seen = new Dictionary<string, int>();
            try {
                // Instantiating while the prefab is inactive keeps the copy inactive. Its Awake
                // methods therefore do not run.
                prefab.SetActive(false);
                inst = Object.Instantiate(prefab, new Vector3(0f, -2000f, 0f), Quaternion.identity);
                prefab.SetActive(was);
                HashSet<Renderer> lows = LowLods(inst);
                // Inactive children are included, because the copy's root is inactive; visibility
                // is judged by Shown instead.
                foreach (Renderer r in inst.GetComponentsInChildren<Renderer>(true)) {
                    if (lows.Contains(r)) continue;
                    if (!Shown(r.transform, inst.transform) || !r.enabled) continue;
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                    Matrix4x4 mx;
                    Mesh mesh = MeshOf(r, inst.transform, out mx);
                    if (mesh == null) continue;
                    // A baked mesh is this walk's own copy, destroyed once its arrays are read.
                    MeshFilter own = r.GetComponent<MeshFilter>();
                    // No MeshFilter means the mesh came from BakeMesh. A mesh that differs from
                    // the filter's sharedMesh came from Readable. Both cases are copies owned by
                    // this walk.
                    bool baked = own == null || mesh != own.sharedMesh;
                    if (mesh.vertexCount == 0) { if (baked) Object.DestroyImmediate(mesh); continue; }
                    Material[] mats = r.sharedMaterials;
                    Vector3[] vs = mesh.vertices;
                    Vector2[] us = mesh.uv;
                    for (int s = 0; s < mesh.subMeshCount; s++) {
                        int[] tris = mesh.GetTriangles(s);
                        if (tris.Length == 0) continue;
                        // With more submeshes than materials, the last material is reused: with 3
                        // submeshes and 2 materials, submesh 2 takes mats[1].
                        Material mat = mats.Length > 0 ? mats[Mathf.Min(s, mats.Length - 1)] : null;
                        // this submesh only: its own vertices, triangles renumbered
                        Dictionary<int, int> remap = new Dictionary<int, int>();
                        List<int> used = new List<int>();
                        // Keeps first-seen order. For tris [5,2,5,9], used becomes [5,2,9] and the
                        // remap is 5→0, 2→1, 9→2, so T becomes [0,1,0,2].
                        foreach (int i in tris) if (!remap.ContainsKey(i)) { remap[i] = used.Count; used.Add(i); }
                        GamePart p = new GamePart();
                        p.Prefab = prefabName;
                        p.Path = PathOf(r.transform, inst.transform)
                            + (mesh.subMeshCount > 1 ? "#" + s : "");
                        p.Mat = mat;
                        string key = p.Prefab + "|" + p.Path;
                        // The first part with a given prefab|path gets order 0 and repeats get 1,
                        // 2 and so on, so two renderers with the same path keep distinct keys.
                        int order; seen.TryGetValue(key, out order);
                        seen[key] = order + 1;
                        p.Key = key + "|" + order;
                        p.V = new Vector3[used.Count];
                        // MultiplyPoint3x4 applies the affine part of mx, moving each vertex from
                        // renderer space into root space.
                        for (int i = 0; i < used.Count; i++) p.V[i] = mx.MultiplyPoint3x4(vs[used[i]]);
                        if (us.Length == vs.Length) {
                            p.Uv = new Vector2[used.Count];
                            for (int i = 0; i < used.Count; i++) p.Uv[i] = us[used[i]];
                        }
                        p.T = new int[tris.Length];
                        for (int i = 0; i < tris.Length; i++) p.T[i] = remap[tris[i]];
                        Texture tex = mat != null && mat.HasProperty("_MainTex") ? mat.mainTexture : null;
                        p.Tex = tex != null ? Safe(tex.name) + ".png" : "";
                        // The first material found for a file name wins; later ones with the same
                        // texture name do not replace it.
                        if (mat != null && p.Tex != "" && !ByTexture.ContainsKey(p.Tex))
                            ByTexture[p.Tex] = mat;
                        result.Add(p);
                    }
                    if (baked) Object.DestroyImmediate(mesh);
                }
            } catch (System.Exception e) {
                // Parts added before the exception stay in the cached result.
                Plugin.Log.LogWarning("[parts] " + prefabName + ": " + e);
            } finally {
                prefab.SetActive(was);
                if (inst != null) Object.DestroyImmediate(inst);
            }
            return result;
        }

        /// <summary>
        /// A key with no '|', or one starting with '|', returns null. Otherwise the lookup may
        /// build and cache that prefab's parts.
        /// </summary>
        internal static GamePart Find(string key) {
            int cut = key.IndexOf('|');
            if (cut <= 0) return null;
            foreach (GamePart p in Of(key.Substring(0, cut))) if (p.Key == key) return p;
            return null;
        }

        // The mesh to walk for r: a plain MeshFilter's, else the baked skinned mesh.
        private static Mesh MeshOf(Renderer r, Transform root, out Matrix4x4 mx) {
            // Maps the renderer's local space into the root's local space.
            mx = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
            SkinnedMeshRenderer skin = r as SkinnedMeshRenderer;
            if (skin != null) {
                if (skin.sharedMesh == null) return null;
                Mesh baked = new Mesh();
                skin.BakeMesh(baked);
                // For a skinned renderer the matrix uses only position and rotation, with unit
                // scale.
                mx = root.worldToLocalMatrix * Matrix4x4.TRS(r.transform.position,
                    r.transform.rotation, Vector3.one);
                return baked;
            }
            MeshFilter mf = r.GetComponent<MeshFilter>();
            return Readable(mf != null ? mf.sharedMesh : null);
        }

        // A mesh the CPU cannot read is baked through a throwaway skinned
        // renderer; null if that yields no vertices.
        private static Mesh Readable(Mesh m) {
            if (m == null) return null;
            // A readable mesh is returned as itself, not copied, so the caller sees it equal
            // sharedMesh and does not destroy it.
            if (m.isReadable) return m;
            GameObject tmp = null;
            try {
                tmp = new GameObject("WK_PartTmp");
                SkinnedMeshRenderer sk = tmp.AddComponent<SkinnedMeshRenderer>();
                sk.sharedMesh = m;
                Mesh baked = new Mesh();
                sk.BakeMesh(baked);
                // A bake with no vertices is destroyed here and reported as null.
                if (baked.vertexCount > 0) return baked;
                Object.DestroyImmediate(baked);
                return null;
            } catch (System.Exception e) {
                Plugin.Log.LogWarning("[parts] locked mesh " + m.name + ": " + e.Message);
                return null;
            } finally {
                if (tmp != null) Object.DestroyImmediate(tmp);
            }
        }

        // Renderers of every LOD level past the first.
        private static HashSet<Renderer> LowLods(GameObject go) {
            var lows = new HashSet<Renderer>();
            foreach (LODGroup l in go.GetComponentsInChildren<LODGroup>(true)) {
                var rs = l.GetLODs();
                // Starts at 1, so LOD 0 renderers stay in. A renderer listed in both LOD 0 and a
                // later level is still excluded.
                for (int i = 1; i < rs.Length; i++)
                    foreach (Renderer r in rs[i].renderers) if (r != null) lows.Add(r);
            }
            return lows;
        }

        private static bool Shown(Transform t, Transform root) {
            // Stops before root and skips its check, because the copy's root is deliberately
            // inactive.
            while (t != null && t != root) {
                if (!t.gameObject.activeSelf) return false;
                t = t.parent;
            }
            return true;
        }

        private static string PathOf(Transform t, Transform root) {
            string s = t.name;
            t = t.parent;
            // The root's name is left out: a renderer at root/Hull/Deck gives "Hull/Deck".
            while (t != null && t != root) { s = t.name + "/" + s; t = t.parent; }
            return s;
        }

        internal static string Safe(string s) {
            StringBuilder b = new StringBuilder();
            // Every character other than a letter, digit, '_' or '-' becomes '_', so "Wood
            // Planks.01" gives "Wood_Planks_01".
            foreach (char c in s)
                b.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_');
            // An empty name becomes "tex", so the file name is never just ".png".
            return b.Length > 0 ? b.ToString() : "tex";
        }
    }
}
