/*
 * Turns a model into a 256 by 256 sprite by photographing a copy of it. The copy is moved onto the
 * highest unnamed layer from 31 down to 20, and a temporary camera and directional light that see
 * only that layer take one shot. Make switches to flat ambient light and turns off fog for the
 * shot. Its finally block then restores those settings, releases the render texture and destroys
 * the copy, camera and light, whether the shot succeeds, throws or finds no renderers. Null comes
 * back when the model is null, no layer is free, nothing renders or an exception occurs.
 */
namespace Wavekeeper;

using System;
using UnityEngine;

/// <summary>
/// An icon rendered from the board itself. The raft's icon did not match its looks.
///
/// The model sits on a free layer nothing else uses, and a camera photographs it from the
/// three-quarter angle the icons usually have. No flat prefab is needed: the board's own
/// pieces are the prefab.
/// </summary>
internal static class BoardIcon
{
    /// <summary>
    /// Width and height in pixels of the render texture, the read-back texture and the sprite rect;
    /// at 100 pixels per unit the sprite spans 2.56 units.
    /// </summary>
    private const int Size = 256;

    /// <summary>Photographs the instanced model and returns the sprite, or null.</summary>
    internal static Sprite Make(Transform model)
    {
        if (model == null) return null;

        var layer = FreeLayer();
        if (layer < 0)
        {
            Plugin.Log.LogWarning("[icon] no free layer: the board keeps the raft's icon");
            return null;
        }

        GameObject copy = null;
        GameObject cameraObj = null, lightObj = null;
        RenderTexture target = null;

        // Read before the try so the finally block can put them back even when rendering throws.
        var ambient = RenderSettings.ambientLight;
        var ambientMode = RenderSettings.ambientMode;
        var fog = RenderSettings.fog;

        try
        {
            copy = UnityEngine.Object.Instantiate(model.gameObject);
            copy.SetActive(true);
            // The copy is placed with identity rotation, so the fixed camera direction below
            // always sees the board from the same side.
            copy.transform.SetPositionAndRotation(new Vector3(0, 6000, 0), Quaternion.identity);

            // Passing true includes inactive children, so every piece ends up on the one layer the
            // camera and light are limited to.
            foreach (var t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;

            var bounds = new Bounds(copy.transform.position, Vector3.zero);
            var any = false;
            foreach (var r in copy.GetComponentsInChildren<Renderer>())
            {
                // The first renderer replaces the placeholder bounds, so the empty box at the
                // copy's origin never widens the frame.
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            // With no renderer there is nothing to frame; the finally block still destroys the
            // copy.
            if (!any) return null;

            cameraObj = new GameObject("wk_iconcam");
            var cam = cameraObj.AddComponent<Camera>();
            // Kept disabled so it draws only once, through the explicit Render call, and not every
            // frame.
            cam.enabled = false;
            cam.cullingMask = 1 << layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            // A fully transparent clear colour leaves alpha around the board in the sprite.
            cam.backgroundColor = new Color(0, 0, 0, 0);
            cam.fieldOfView = 30f;
            cam.allowHDR = false;
            cam.allowMSAA = false;

            var dir = new Vector3(-1f, 0.55f, 0.8f).normalized;
            var radius = bounds.extents.magnitude;
            // The bounding sphere fits the view when the distance is radius over sin of half the
            // field of view; 0.95 moves it slightly closer. Radius 2 at 30 degrees: 2 / 0.259 ≈
            // 7.73, times 0.95 ≈ 7.34.
            var dist = radius / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.95f;
            cam.transform.position = bounds.center + dir * dist;
            cam.transform.LookAt(bounds.center);
            cam.nearClipPlane = 0.05f;
            // Reaches past the far side of the bounding sphere, so no part of the board is
            // clipped.
            cam.farClipPlane = dist + radius * 2f;

            lightObj = new GameObject("wk_iconlight");
            var light = lightObj.AddComponent<Light>();
            light.type = LightType.Directional;
            light.cullingMask = 1 << layer;
            light.intensity = 1.3f;
            light.color = new Color(1f, 0.97f, 0.9f);
            // The light points along the negative of the camera direction shifted up and sideways,
            // so it falls from above and beside the viewpoint.
            light.transform.rotation = Quaternion.LookRotation(-(dir + new Vector3(0.6f, 0.8f, 0)).normalized);

            // These settings are global for the scene, which is why they are saved before and
            // restored in finally.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.55f, 0.55f, 0.6f);
            RenderSettings.fog = false;

            target = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = target;
            cam.Render();

            // ReadPixels copies from whichever render texture is active, so the target is made
            // active for the read and the previous one is restored.
            var saved = RenderTexture.active;
            RenderTexture.active = target;
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "wk_board_icon" };
            tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            tex.Apply();
            RenderTexture.active = saved;
            cam.targetTexture = null;

            Plugin.Debug($"[icon] board photographed on layer {layer}, size {bounds.size:0.0}");
            return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[icon] could not photograph the board: {e.Message}");
            return null;
        }
        finally
        {
            RenderSettings.ambientLight = ambient;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.fog = fog;
            if (target != null) RenderTexture.ReleaseTemporary(target);
            if (copy != null) UnityEngine.Object.DestroyImmediate(copy);
            if (cameraObj != null) UnityEngine.Object.DestroyImmediate(cameraObj);
            if (lightObj != null) UnityEngine.Object.DestroyImmediate(lightObj);
        }
    }

    /// <summary>The highest user layer nothing has named.</summary>
    private static int FreeLayer()
    {
        // Checks from layer 31 downward and returns the first layer with an empty name, or -1 when
        // all of 20 to 31 are named.
        for (var i = 31; i >= 20; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
        return -1;
    }
}
