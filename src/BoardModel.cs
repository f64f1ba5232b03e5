/*
 * Builds the board as child objects under model, one for each entry in Data.Pieces that matches a
 * game part. Each mesh is copied from its part, with vertex edits, cut triangles and a centre
 * offset applied. Materials are shared through a cache keyed by atlas, tint and repeat. Pieces
 * with a unit and a pivot hang under a single rig placed at the first such pivot; the others hang
 * directly under model. Low fixed pieces other than poles and rudders set the hull bounds returned
 * through out. Grip markers are then added under the rig and foot markers under model.
 */
namespace Wavekeeper;

using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the board out of the pieces in Data, meshes taken from the game's own
/// objects.
/// </summary>
internal static class BoardModel
{
    /// <summary>
    /// Builds the board under model. Grip and foot markers go on the rig and the board;
    /// the unit a piece belongs to decides what it rotates with.
    /// </summary>
    internal static void Build(Transform model, int layer, out Bounds hull)
    {
        hull = default;
        var any = false;
        Transform rig = null;
        // Shared by every piece in this build, so pieces with equal atlas, tint and repeat get one
        // material.
        var mats = new Dictionary<string, Material>();
        var n = 0;

        foreach (var pd in Data.Pieces)
        {
            var part = GameParts.Find(pd.Key);
            // Skipped pieces do not advance n, so the final log can show fewer built than listed.
            if (part is null) { Plugin.Log.LogWarning($"[model] piece not found in the game: {pd.Key}"); continue; }

            var mesh = MakeMesh(part, pd);
            var parent = model;
            var local = pd.Pos;

            if (pd.Unit != "" && pd.HasPivot)
            {
                // Only the first rigged piece places the rig; the pivots of later rigged pieces
                // are not read.
                if (rig == null)
                {
                    rig = new GameObject("wk_rig").transform;
                    rig.SetParent(model, false);
                    rig.localPosition = pd.Pivot;
                }
                parent = rig;
                // Piece positions are model-local, so the rig offset is subtracted to keep the
                // piece where it was. Pos (0, 2, 0.4) with the rig at (0, 1.3, 0.35) gives (0,
                // 0.7, 0.05).
                local = pd.Pos - rig.localPosition;
            }

            var go = new GameObject($"wk_{part.Prefab}_{n}");
            go.layer = layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localRotation = pd.Rot;
            go.transform.localScale = pd.Scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = MaterialFor(pd, part, mats);
            // Every piece whose key contains Sail in any case gets this same name, replacing the
            // numbered one.
            if (pd.Key.IndexOf("Sail", StringComparison.OrdinalIgnoreCase) >= 0) go.name = "wk_sail";
            n++;

            // the hull: what does not turn with the rig and sits low, without poles and rudder
            if (parent == model && pd.Pos.y < 0.5f
                && pd.Key.IndexOf("pole", StringComparison.OrdinalIgnoreCase) < 0
                && pd.Key.IndexOf("Rudder", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Because the parent is model, this matrix matches the transform set above and
                // puts the already recentred vertices in model space.
                var m = Matrix4x4.TRS(pd.Pos, pd.Rot, pd.Scale);
                foreach (var v in mesh.vertices)
                {
                    var w = m.MultiplyPoint3x4(v);
                    if (!any) { hull = new Bounds(w, Vector3.zero); any = true; }
                    else hull.Encapsulate(w);
                }
            }
        }

        // Fallback box when no piece qualified: centre (0, 0.09, 0), size 0.8 by 0.2 by 3.
        if (!any) hull = new Bounds(new Vector3(0f, 0.09f, 0f), new Vector3(0.8f, 0.2f, 3f));
        // Height is raised to at least 0.25, so the fallback's 0.2 becomes 0.25; width and length
        // are left as they are.
        hull.size = new Vector3(hull.size.x, Mathf.Max(0.25f, hull.size.y), hull.size.z);

        // Without rigged pieces a rig is still made at a default joint, so the grip markers have a
        // parent.
        if (rig == null)
        {
            rig = new GameObject("wk_rig").transform;
            rig.SetParent(model, false);
            rig.localPosition = new Vector3(0, 1.3f, 0.35f);
        }

        // markers for the hands and feet
        Spot("wk_gripL", rig, Data.GripL - rig.localPosition);
        Spot("wk_gripR", rig, Data.GripR - rig.localPosition);
        // Grip data is model-local and converted to rig space so the grips turn with the rig; the
        // feet stay under model.
        Spot("wk_footL", model, Data.FootL);
        Spot("wk_footR", model, Data.FootR);

        Plugin.Debug($"[model] built {n} of {Data.Pieces.Count} pieces, rig joint {rig.localPosition}, hull {hull.center:0.00} size {hull.size:0.00}");
    }

    private static void Spot(string name, Transform parent, Vector3 local)
    {
        var go = new GameObject(name).transform;
        go.SetParent(parent, false);
        go.localPosition = local;
    }

    private static Mesh MakeMesh(GamePart part, PieceDef pd)
    {
        var v = new Vector3[part.V.Length];
        // An edit replaces a vertex by index before the Centre offset is subtracted. The vertex
        // count stays the same, so the UV array and triangle indices still line up.
        for (var i = 0; i < v.Length; i++) v[i] = (pd.Edits.TryGetValue(i, out var e) ? e : part.V[i]) - pd.Centre;

        var tris = new List<int>();
        // A triangle is dropped if any of its corners is cut. Those vertices stay in the array
        // unused, and an incomplete trailing triple is ignored.
        for (var t = 0; t + 2 < part.T.Length; t += 3)
        {
            var a = part.T[t]; var b = part.T[t + 1]; var c = part.T[t + 2];
            if (!pd.Cut.Contains(a) && !pd.Cut.Contains(b) && !pd.Cut.Contains(c))
            {
                tris.Add(a); tris.Add(b); tris.Add(c);
            }
        }

        var mesh = new Mesh { name = $"wk_{part.Key}", vertices = v };
        if (part.Uv != null) mesh.uv = part.Uv;
        mesh.triangles = tris.ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Material MaterialFor(PieceDef pd, GamePart part, Dictionary<string, Material> made)
    {
        var tex = string.IsNullOrEmpty(pd.Tex) ? part.Tex : pd.Tex;
        // On a miss the Exporter candidates are passed to GameParts.Of and the lookup is tried
        // again. If it still misses, the part's own material is used.
        if (!GameParts.ByTexture.TryGetValue(tex, out var atlas))
        {
            foreach (var c in Exporter.Candidates) GameParts.Of(c);
            if (!GameParts.ByTexture.TryGetValue(tex, out atlas))
            {
                atlas = part.Mat;
                Plugin.Log.LogWarning($"[model] texture {tex} not found, {pd.Key} keeps its own");
            }
        }
        // A null atlas leaves the renderer with no material and nothing is cached.
        if (atlas == null) return null;

        // The tint goes in as hex RGB with its alpha dropped (white is "FFFFFF"), so tints
        // differing only in alpha share one material.
        var key = $"{atlas.GetInstanceID()}|{ColorUtility.ToHtmlStringRGB(pd.Tint)}|{pd.Rep.x}|{pd.Rep.y}";
        if (made.TryGetValue(key, out var m)) return m;

        m = new Material(atlas) { name = $"wk_{atlas.name}" };
        if (m.HasProperty("_Color")) m.color = atlas.color * pd.Tint;
        if (m.HasProperty("_MainTex")) m.mainTextureScale = pd.Rep;
        made[key] = m;
        return m;
    }
}
