/*
 * Estimates the ground colour at a point with a hidden orthographic camera. The camera sits 7
 * units along the normal and renders a 16×16 texture, and part of the readback is averaged.
 * Results are cached per cell of 5 units across and 3 units up, and the cache is cleared when the
 * active scene changes. The camera and textures are created on first use and kept across scene
 * loads. On an exception, or when too few pixels hit geometry, a fixed grey is returned and
 * cached.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NR.Fx {
  /* Samples the colour of the real ground: take the underside of an extent above the
     point, rendered through Camera.Render. No shader, no patch on scene content. */
  public static class GroundColor {
    private static Camera cam;
    private static RenderTexture rt;
    private static Texture2D tex;
    private const int N = 16;
    private static readonly int Mask = 4195857;
    private static readonly System.Collections.Generic.Dictionary<long, Color> cache =
      new System.Collections.Generic.Dictionary<long, Color>();
    private static int cacheScene = -1;
    public static Color Sample(Vector3 point, Vector3 normal, float radius) {
      int sc = SceneManager.GetActiveScene().handle;
      if(sc != cacheScene) { cache.Clear(); cacheScene = sc; }
      // Example: point (12, 4, -7) maps to cell x 2, z -1, y 1.
      long key = ((long)Mathf.RoundToInt(point.x / 5f) << 40)
               ^ ((long)Mathf.RoundToInt(point.z / 5f) << 20)
               ^ Mathf.RoundToInt(point.y / 3f);
      Color hit;
      if(cache.TryGetValue(key, out hit)) return hit;
      Color c = new Color(0.42f, 0.39f, 0.36f, 1f);
      try {
        if(!cam) {
          var go = new GameObject("JJK_GroundSampler");
          Object.DontDestroyOnLoad(go);
          cam = go.AddComponent<Camera>();
          cam.enabled = false;
          cam.orthographic = true;
          cam.clearFlags = CameraClearFlags.SolidColor;
          // Pixels left at this clear colour hit no geometry and are dropped below.
          cam.backgroundColor = new Color(1f, 0f, 1f, 0f); // misses are discarded
          cam.allowHDR = false;
          cam.allowMSAA = false;
          cam.useOcclusionCulling = false;
          cam.renderingPath = RenderingPath.Forward;
          rt = new RenderTexture(N, N, 16, RenderTextureFormat.ARGB32) { name = "JJK_groundRT" };
          tex = new Texture2D(N, N, TextureFormat.RGBA32, false);
        }
        cam.cullingMask = Mask;
        // Example: radius 2 gives a half-height of 3.4; the result is held between 1.4 and 9.
        cam.orthographicSize = Mathf.Clamp(radius * 1.7f, 1.4f, 9f);
        cam.nearClipPlane = 0.05f;
        cam.farClipPlane = 14f;
        // Switches the up hint for near-vertical normals, where world up would be parallel to the
        // view direction.
        Vector3 up = Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up;
        // With the far plane at 14, the view reaches 7 units past the point.
        cam.transform.position = point + normal * 7f;
        cam.transform.rotation = Quaternion.LookRotation(-normal, up);
        cam.targetTexture = rt;
        // Disable every enabled light except directionals, and anything on the effects
        // layer, for the render. Lights are re-enabled right after rendering.
        var off = new System.Collections.Generic.List<Light>();
        foreach(Light l in Object.FindObjectsOfType<Light>())
          if(l && l.enabled && (l.gameObject.layer == FxUtil.Layer || l.type != LightType.Directional)) {
            l.enabled = false; off.Add(l);
          }
        // The finally block re-enables the lights even if Render throws.
        try { cam.Render(); } finally {
          foreach(Light l in off) if(l) l.enabled = true;
        }
        // ReadPixels reads from the active render texture, so the previous one is restored
        // afterwards.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        tex.ReadPixels(new Rect(0, 0, N, N), 0, 0, false);
        RenderTexture.active = prev;
        cam.targetTexture = null;
        Color32[] px = tex.GetPixels32();
        var live = new System.Collections.Generic.List<Color32>(px.Length);
        foreach(Color32 p in px)
          if(p.a > 10 && !(p.r > 240 && p.g < 20 && p.b > 240)) live.Add(p);
        // Needs more than 8 of the 256 pixels to trust the average.
        if(live.Count > 8) {
          // Sorts by a weighted brightness of r*3 + g*6 + b.
          live.Sort((x, y) => (x.r * 3 + x.g * 6 + x.b).CompareTo(y.r * 3 + y.g * 6 + y.b));
          // Averages the band from 50% to 80% of that order. Example: 100 live pixels average
          // indices 50 to 80, which is 31 pixels.
          int lo = (int)(live.Count * 0.5f), hi = (int)(live.Count * 0.8f);
          float r = 0; float g2 = 0; float b = 0; int got = 0;
          for(int i = lo; i <= hi && i < live.Count; i++) {
            r += live[i].r; g2 += live[i].g; b += live[i].b; got++;
          }
          if(got > 0) c = new Color(r / got / 255f, g2 / got / 255f, b / got / 255f, 1f);
        }
      } catch(System.Exception e) {
        NRPlugin.Log.LogWarning("Ground colour sample failed: " + e.Message);
      }
      cache[key] = c;
      return c;
    }
  }
}
