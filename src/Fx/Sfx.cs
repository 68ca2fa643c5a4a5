/*
 * Plays one-shot and looping gameplay sounds by spawning a temporary GameObject with an
 * AudioSource for each play. Names are resolved either through the game's SoundBank, cached per
 * reference, or through JAssets. Every play goes through Play, which drops a repeat of the same
 * name that arrives sooner than a minimum interval and scales volume by the plugin's sfx setting.
 * The gameplay helpers stack several Play calls with optional recorded families via Rec, which
 * keeps its own per-family throttle. Non-looping sources destroy themselves after the clip's
 * pitch-adjusted length, while looping ones stay until the caller removes them, for instance with
 * FadeOut.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace NR.Fx
{
    /// <summary>
    /// Gameplay sound system backed by the game's SoundBank.
    /// A name containing '/' is a native SoundEffect reference
    /// (e.g. "Effects/Explosion"); any other name is an imported clip
    /// ("explosion_big", "slash_0"...). Optional recorded families
    /// ("rec_boom_0", "rec_boom_1"...) are layered on top when present.
    /// </summary>
    public static class Sfx
    {
        /// <summary>
        /// Mixer group shared by every spawned source, looked up lazily from the first SoundBank
        /// category.
        /// </summary>
        static AudioMixerGroup group;
        static bool groupSearched;
        static AudioMixerGroup Group
        {
            get
            {
                // The lookup runs only once because groupSearched is set: a null result or an
                // exception is never retried, and sources then play with no mixer group assigned.
                if (group != null || groupSearched) return group;
                groupSearched = true;
                try
                {
                    SoundPlayer sp = ServiceLocator.GetService<SoundPlayer>();
                    if (sp != null && sp.soundBank != null && sp.soundBank.Categories != null && sp.soundBank.Categories.Length > 0)
                        group = sp.soundBank.Categories[0].categoryMixerGroup;
                }
                catch { }
                return group;
            }
        }

        /// <summary>
        /// Unscaled time of the last successful Play for each exact name, used by the per-name
        /// throttle.
        /// </summary>
        static readonly Dictionary<string, float> lastPlayed = new Dictionary<string, float>();
        /// <summary>
        /// Maps a soundbank reference to its usable clips; a null result is stored too, so a
        /// missing reference is looked up only once.
        /// </summary>
        static readonly Dictionary<string, AudioClip[]> native = new Dictionary<string, AudioClip[]>();

        // -------------------- recorded clip families --------------------

        static readonly Dictionary<string, int> famCount = new Dictionary<string, int>();
        /// <summary>
        /// Unscaled time of the last Rec for each family, kept apart from Play's per-name
        /// timestamps.
        /// </summary>
        static readonly Dictionary<string, float> famLast = new Dictionary<string, float>();

        /// <summary>
        /// Number of consecutive sfx/&lt;family&gt;_&lt;i&gt;.wav files available
        /// (at most 16). The result is cached per family.
        /// </summary>
        static int Fam(string family)
        {
            if (famCount.TryGetValue(family, out int n)) return n;
            n = 0;
            while (n < 16 && JAssets.Has("sfx/" + family + "_" + n + ".wav")) n++;
            // A count of zero is cached as well, so a family without files is probed only on its
            // first use.
            famCount[family] = n;
            return n;
        }

        /// <summary>
        /// Plays a random clip of a recorded family. Returns null when the
        /// family has no files, when it played again too soon, or when
        /// the clip could not be played.
        /// </summary>
        static AudioSource Rec(string family, Vector3 p, float vol, float pitch, float minDist = 6f, float maxDist = 160f, float minInterval = 0.05f)
        {
            int n = Fam(family);
            if (n == 0) return null;
            // The stamp is written before Play runs, so a family play that fails still blocks that
            // family for minInterval.
            if (famLast.TryGetValue(family, out float t) && Time.unscaledTime - t < minInterval) return null;
            famLast[family] = Time.unscaledTime;
            // Throttling has already happened per family, so Play gets an interval of 0, and an
            // elapsed time is never below 0.
            return Play(family + "_" + Random.Range(0, n), p, vol, pitch, minDist, maxDist, false, null, 0.75f, 0f);
        }

        // -------------------- native bank clips --------------------

        static AudioClip[] Native(string soundRef)
        {
            if (native.TryGetValue(soundRef, out AudioClip[] c)) return c;
            c = null;
            try
            {
                SoundPlayer sp = ServiceLocator.GetService<SoundPlayer>();
                SoundEffectInstance se = sp != null && sp.soundBank ? sp.soundBank.GetSoundEffect(soundRef) : null;
                // Only the first clip type of the effect is used.
                if (se != null && se.clipTypes != null && se.clipTypes.Length > 0 && se.clipTypes[0].clips != null)
                {
                    List<AudioClip> list = new List<AudioClip>();
                    // The implicit bool test on UnityEngine.Object skips null and destroyed clips,
                    // and an effect whose clips are all missing caches null.
                    foreach (AudioClip x in se.clipTypes[0].clips) if (x) list.Add(x);
                    if (list.Count > 0) c = list.ToArray();
                }
            }
            catch { }
            native[soundRef] = c;
            return c;
        }

        /// <summary>A soundbank reference ("Effects/X") or an imported name.</summary>
        static AudioClip Resolve(string name)
        {
            // Any '/' sends the name to the soundbank, so an imported clip name containing one
            // cannot be reached.
            if (name.IndexOf('/') >= 0)
            {
                AudioClip[] c = Native(name);
                return c != null ? c[Random.Range(0, c.Length)] : null;
            }
            return JAssets.Clip(name);
        }

        public static bool Has(string name)
        {
            // For imported names, existence is checked on the .wav path, while Resolve passes the
            // bare name to JAssets.Clip.
            if (name.IndexOf('/') < 0) return JAssets.Has("sfx/" + name + ".wav");
            return Native(name) != null;
        }

        /// <param name="pos">World position.</param>
        /// <param name="vol">0..1 volume (multiplied by the setting).</param>
        /// <param name="pitch">Pitch.</param>
        /// <param name="minDist">Meters at full level.</param>
        /// <param name="maxDist">Meters at silence.</param>
        /// <param name="loop">Looping source.</param>
        /// <param name="follow">Parent the source to this transform.</param>
        /// <param name="spatial">0 = flat/2D, 1 = full 3D.</param>
        /// <param name="minInterval">Drop plays closer together than this (seconds).</param>
        public static AudioSource Play(string name, Vector3 pos, float vol = 1f, float pitch = 1f, float minDist = 6f, float maxDist = 160f, bool loop = false, Transform follow = null, float spatial = 0.75f, float minInterval = 0.03f)
        {
            // A volume setting of zero or below silences everything before any clip is resolved or
            // any throttle stamp is taken.
            if (NRPlugin.CfgSfxVolume.Value <= 0f || string.IsNullOrEmpty(name)) return null;
            // Looping sources skip the throttle. With the default 0.03 s, a second "slash_0" 0.02
            // s after the first returns null.
            if (!loop && lastPlayed.TryGetValue(name, out float t) && Time.unscaledTime - t < minInterval) return null;
            AudioClip clip = Resolve(name);
            if (!clip) return null;
            // The stamp is taken only after a clip has been found, so failed lookups do not block
            // later attempts.
            lastPlayed[name] = Time.unscaledTime;

            GameObject go = new GameObject("JJK_sfx_" + name);
            go.transform.position = pos;
            // The follow component is added only when a transform is given, otherwise the sound
            // stays at pos.
            if (follow) go.AddComponent<FxFollow>().target = follow;
            AudioSource src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = vol * NRPlugin.CfgSfxVolume.Value;
            src.pitch = pitch;
            src.spatialBlend = spatial;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.loop = loop;
            src.outputAudioMixerGroup = Group;
            src.Play();
            // Lifetime is the clip length stretched by pitch plus a 0.15 s tail: a 2 s clip at
            // pitch 0.5 lives 4.15 s. A pitch below 0.05 counts as 0.05 in the division.
            if (!loop) go.AddComponent<SfxEnd>().left = clip.length / Mathf.Max(0.05f, pitch) + 0.15f;
            return src;
        }

        /// <summary>
        /// Counts down in unscaled time, so sounds are removed even while the game's time scale is
        /// zero.
        /// </summary>
        private class SfxEnd : MonoBehaviour
        {
            public float left;
            void Update()
            {
                left -= Time.unscaledDeltaTime;
                if (left <= 0f) Destroy(gameObject);
            }
        }

        /// <summary>First listed sound that exists plays; silence otherwise.</summary>
        public static AudioSource Any(Vector3 pos, float vol, float pitch, params string[] names)
        {
            // Only the first existing name plays, using Play's default distances, spatial blend
            // and throttle.
            foreach (string n in names) if (Has(n)) return Play(n, pos, vol, pitch);
            return null;
        }

        /// <summary>Flat non-spatial sound for UI.</summary>
        public static AudioSource Ui(string name, float vol = 1f, float pitch = 1f, bool loop = false)
        {
            Camera cam = CamUtil.Main;
            // A spatial blend of 0 makes the sound flat, the source follows the camera, and an
            // interval of 0 turns off throttling.
            return Play(name, cam ? cam.transform.position : Vector3.zero, vol, pitch, 10f, 300f, loop, cam ? cam.transform : null, 0f, 0f);
        }

        /// <summary>Fades a (looping) source out over time, then destroys it.</summary>
        public static void FadeOut(AudioSource a, float time)
        {
            if (!a) return;
            // An existing fader is reused, so calling FadeOut again restarts the fade from the
            // current volume.
            SfxFade f = a.gameObject.GetComponent<SfxFade>(); if (!f) f = a.gameObject.AddComponent<SfxFade>();
            f.src = a;
            f.time = time;
            f.v0 = a.volume;
            f.t = 0f;
        }
        private class SfxFade : MonoBehaviour
        {
            public AudioSource src;
            public float time;
            public float v0;
            public float t;
            void Update()
            {
                t += Time.unscaledDeltaTime;
                // The volume ramps down linearly from the starting volume, so halfway through the
                // time the source is at half of v0.
                if (src) src.volume = v0 * Mathf.Clamp01(1f - t / time);
                // Once the time has passed, the whole GameObject is destroyed, not only the
                // source, even if the source is already gone.
                if (t >= time) Destroy(gameObject);
            }
        }

        // -------------------- gameplay helpers --------------------

        static readonly string[] punches = { "punch_light_0", "punch_light_1", "punch_light_2" };

        public static void Punch(Vector3 p, bool heavy, float vol = 0.8f)
        {
            if (heavy)
            {
                // A heavy hit stacks a heavy punch, a bone crack when those clips exist and a
                // quieter recorded thud, and each layer has its own throttle.
                Play(Random.value < 0.5f ? "punch_heavy_0" : "punch_heavy_1", p, vol, Random.Range(0.92f, 1.08f), 6f, 160f, false, null, 0.75f, 0.02f);
                if (Has("bone_hit_0")) Play(Random.value < 0.5f ? "bone_hit_0" : "bone_hit_1", p, vol * 0.7f, Random.Range(0.95f, 1.1f), 6f, 160f, false, null, 0.75f, 0.05f);
                Rec("rec_thud", p, vol * 0.5f, Random.Range(1f, 1.2f), 6f, 140f, 0.06f);
            }
            else
            {
                Play(punches[Random.Range(0, punches.Length)], p, vol, Random.Range(0.9f, 1.15f), 6f, 160f, false, null, 0.75f, 0.02f);
            }
        }

        public static void Whoosh(Vector3 p, float vol = 0.4f, float pitch = 1.15f)
        {
            // Picks whoosh_0 to whoosh_2 and jitters the given pitch by -8% to +10%.
            Play("whoosh_" + Random.Range(0, 3), p, vol, pitch * Random.Range(0.92f, 1.1f), 6f, 160f, false, null, 0.75f, 0.02f);
            // The recorded layer clamps pitch to the range 0.8 to 1.2 before its own random
            // lowering.
            Rec("rec_swish", p, vol * 1.1f, Mathf.Clamp(pitch, 0.8f, 1.2f) * Random.Range(0.8f, 1f), 6f, 120f, 0.04f);
        }

        /// <summary>Shared impact: crater impact (or heavy punch) + rock/explosion layer + rubble + recorded thud/debris.</summary>
        public static void Impact(Vector3 p, float size)
        {
            // Volume grows with size and is clamped: size 2 gives 0.95, and size 4 gives 1.35,
            // which is capped at 1.2.
            float vol = Mathf.Clamp(0.55f + size * 0.2f, 0.5f, 1.2f);
            // Larger impacts sound deeper, with pitch falling linearly from 1.12 at size 0.8 to
            // 0.9 at size 5. Size 2 gives about 1.057 before jitter.
            float pitch = Mathf.Lerp(1.12f, 0.9f, Mathf.InverseLerp(0.8f, 5f, size)) * Random.Range(0.94f, 1.06f);
            // Crater tier by size: below 1.7 plays _0, below 3.4 plays _1, otherwise _2. Without
            // crater clips, a heavy punch at 0.8 of the pitch plays instead.
            if (Has("crater_impact_0"))
                Play("crater_impact_" + (size < 1.7f ? 0 : size < 3.4f ? 1 : 2), p, vol, pitch, 8f, 220f, false, null, 0.75f, 0.08f);
            else
                Play("punch_heavy_" + Random.Range(0, 2), p, vol, pitch * 0.8f, 8f, 200f, false, null, 0.75f, 0.08f);
            // The native layer switches to the rock sound above size 2.2.
            Play(size > 2.2f ? "Projectiles/CatapultRock" : "Effects/DarkPeasantThrowDownExplosion", p, vol * 0.75f, pitch, 8f, 220f, false, null, 0.75f, 0.1f);
            if (size > 3.2f) Play("Effects/ExplosionIceGiant", p, 0.6f, 0.85f, 10f, 260f, false, null, 0.75f, 0.2f);
            if (Has("rubble_0")) Play("rubble_" + Random.Range(0, 2), p, vol * 0.5f, 1f, 6f, 120f, false, null, 0.75f, 0.25f);
            Rec("rec_thud", p, vol * 0.8f, pitch * 0.9f, 8f, 220f, 0.08f);
            // Debris plays only above size 1.2, with a longer family throttle so bursts of impacts
            // do not pile it up.
            if (size > 1.2f) Rec("rec_debris", p, vol * 0.55f, Random.Range(0.85f, 1.05f), 8f, 200f, 0.15f);
        }

        /// <summary>Slash/thrust sound. <paramref name="heavy"/> = cut through a foe.</summary>
        public static void Slash(Vector3 p, bool heavy = false, float vol = 0.8f)
        {
            if (heavy)
            {
                Any(p, vol, Random.Range(0.95f, 1.05f), "slash_heavy", "whoosh_2");
                Play("Effects/Slice", p, vol * 0.7f, Random.Range(0.9f, 1.05f), 6f, 180f, false, null, 0.75f, 0.08f);
                Rec("rec_ring", p, vol * 0.55f, Random.Range(0.92f, 1.02f), 6f, 200f, 0.08f);
                if (Random.value < 0.35f) Rec("rec_clash", p, vol * 0.3f, Random.Range(0.9f, 1.05f), 6f, 180f, 0.1f);
            }
            else
            {
                if (Has("slash_0")) Play("slash_" + Random.Range(0, 4), p, vol, Random.Range(0.92f, 1.12f), 6f, 160f, false, null, 0.75f, 0.03f);
                else Play("whoosh_1", p, vol, 1.5f, 6f, 160f, false, null, 0.75f, 0.03f);
                if (Random.value < 0.35f) Play("Effects/Slice", p, vol * 0.45f, Random.Range(1f, 1.2f), 6f, 150f, false, null, 0.75f, 0.12f);
                Rec("rec_slash", p, vol * 0.5f, Random.Range(0.95f, 1.15f), 6f, 150f, 0.05f);
            }
        }

        /// <summary>Shared explosion: blast + fire/impact layers, size-scaled volume.</summary>
        public static void Explosion(Vector3 p, float size)
        {
            // Size 3 gives 0.7 + 0.36 = 1.06, and the clamp keeps volume between 0.6 and 1.2.
            float vol = Mathf.Clamp(0.7f + size * 0.12f, 0.6f, 1.2f);
            // Big blasts use a spatial blend of 0.5 and a 400 m range, so they stay audible
            // farther away than small ones.
            if (size >= 2.5f)
            {
                Any(p, vol, 1f, "explosion_big", "red_blast");
                Play("Effects/TankExplosion", p, vol * 0.9f, 0.9f, 14f, 400f, false, null, 0.5f, 0.2f);
                Play("Effects/ExplosionIceGiant", p, vol * 0.8f, 0.8f, 14f, 400f, false, null, 0.5f, 0.2f);
                // Both rec_boom calls pass an interval of 0, and an elapsed time of 0 is not below
                // 0, so the second, lower-pitched copy still plays in the same frame.
                Rec("rec_boom", p, vol * 0.85f, Random.Range(0.6f, 0.72f), 14f, 400f, 0f);
                Rec("rec_boom", p, vol * 0.6f, Random.Range(0.42f, 0.5f), 14f, 400f, 0f);
            }
            else
            {
                Any(p, vol, Random.Range(0.95f, 1.1f), "red_blast", "explosion_big");
                Play("Effects/Explosion", p, vol * 0.8f, Random.Range(0.9f, 1.05f), 10f, 260f, false, null, 0.75f, 0.15f);
                // Small blasts keep a 0.12 s family throttle, so a chain of small explosions
                // triggers fewer recorded booms.
                Rec("rec_boom", p, vol * 0.7f, Random.Range(0.8f, 0.95f), 10f, 260f, 0.12f);
            }
        }
    }
}
