/*
 * Hands the main camera over to scripted shots and gives it back afterwards. Take saves the
 * camera's local pose and field of view, disables the game's known camera behaviours under the
 * camera's root, seeds the smoothed state and hooks Camera.onPreCull. Shot sets targets or snaps
 * to them, and Shake adds a fading Perlin jitter. LateUpdate eases toward the targets in unscaled
 * time, and Apply writes the result again in PreCull. Release restores everything, either when
 * called or once the time limit passes with no cutscene playing.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NR.Fx
{
    /// <summary>
    /// Takes over the main camera for cinematic shots: the game's own camera
    /// controllers are disabled while taken and restored on release.
    /// </summary>
    public class CamDirector : MonoBehaviour
    {
        public static bool Active => inst && inst.taken;

        static CamDirector inst;
        /// <summary>
        /// Lazily creates one persistent director object on first access; DontDestroyOnLoad keeps
        /// it, and so any taken shot, across scene loads.
        /// </summary>
        public static CamDirector I
        {
            get
            {
                if (inst) return inst;
                var go = new GameObject("JJK_CamDirector");
                DontDestroyOnLoad(go);
                inst = go.AddComponent<CamDirector>();
                return inst;
            }
        }

        /// <summary>
        /// Takes the camera for at most maxSeconds; extends the time if already taken.
        /// </summary>
        public static bool Take(float maxSeconds)
        {
            if (!NRPlugin.Cinematic || !NRPlugin.CutscenesOn) return false;
            var d = I;
            // A second Take only resets the deadline to now plus maxSeconds, which can shorten as
            // well as extend it; the saved pose is kept.
            if (d.taken) { d.releaseAt = Time.unscaledTime + maxSeconds; return true; }
            var cam = CamUtil.Main;
            if (!cam) return false;
            // Not while the player is possessing a unit.
            System.Reflection.FieldInfo isPossessingF = null; bool possessing = false;
            // The possession behaviour is found by type name and its isPossessing field is read by
            // reflection; a missing field leaves possessing false.
            foreach (var mb in cam.GetComponentsInParent<MonoBehaviour>())
                if (mb && mb.GetType().Name == "CameraAbilityPossess" && mb.enabled)
                {
                    isPossessingF ??= mb.GetType().GetField("isPossessing",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (isPossessingF != null && isPossessingF.GetValue(mb) is bool b && b) possessing = true;
                }
            if (possessing) return false;
            d.cam = cam; d.camT = cam.transform;
            // Local values are saved so that Release puts the camera back relative to its parent,
            // wherever that parent has moved meanwhile.
            d.savedLocalPos = d.camT.localPosition; d.savedLocalRot = d.camT.localRotation;
            d.savedFov = cam.fieldOfView;
            d.disabled.Clear();
            // Disable the game's camera controllers for the duration of the shot.
            foreach (var b in d.camT.root.GetComponentsInChildren<Behaviour>(true))
                if (b && b.enabled && Controllers.Contains(b.GetType().Name))
                { b.enabled = false; d.disabled.Add(b); }
            d.pos = d.targetPos = d.camT.position;
            d.rot = d.camT.rotation;
            d.fov = d.targetFov = cam.fieldOfView;
            // Seeds the look point 10 units ahead so the first Aim keeps the current heading.
            d.look = d.targetLook = d.pos + d.camT.forward * 10f;
            d.roll = d.targetRoll = 0f; d.shakeAmp = 0f;
            d.taken = true; d.releaseAt = Time.unscaledTime + maxSeconds;
            PostFx.Cinematic(true);
            // Removing before adding keeps the handler subscribed at most once.
            Camera.onPreCull -= d.PreCull; Camera.onPreCull += d.PreCull;
            return true;
        }

        public static void Shot(Vector3 position, Vector3 lookAt, float fov, bool cut, float lerp = 6f,
                                float roll = 0f)
        {
            var d = I;
            if (!d.taken) return;
            // Without a cut, only targets change and LateUpdate eases toward them at rate lerp.
            d.targetPos = position; d.targetLook = lookAt; d.targetFov = fov; d.follow = lerp;
            d.targetRoll = roll;
            if (cut)
            {
                d.pos = d.targetPos; d.look = d.targetLook; d.fov = d.targetFov; d.roll = roll;
                d.Aim();
            }
        }

        public static void Shake(float amplitude, float seconds)
        {
            var d = I;
            if (!d.taken) return;
            // Overlapping shakes keep the larger amplitude, but the newest call sets the duration
            // and end time.
            d.shakeAmp = Mathf.Max(d.shakeAmp, amplitude);
            d.shakeDur = seconds;
            d.shakeUntil = Time.unscaledTime + seconds;
        }

        void Aim()
        {
            var dir = look - pos;
            if (dir.sqrMagnitude > 1e-6f) rot = Quaternion.LookRotation(dir, Vector3.up);
        }

        /// <summary>
        /// Restores the camera's saved pose and field of view and re-enables the disabled controllers.
        /// </summary>
        public static void Release()
        {
            var d = inst;
            if (!d || !d.taken) return;
            d.taken = false;
            PostFx.Cinematic(false);
            Camera.onPreCull -= d.PreCull;
            if (d.camT) { d.camT.localPosition = d.savedLocalPos; d.camT.localRotation = d.savedLocalRot; if (d.cam) d.cam.fieldOfView = d.savedFov; }
            foreach (var b in d.disabled) if (b) b.enabled = true;
            d.disabled.Clear();
        }

        readonly List<Behaviour> disabled = new List<Behaviour>();
        /// <summary>
        /// Matched by type name only, so any behaviour with one of these names is disabled.
        /// </summary>
        static readonly HashSet<string> Controllers = new HashSet<string>
        { "CameraMovement", "SandboxPlacementCamera", "CameraMovementZoomIn", "ScreenShake", "RotationShake",
          "MouseLook", "CameraMovementCollision" };

        Camera cam;
        Transform camT;
        Vector3 savedLocalPos;
        Quaternion savedLocalRot;
        float savedFov;
        bool taken;
        Vector3 pos, targetPos, look, targetLook;
        Quaternion rot;
        float roll, targetRoll;
        float shakeAmp, shakeUntil, shakeDur;

        float fov = 45f, targetFov = 45f, follow = 10f;
        float releaseAt = -1f;

        void LateUpdate()
        {
            if (!taken) return;
            // Once the deadline passes, release waits while Cutscene.Playing is true; a destroyed
            // camera releases at once.
            if (!camT || (Time.unscaledTime > releaseAt && !Cutscene.Playing)) { Release(); return; }
            // Unscaled time so the camera keeps moving during slow motion.
            var dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            // Frame-rate independent easing: follow 6 at dt 1/60 gives k ≈ 0.095, and the look
            // point's 2.5× rate gives kr ≈ 0.22. The 0.05 cap bounds a hitch to k ≈ 0.26.
            float k = 1f - Mathf.Exp(-follow * dt), kr = 1f - Mathf.Exp(-follow * 2.5f * dt);
            pos = Vector3.Lerp(pos, targetPos, k);
            look = Vector3.Lerp(look, targetLook, kr);
            fov = Mathf.Lerp(fov, targetFov, k);
            roll = Mathf.Lerp(roll, targetRoll, k);
            Aim();
            Apply();
        }

        /// <summary>
        /// Re-applies the shot right before the camera culls, after anything else has moved it.
        /// </summary>
        void PreCull(Camera c)
        {
            if (taken && c == cam) Apply();
        }

        void Apply()
        {
            if (!camT) return;
            var p = pos; var r = rot * Quaternion.Euler(0, 0, roll);
            float left = shakeUntil - Time.unscaledTime;
            if (left > 0f && shakeAmp > 0f)
            {
                // Amplitude fades linearly to zero over the shake: amplitude 0.2, duration 0.5,
                // 0.25 s left gives a = 0.1, so offsets of about ±0.05 and roll of about ±0.7°.
                float a = shakeAmp * Mathf.Clamp01(left / Mathf.Max(0.01f, shakeDur));
                float t = Time.unscaledTime * 37f;
                p += r * new Vector3((Mathf.PerlinNoise(t, 0.3f) - 0.5f) * a,
                                     (Mathf.PerlinNoise(0.7f, t) - 0.5f) * a, 0f);
                r *= Quaternion.Euler(0f, 0f, (Mathf.PerlinNoise(t, t) - 0.5f) * a * 14f);
            }
            camT.position = p; camT.rotation = r;
            if (cam) cam.fieldOfView = fov;
        }

        /// <summary>
        /// Unsubscribes so the static event does not call into a destroyed director.
        /// </summary>
        void OnDestroy() => Camera.onPreCull -= PreCull;
    }
}
