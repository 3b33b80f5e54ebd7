using System;
using System.Linq;
using UnityEngine;

namespace BrareZa.Visuals
{
  // Renders the cabinet's own visible meshes into a piece icon: the parts are copied onto a
  // free layer, a camera is aimed at them and one frame is rendered into a texture.
  internal static class IconRenderer
  {
    private const int Size = 128;
    private const float FieldOfView = 30f;
    /// <summary>
    /// A pixel counts as drawn only if its alpha is above 16 out of 255. This tolerates faint edges
    /// from anti-aliasing on the transparent clear.
    /// </summary>
    private const byte UntouchedAlphaMax = 16;
    /// <summary>
    /// 327 of the 128x128 = 16384 pixels is about 2% of the icon.
    /// </summary>
    private const int MinDrawnPixels = 327;
    private static readonly Vector3 StudioPosition = new Vector3(0f, 7500f, 0f);

    // Renders `prefab`'s visible meshes into a fresh 128x128 icon. When nothing drew
    // (no graphics device, no free layer, error) it returns null so the caller keeps
    // its current icon.
    internal static Sprite Render(GameObject prefab)
    {
      if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
      {
        return null;
      }

      int layer = FreeLayer();
      if (layer < 0)
      {
        return null;
      }

      GameObject studio = null;
      GameObject cameraObject = null;
      GameObject lightObject = null;
      RenderTexture target = null;
      // The active render texture is restored in finally, because ReadPixels needs it switched to
      // the target.
      RenderTexture previous = RenderTexture.active;
      try
      {
        studio = new GameObject("ArcadeDrawers_IconStudio");
        studio.transform.position = StudioPosition;

        // Every visible mesh of the cabinet hierarchy, flattened (rotation/scale taken relative
        // to the cabinet root) onto the studio layer. Inactive parts and the water mask are left out.
        Matrix4x4 worldToLocal = prefab.transform.worldToLocalMatrix;
        foreach (MeshRenderer source in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
          MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
          if (sourceFilter == null || sourceFilter.sharedMesh == null || !source.enabled ||
              IsHidden(source.transform, prefab.transform) || source.name == "watermask")
          {
            continue;
          }

          // This gives the part's transform relative to the cabinet root. The root's own world
          // placement doesn't affect the copy, and parts land around the studio position.
          Matrix4x4 world = worldToLocal * source.transform.localToWorldMatrix;
          GameObject part = new GameObject(source.name);
          part.layer = layer;
          part.transform.SetParent(studio.transform, false);
          // Column 3 of the matrix holds the translation.
          part.transform.localPosition = world.GetColumn(3);
          part.transform.localRotation = world.rotation;
          part.transform.localScale = world.lossyScale;
          part.AddComponent<MeshFilter>().sharedMesh = sourceFilter.sharedMesh;
          part.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
        }

        Renderer[] parts = studio.GetComponentsInChildren<Renderer>();
        if (parts.Length == 0)
        {
          return null;
        }

        // The bounds start from the first part instead of a default Bounds. A default Bounds would
        // wrongly include the origin.
        Bounds bounds = parts[0].bounds;
        foreach (Renderer part in parts.Skip(1))
        {
          bounds.Encapsulate(part.bounds);
        }

        // The target uses a 24-bit depth buffer and 4x MSAA.
        target = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };

        cameraObject = new GameObject("ArcadeDrawers_IconCamera");
        Camera cam = cameraObject.AddComponent<Camera>();
        // The camera is disabled so it draws only on the explicit Render call below.
        cam.enabled = false;
        cam.clearFlags = CameraClearFlags.SolidColor;
        // The clear is fully transparent, so alpha alone tells drawn pixels from background in the
        // empty check.
        cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
        cam.cullingMask = 1 << layer;
        cam.fieldOfView = FieldOfView;
        cam.targetTexture = target;

        // Isometric-style view: 20 deg pitch, 205 deg yaw. The distance is sized every render
        // so the whole bounds fits in the field of view.
        Vector3 cabinetDirection = Quaternion.Euler(20f, 45f + 160f, 0f) * Vector3.forward;
        // This fits the bounding sphere inside the 15 degree half-angle: distance = radius / sin
        // 15 deg, about 3.86 x radius. The target is square, so the horizontal fit matches the
        // vertical one.
        float distance = bounds.extents.magnitude / Mathf.Sin(FieldOfView * 0.5f * Mathf.Deg2Rad);
        cam.transform.position = bounds.center - cabinetDirection * distance;
        cam.transform.rotation = Quaternion.LookRotation(cabinetDirection);
        // The clip planes bracket the sphere with margin. The near plane never drops below 0.05.
        cam.nearClipPlane = Mathf.Max(0.05f, distance - bounds.extents.magnitude * 2f);
        cam.farClipPlane = distance + bounds.extents.magnitude * 2f;

        lightObject = new GameObject("BrareZa_IconLight");
        Light keyLight = lightObject.AddComponent<Light>();
        keyLight.type = LightType.Directional;
        keyLight.intensity = 1.15f;
        // The light is limited to the studio layer so it doesn't light the scene.
        keyLight.cullingMask = 1 << layer;
        keyLight.transform.rotation = Quaternion.Euler(35f, 160f, 0f);

        cam.Render();
        // ReadPixels copies from the active render texture, so the target must be active first.
        RenderTexture.active = target;

        Texture2D texture = new Texture2D(Size, Size, TextureFormat.ARGB32, false)
        {
          name = prefab.name + "_icon"
        };
        texture.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
        texture.Apply();

        // An icon with (almost) nothing drawn is dropped so the previous sprite is kept
        // instead of being overwritten with a blank square.
        if (texture.GetPixels32().Count(p => p.a > UntouchedAlphaMax) <= MinDrawnPixels)
        {
          BrareZaPlugin.Log?.LogWarning(
              $"Icon for '{prefab.name}' came out empty: keeping the previous icon.");
          // On success the texture is kept alive by the sprite. On rejection it is destroyed here.
          UnityEngine.Object.Destroy(texture);
          return null;
        }

        return Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
      }
      catch (Exception err)
      {
        BrareZaPlugin.Log?.LogWarning($"Icon for '{prefab.name}' not rendered: {err.Message}");
        return null;
      }
      finally
      {
        RenderTexture.active = previous;
        if (target != null)
        {
          target.Release();
          // Immediate destruction removes the studio, camera and light within this call instead of
          // at the end of the frame.
          UnityEngine.Object.DestroyImmediate(target);
        }
        if (studio != null) UnityEngine.Object.DestroyImmediate(studio);
        if (cameraObject != null) UnityEngine.Object.DestroyImmediate(cameraObject);
        if (lightObject != null) UnityEngine.Object.DestroyImmediate(lightObject);
      }
    }

    // True if the part or any ancestor up to the cabinet root is switched off (the root's own
    // active flag is skipped on purpose: the cabinet model may sit under an inactive root).
    private static bool IsHidden(Transform part, Transform root)
    {
      for (Transform t = part; t != null && t != root; t = t.parent)
      {
        if (!t.gameObject.activeSelf) return true;
      }
      return false;
    }

    // An unused layer so the rendered cabinet never shows up unwanted in scene cameras' culling masks.
    private static int FreeLayer()
    {
      // The search runs from 31 down to 8 and skips the built-in layers 0 to 7. Any layer without
      // a name is treated as free.
      for (int layer = 31; layer >= 8; layer--)
      {
        if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
        {
          return layer;
        }
      }
      return -1;
    }
  }
}
