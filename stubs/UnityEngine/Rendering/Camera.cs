// Stand-in for Unity's Camera, CameraClearFlags and RenderingPath: real projection maths; Render draws nothing (it clears a target texture and raises onPreCull).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unity also has Color (same value as SolidColor), Depth and Nothing; this stub keeps only
    /// these two.
    /// </summary>
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    /// <summary>
    /// Unity also has VertexLit, DeferredLighting and DeferredShading; this stub offers just these
    /// two.
    /// </summary>
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;

        static readonly List<Camera> all = new List<Camera>();
        internal override void OnAdded() => all.Add(this);
        internal override void OnRemoved() => all.Remove(this);
        float? aspectSet;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0.019607844f);
        public RenderTexture targetTexture { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => Math.Max(1, (int)Math.Round((targetTexture ? targetTexture.width : Screen.width) * rect.width));
        public int pixelHeight => Math.Max(1, (int)Math.Round((targetTexture ? targetTexture.height : Screen.height) * rect.height));
        public float aspect { get => aspectSet ?? (float)pixelWidth / pixelHeight; set => aspectSet = value; }

        public static Camera[] allCameras
        {
            get
            {
                var l = new List<Camera>();
                all.RemoveAll(c => !c);
                foreach (var c in all) if (c.isActiveAndEnabled) l.Add(c);
                l.Sort((a, b) => a.depth.CompareTo(b.depth));
                return l.ToArray();
            }
        }
        public static Camera main
        {
            get
            {
                foreach (var c in allCameras) if (c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 q = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float hh = orthographic ? orthographicSize : (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * q.z;
            return new Vector3(0.5f + q.x / (2f * hh * aspect), 0.5f + q.y / (2f * hh), q.z);
        }

        public void CopyFrom(Camera other)
        {
            if (!other) throw new ArgumentNullException(nameof(other));
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; depth = other.depth;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; cullingMask = other.cullingMask;
            clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; targetTexture = other.targetTexture;
            renderingPath = other.renderingPath; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling; rect = other.rect; aspectSet = other.aspectSet;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        public void Render()
        {
            onPreCull?.Invoke(this);
            if (targetTexture && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)) targetTexture.Fill(backgroundColor);
        }

        internal static void RenderAll()
        {
            foreach (var c in allCameras) if (c && c.isActiveAndEnabled) c.Render();
        }
    }
}
