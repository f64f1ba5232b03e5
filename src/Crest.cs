using UnityEngine;

namespace Wavekeeper
{
    // A moving bank of water that the hull can ride over.  It goes out a little
    // way ahead of her, across her line of travel, and it is marked rather than
    // invisible on purpose, so that somebody who has never met it can see it
    // coming and ride past it instead.
    internal static class Crest
    {
        private const float Every = 6f;
        private const float StormEvery = 3f;
        private const float Retry = 1f;
        private const float Ahead = 24f;
        private const float Speed = 5f;
        private const float HalfWidth = 6f;
        private const float HalfDepth = 1.6f;
        private const float MinSpeed = 3f;
        private const float MaxAge = 12f;
        // The arrows slide down the sheet.  The sprite wraps, so ArrowSpeed is in
        // sprite-repeats per second rather than metres.
        private const float ArrowSpeed = 1.2f;

        /// <summary>
        /// Only one band exists at a time; all of its state is static.
        /// </summary>
        private static bool _on, _used;
        private static Vector3 _p, _axis, _side;
        private static float _born, _next, _usedAt;

        // The band is one small grid mesh, refitted to the water each frame.
        private static GameObject _go;

        private static Mesh _mesh;
        private static Material _mat;
        private static Vector3[] _v;
        private const int Across = 13;
        private const int Along = 5;

        // Ahead of the hull, drifting back toward her at a steady pace.
        internal static void Tick(Ship ship)
        {
            float now = Time.time;
            Rigidbody body = ship.GetComponent<Rigidbody>();
            float v = body != null ? body.linearVelocity.magnitude : 0f;
            // Bands come only while sail is set and the hull makes at least 3 m/s.
            bool fit = ship.GetSpeedSetting() >= Ship.Speed.Slow && v >= MinSpeed;
            Vector3 pos = ship.transform.position;
            if (_on)
            {
                // The band closes on the hull at 5 m/s on top of her own speed, from 24 m ahead.
                _p -= _axis * Speed * Time.deltaTime;
                // Too old, too far away, or used up
                if (now - _born > MaxAge || (pos - _p).sqrMagnitude > 70f * 70f
                    || (_used && now - _usedAt > 0.6f))
                {
                    Clear();
                }
            }
            // The timer runs from a band's birth, so the next one follows 6 s later (3 s in a
            // storm), and never while a band is still out.
            if (!_on && fit && now >= _next)
            {
                if (Spawn(ship))
                {
                    // A storm brings them twice as often.
                    _born = now;
                    _next = now + (Surf.Stormy() ? StormEvery : Every);
                }
                else
                {
                    // A failed spawn tries again after a second.
                    _next = now + Retry;
                }
            }
            Draw(now);
        }

        // Has the hull just gone over it; each band counts once.
        internal static bool Over(Vector3 pos)
        {
            if (!_on || _used) { return false; }
            Vector3 d = pos - _p;
            // A shade deeper than the marks drawn on it, so the draft of the hull
            // is counted rather than only her keel line
            if (Mathf.Abs(Vector3.Dot(d, _axis)) > HalfDepth + 0.5f
                || Mathf.Abs(Vector3.Dot(d, _side)) > HalfWidth)
            {
                return false;
            }
            // Once used, Over answers false until the next band is laid.
            _used = true;
            _usedAt = Time.time;
            return true;
        }

        internal static void Clear()
        {
            _on = false;
            _used = false;
            if (_go != null)
            {
                _go.SetActive(false);
            }
        }

        private static float Level(Vector3 p)
        {
            return Floating.GetLiquidLevel(p, 1f, LiquidType.Water);
        }

        private static bool Spawn(Ship ship)
        {
            // Lay it across her line of travel, ahead of her
            Vector3 f = ship.transform.forward;
            f.y = 0f;
            // A hull pointing nearly straight up or down has no heading on the water, so no band
            // is laid.
            if (f.sqrMagnitude < 0.01f) { return false; }
            f.Normalize();
            _axis = f;
            // Up crossed with forward gives the hull's right, flat on the water.
            _side = Vector3.Cross(Vector3.up, f).normalized;
            _p = ship.transform.position + f * Ahead;
            _on = true;
            _used = false;
            Plugin.Debug("[crest] band " + Ahead + " m ahead" + (Surf.Stormy() ? " (storm)" : ""));
            return true;
        }

