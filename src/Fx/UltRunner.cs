/*
 * Runs the screen and audio effects of an ult from one persistent object. Gather starts a wind-up
 * that darkens the screen and muffles audio. Hit starts the impact burst: flash, desaturation,
 * chromatic aberration, lens distortion, inversion frames and, for tier 2 and up, a timeScale
 * slow. LateUpdate drives every effect each frame from a private clock, measuring time since the
 * wind-up started and since the hit. Build makes the overlay canvas and the post-processing
 * volumes on first use and retries the volumes until a layer is available.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Landfall.TABS;
using Landfall.TABS.Services;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;

namespace NR.Fx
{
	// Wind-up darkening and the impact burst of an ult: post-processing volumes driven by
	// weight, a screen inversion overlay, a short timeScale slow and a mixer low-pass.
	public class UltRunner : MonoBehaviour
	{
		static UltRunner inst;

		/// <summary>
		/// The lazy accessor creates the host the first time it is read, and again if the host was
		/// destroyed, so callers never see a null instance.
		/// </summary>
		public static UltRunner I
		{
			get
			{
				if (inst) return inst;
				var host = new GameObject("JJK_UltRunner");
				DontDestroyOnLoad(host);
				return inst = host.AddComponent<UltRunner>();
			}
		}

		// ---- effect instances; Volume.weight is the whole dimmer ----
		PostProcessVolume dark, mono, flash, ca, lens;
		ColorGrading flashCg;
		LensDistortion lensFx;
		Canvas canvas;
		RawImage negative;
		AudioMixer mixer;
		/// <summary>
		/// Earliest unscaled time at which Mixer may search again after a failed lookup.
		/// </summary>
		float nextMixerTry;
		bool muffled;
		bool built;
		/// <summary>
		/// -10 marks a state as inactive; clock starts at 100, so these always read as long past.
		/// </summary>
		float gatherFrom = -10f, gatherDue = -10f, gatherKeep = -10f;
		float takenAt = -10f, hitAt = -10f;
		float hold = 0.1f;
		int tier = 1;
		/// <summary>
		/// Effect time advanced by Step in LateUpdate, so a timeScale slow does not stretch the
		/// effects.
		/// </summary>
		float clock = 100f;

		/// <summary>
		/// Uses the capture step while recording; otherwise unscaled delta capped at 0.1 so a hitch
		/// cannot skip a whole curve.
		/// </summary>
		static float Step => Time.captureDeltaTime > 0f ? Time.captureDeltaTime : Mathf.Min(Time.unscaledDeltaTime, 0.1f);

		public void Gather(float seconds)
		{
			float now = clock;
			Build();
			// A repeat Gather before the previous keep time ends only moves the deadline, so the
			// darkening keeps climbing instead of restarting.
			if (now > gatherKeep) gatherFrom = now;
			gatherDue = now + seconds;
			gatherKeep = gatherDue + 1.5f;
		}

		public void Release() => gatherFrom = gatherDue = gatherKeep = -10f;

		public bool Take()
		{
			float now = clock;
			// Cooldown gate: returns true at most once per 1.2 clock seconds.
			if (now - takenAt < 1.2f) return false;
			takenAt = now;
			return true;
		}

		// at is in world space.
		public void Hit(Vector3 at, int tier, float stop)
		{
			// Cancelling the wind-up drops the darkening to zero on the next frame, since Dark
			// returns 0 once gatherFrom is negative.
			Release();
			Build();
			hitAt = clock;
			this.tier = tier;
			hold = stop;

			var cam = CamUtil.Main;
			Vector3 vp = cam ? cam.WorldToViewportPoint(at) : new Vector3(0.5f, 0.5f, 1f);
			// A point behind the camera projects unreliably, so the distortion is centred instead.
			if (vp.z <= 0f) vp = new Vector3(0.5f, 0.5f, 1f);
			if (lensFx)
			{
				lensFx.centerX.value = Mathf.Clamp(vp.x - 0.5f, -0.4f, 0.4f);
				lensFx.centerY.value = Mathf.Clamp(vp.y - 0.5f, -0.4f, 0.4f);
			}
			if (flashCg) flashCg.postExposure.value = tier == 3 ? 1.1f : tier == 2 ? 0.85f : 0.6f;

			// The slow starts just after the hold, so the hold frames run at full timeScale.
			if (tier >= 2) StartCoroutine(Slow(stop + 0.03f, tier == 3 ? 0.3f : 0.45f, tier == 3 ? 0.95f : 0.6f));
		}

		void LateUpdate()
		{
			float now = clock;
			float u = now - hitAt;

			// ---- shared vignette ----
			W(dark, Dark(now));

			if (u < 3f)
			{
				W(mono, Mono(u));
				W(flash, Flash(u));

				// The aberration stays full through the hold, then falls quadratically: hold 0.1
				// and u 0.325 give ease 0.5 and weight 0.25.
				float ease = u < hold ? 0f : Mathf.Clamp01((u - hold) / 0.45f);
				W(ca, (1f - ease) * (1f - ease));

				float lens = Lens(u);
				if (lensFx)
				{
					lensFx.intensity.value = lens;
					lensFx.scale.value = 1f + 0.004f * Mathf.Max(0f, lens);
				}
				// The lens volume is switched off entirely while the distortion is near zero.
				W(this.lens, Mathf.Abs(lens) > 0.05f ? 1f : 0f);

				// Tier 3 inverts twice (0 to 0.05 and 0.1 to 0.14 s), tier 2 once, tier 1 never.
				Negative(tier == 3
					? (u < 0.05f || (u >= 0.1f && u < 0.14f))
					: tier == 2 && u < 0.05f);
			}
			else
			{
				W(mono, 0f); W(flash, 0f); W(ca, 0f); W(this.lens, 0f);
				Negative(false);
				// warm only counts down on frames outside the 3 s hit window: two frames at 0.01,
				// then zero.
				if (warm > 0) // fresh volumes get a few frames of near-zero weight before settling at zero
				{
					warm--;
					if (lensFx) lensFx.intensity.value = warm > 0 ? 0.01f : 0f;
					float e = warm > 0 ? 0.01f : 0f;
					W(this.lens, warm > 0 ? 1f : 0f); W(ca, e); W(mono, e); W(flash, e);
				}
			}

			Muffle(now, u);

			// Re-enables the canvas if something else has disabled it.
			if (canvas && !canvas.enabled) canvas.enabled = true;
			clock += Step;
		}

		// ---- vignette ----
		int warm;

		// Smoothstep in over the wind-up, fades out over half a second after the keep time.
		float Dark(float now)
		{
			if (gatherFrom < 0f || now > gatherKeep + 0.5f) return 0f;
			if (now > gatherKeep) return 1f - (now - gatherKeep) / 0.5f;
			// Reaches full at 1/1.15 of the wind-up: a one-second wind-up is fully dark after
			// about 0.87 s. The span is at least 0.3 s.
			float k = Mathf.Clamp01((now - gatherFrom) / Mathf.Max(0.3f, gatherDue - gatherFrom) * 1.15f);
			return k * k * (3f - 2f * k);
		}

		float Mono(float u)
		{
			// Tiers 2 and 3 stay clear during the first inversion frame, then go fully mono before
			// fading. Tier 1 starts mono at once.
			if (tier == 2) return u < 0.05f ? 0f : (u < 0.12f ? 1f : Mathf.Clamp01(1f - (u - 0.12f) / 0.08f));
			if (tier == 3) return u < 0.05f ? 0f : (u < 0.2f ? 1f : Mathf.Clamp01(1f - (u - 0.2f) / 0.1f));
			return u < 0.06f ? 1f : Mathf.Clamp01(1f - (u - 0.06f) / 0.07f);
		}

		float Flash(float u)
		{
			// The flash starts where the mono phase begins to fade and decays quadratically over
			// len.
			float start = tier == 3 ? 0.20f : (tier == 2 ? 0.12f : 0.06f);
			float len = tier == 3 ? 0.60f : (tier == 2 ? 0.50f : 0.35f);
			if (u < start) return 0f;
			float k = Mathf.Clamp01((u - start) / len);
			return (1f - k) * (1f - k);
		}

		// Ramp to full, hold through the pause, swing past zero and settle.
		float Lens(float u)
		{
			float full = tier == 3 ? 62f : (tier == 2 ? 44f : 28f);
			// Example, tier 3 with hold 0.1: ramps to 62 by 0.03 s, holds to 0.1, swings to -31 by
			// 0.22, and eases back to 0 by 0.52.
			if (u < 0.03f) return full * u / 0.03f;
			if (u < hold) return full;
			float v = u - hold;
			if (v < 0.12f) return Mathf.Lerp(full, -0.5f * full, v / 0.12f);
			if (v < 0.42f) { float k = (v - 0.12f) / 0.3f; return -0.5f * full * (1f - k) * (1f - k); }
			return 0f;
		}

		// ---- inversion ----
		void Negative(bool on)
		{
			if (negative && negative.enabled != on) negative.enabled = on;
		}

		static void W(PostProcessVolume v, float w)
		{
			// Skips tiny changes so an unchanged weight is not rewritten every frame.
			if (v && Mathf.Abs(v.weight - w) > 0.0001f) v.weight = w;
		}

		// ---- slow, muffle, target sight ----
		// Only when nothing is already holding timeScale. Scales the current scale and eases
		// back to it; lets go if something else changes timeScale meanwhile.
		System.Collections.IEnumerator Slow(float after, float slow, float seconds)
		{
			float until = clock + after;
			while (clock < until) yield return null;
			// Waits on the effect clock, then gives up if a slow is running, a cutscene plays,
			// time is already well slowed or a hit stop is active.
			if (slowing || Cutscene.Playing || Time.timeScale < 0.5f || ScreenFx.HitStopBase >= 0f) yield break;

			slowing = true;
			float prev = Time.timeScale, set = prev * slow, t = 0f;
			Time.timeScale = set;
			while (t < seconds)
			{
				yield return null;
				if (Mathf.Abs(Time.timeScale - set) > 0.001f) { slowing = false; yield break; } // replaced: leave it alone
				t += Step;
				float p = Mathf.Clamp01(t / seconds);
				// The squared ease keeps the slow strong early: tier 3 at half time gives 0.3 +
				// 0.7 × 0.25 = 0.475 of prev.
				set = prev * Mathf.Lerp(slow, 1f, p * p);
				Time.timeScale = set;
			}
			// prev is restored only if the last value written here is still in place.
			if (Mathf.Abs(Time.timeScale - set) < 0.001f) Time.timeScale = prev;
			slowing = false;
		}

		/// <summary>
		/// Allows one Slow coroutine to hold timeScale at a time.
		/// </summary>
		bool slowing;

		void Muffle(float now, float u)
		{
			float lowpass = 22000f;
			if (gatherFrom > 0f && now <= gatherKeep)
			{
				// Over the last 0.45 s before the wind-up deadline, the cutoff falls from 22000 to
				// 2400 Hz.
				float g = Mathf.Clamp01((now - (gatherDue - 0.45f)) / 0.45f);
				lowpass = LogLerp(22000f, 2400f, g);
			}
			if (u < 3.2f)
			{
				// Takes the lower of the wind-up cutoff and the tier curve, so the stronger muffle
				// wins. Tier 1 adds no muffle.
				if (tier == 3)
					lowpass = Mathf.Min(lowpass,
						u < 0.20f ? 22000f :
						u < 0.35f ? LogLerp(22000f, 650f, (u - 0.20f) / 0.15f) :
						u < 0.85f ? 650f :
						LogLerp(650f, 22000f, (u - 0.85f) / 1.9f));
				else if (tier == 2)
					lowpass = Mathf.Min(lowpass,
						u < 0.18f ? 22000f :
						u < 0.30f ? LogLerp(22000f, 1300f, (u - 0.18f) / 0.12f) :
						u < 0.55f ? 1300f :
						LogLerp(1300f, 22000f, (u - 0.55f) / 1.3f));
			}

			bool engaged = lowpass < 21900f;
			// The mixer is looked up only while muffling or while a muffle is being released.
			if (!engaged && !muffled) return;
			var m = Mixer();
			if (!m) return;
			// The reset to 22000 is written only while timeScale is above 0.9.
			if (engaged || Time.timeScale > 0.9f) m.SetFloat("LowPass", engaged ? lowpass : 22000f);
			muffled = engaged;
		}

		/// <summary>
		/// Interpolates in log space: halfway from 22000 to 650 gives about 3780 Hz, not 11325.
		/// </summary>
		static float LogLerp(float a, float b, float x)
			=> Mathf.Exp(Mathf.Lerp(Mathf.Log(a), Mathf.Log(b), Mathf.Clamp01(x)));

		AudioMixer Mixer()
		{
			// A failed lookup is retried at most every 5 unscaled seconds.
			if (mixer || Time.unscaledTime < nextMixerTry) return mixer;
			nextMixerTry = Time.unscaledTime + 5f;
			try
			{
				var t = ServiceLocator.GetService<ITimeService>();
				var f = t?.GetType().GetField("m_audioMixer", BindingFlags.NonPublic | BindingFlags.Instance);
				// Reads the time service's private mixer field by reflection and keeps it only if
				// it exposes a LowPass parameter.
				if (f?.GetValue(t) is AudioMixer m && m && m.GetFloat("LowPass", out _)) mixer = m;
			}
			catch { }
			return mixer;
		}

		// ---- build ----
		void Build()
		{
			// The overlay stays even when the volumes will not build: negative carries no layer.
			if (!canvas)
			{
				canvas = gameObject.AddComponent<Canvas>();
				canvas.renderMode = RenderMode.ScreenSpaceOverlay;
				canvas.sortingOrder = 32010;
				var mat = NegativeMat();
				if (mat)
				{
					var go = new GameObject("negative");
					go.transform.SetParent(transform, false);
					negative = go.AddComponent<RawImage>();
					negative.texture = Texture2D.whiteTexture;
					negative.color = Color.white;
					negative.raycastTarget = false;
					negative.material = mat;
					var rt = negative.rectTransform;
					rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
					rt.offsetMin = rt.offsetMax = Vector2.zero;
					negative.enabled = false;
				}
			}
			if (built) return;
			built = true;

			try
			{
				int layer = PostFx.Layer();
				// Leaves built false so a later Gather, Hit or Start tries again.
				if (layer < 0) { built = false; return; } // no layer yet: retry on the next call

				var cg = New<ColorGrading>();
				cg.postExposure.Override(-0.35f);
				cg.saturation.Override(-60f);
				cg.contrast.Override(15f);
				var vg = New<Vignette>();
				vg.intensity.Override(0.32f);
				vg.smoothness.Override(0.5f);
				vg.color.Override(Color.black);
				// Priorities rise 1210 to 1250, so later volumes apply over earlier ones where
				// they overlap.
				dark = Vol(layer, 1210f, cg, vg);

				var mono = New<ColorGrading>();
				mono.saturation.Override(-100f);
				mono.contrast.Override(70f);
				mono.postExposure.Override(-0.7f);
				this.mono = Vol(layer, 1220f, mono);

				flashCg = New<ColorGrading>();
				flashCg.postExposure.Override(1.2f);
				flashCg.saturation.Override(12f);
				flash = Vol(layer, 1230f, flashCg);

				var ca = New<ChromaticAberration>();
				ca.intensity.Override(1f);
				this.ca = Vol(layer, 1240f, ca);

				lensFx = New<LensDistortion>();
				lensFx.intensity.Override(0f);
				lensFx.centerX.Override(0f);
				lensFx.centerY.Override(0f);
				lensFx.scale.Override(1f);
				lens = Vol(layer, 1250f, lensFx);

				// Starts the short near-zero settling run that LateUpdate counts down.
				warm = 3;
			}
			catch (Exception e) { NRPlugin.Log.LogWarning("ult volumes: " + e.Message); }
		}

		void Start() => Build();

		internal static T New<T>() where T : PostProcessEffectSettings
		{
			var s = ScriptableObject.CreateInstance<T>();
			// Forces the effect on; each volume's weight then acts as its only on/off control.
			s.enabled.Override(true);
			return s;
		}

		internal static PostProcessVolume Vol(int layer, float priority, params PostProcessEffectSettings[] fx)
		{
			var v = PostProcessManager.instance.QuickVolume(layer, priority, fx);
			// Created at zero weight and kept across scene loads, like the host.
			v.weight = 0f;
			DontDestroyOnLoad(v.gameObject);
			return v;
		}

		// White drawn with (1 - dst, 0) blending inverts whatever is behind it.
		static Material NegativeMat()
		{
			var sh = Shader.Find("Hidden/Internal-Colored");
			if (!sh) return null;
			var m = new Material(sh) { name = "JJK_ui_negative" };
			// For white source the blend gives 1 × (1 - dst) + dst × 0 = 1 - dst.
			m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusDstColor);
			m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
			m.SetInt("_ZWrite", 0);
			m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always); // screen aligned, over everything
			m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
			return m;
		}
	}
}