        private static void Make()
        {
            _go = new GameObject("wk_crest");
            // Built once, on the first draw, and kept across scene loads; Clear only hides it.
            Object.DontDestroyOnLoad(_go);
            _mesh = new Mesh();
            _mesh.name = "wk_crest";
            // Marked dynamic, since every vertex is rewritten each frame.
            _mesh.MarkDynamic();
            // A shallow grid of cells so the band can follow the swell.
            _v = new Vector3[Along * Across];
            Vector2[] uv = new Vector2[_v.Length];
            // 5 by 13 vertices make 4 × 12 cells of two triangles each, so 288 indices.
            int[] tris = new int[(Along - 1) * (Across - 1) * 6];
            int t = 0;
            for (int d = 0; d < Along; d++)
            {
                for (int a = 0; a < Across; a++)
                {
                    // u runs from 0 to 4, so the repeating arrow shows four times across the 12 m
                    // band, while v spans the depth once.
                    uv[d * Across + a] = new Vector2(a / (float)(Across - 1) * 4f, d / (float)(Along - 1));
                    if (a < Across - 1 && d < Along - 1)
                    {
                        int q = d * Across + a, r = q + 1, q2 = q + Across, r2 = q2 + 1;
                        tris[t++] = q; tris[t++] = q2; tris[t++] = r;
                        tris[t++] = r; tris[t++] = q2; tris[t++] = r2;
                    }
                }
            }
            _mesh.vertices = _v;
            _mesh.uv = uv;
            _mesh.triangles = tris;
            _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer mr = _go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _mat = new Material(Shader.Find("Sprites/Default"));
            _mat.mainTexture = Arrows();
            _mat.name = "wk_crest";
            mr.sharedMaterial = _mat;
        }

        // A chevron pointing down the sheet, drawn once and shared.  Shaped as a
        // head rather than as a bar, so it reads as a direction.
        private static Texture2D Arrows()
        {
            const int N = 64;
            Texture2D tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.name = "wk_arrows";
            for (int y = 0; y < N; y++)
            {
                for (int x = 0; x < N; x++)
                {
                    float u = (x + 0.5f) / N - 0.5f;   // across the band
                    float v = (y + 0.5f) / N;          // down the sheet
                    // The chevron's line rises from 0.384 at |u| = 0.36 to 0.78 at the centre.
                    float edge = 0.78f - Mathf.Abs(u) * 1.1f;
                    float d = Mathf.Abs(v - edge);
                    // Fully opaque within 0.06 of the line, fading to nothing by 0.10; beyond |u|
                    // = 0.36 only the 0.18 background shows.
                    float line = Mathf.Abs(u) < 0.36f ? Mathf.Clamp01(1f - (d - 0.06f) / 0.04f) : 0f;
                    float l = Mathf.Max(0.18f, line * 0.85f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, l));
                }
            }
            tex.Apply();
            Object.DontDestroyOnLoad(tex);
            return tex;
        }

        private static void Draw(float now)
        {
            if (!_on)
            {
                if (_go != null && _go.activeSelf) { _go.SetActive(false); }
                return;
            }
            if (_go == null) { Make(); }
            if (!_go.activeSelf) { _go.SetActive(true); }
            // An identity transform, so the vertices written below are world positions.
            _go.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            // Lay the sheet along the band and sit each vertex just above the
            // water surface under it.
            for (int d = 0; d < Along; d++)
            {
                float x = Mathf.Lerp(-HalfDepth, HalfDepth, d / (float)(Along - 1));
                for (int a = 0; a < Across; a++)
                {
                    float y = Mathf.Lerp(-HalfWidth, HalfWidth, a / (float)(Across - 1));
                    Vector3 v = _p + _axis * x + _side * y;
                    // Each vertex sits 6 cm over the water level beneath it, so the sheet follows
                    // the swell.
                    v.y = Level(v) + 0.06f;
                    _v[d * Across + a] = v;
                }
            }
            _mesh.vertices = _v;
            _mesh.RecalculateBounds();
            // A slow pulse in the opacity, faded out once the band is used, so
            // the thing reads as alive rather than pasted on.
            float alpha = 0.45f + 0.12f * Mathf.Sin(now * 4f);
            // After use it fades linearly to nothing over 0.6 s, when Tick clears it.
            if (_used) { alpha *= Mathf.Clamp01(1f - (now - _usedAt) / 0.6f); }
            _mat.color = new Color(1f, 0.85f, 0.2f, alpha);
            // Slide the arrows along the sheet
            _mat.mainTextureOffset = new Vector2(0f, -now * ArrowSpeed);
        }
    }
}
