/*
 * Maps emotion names to HeroFace values by switching on SnContent.OwnFace. With OwnFace set, Get
 * looks names up in a fixed table and falls back to "neutral" for null or unknown names. Without
 * it, Get takes the shared NrFace entry and sets cyber to 2. CanBlink and BlinkCells give the
 * rig-specific eye rules that go with whichever sheet is in use.
 */
using NR.Hero;
using NR.Selbezo;
using NB = System.Collections.Generic;

namespace NR.SixPaths {
	// Face picker for the Six-Paths performances — the rich faces when the pack armed OwnFace,
	// otherwise the borrowed face sheet.
	public static class SnFace {
		// material flavor the caller asks for: 1 = own face material, 2 = classic material
		public static int Mark => SnContent.OwnFace ? 1 : 2;
		/// <summary>
		/// Both "grin" and "happy" map to the same face, and "shout" and "yell" differ only in the
		/// mouth.
		/// </summary>
		static readonly NB.Dictionary<string, HeroFace> own = new NB.Dictionary<string, HeroFace>() {
			{ "neutral", new HeroFace(FaceSheet.Neutral, 0, 0) },
			{ "determined", new HeroFace(FaceSheet.Determined, Eye.Intense, Mouth.Calm) },
			{ "angry", new HeroFace(FaceSheet.Angry, Eye.Angry, Mouth.Open) },
			{ "shout", new HeroFace(FaceSheet.Attack, Eye.Angry, Mouth.Shout) },
			{ "grin", new HeroFace(FaceSheet.Happy, Eye.Intense, Mouth.Smile) },
			{ "happy", new HeroFace(FaceSheet.Happy, Eye.Intense, Mouth.Smile) },
			{ "smirk", new HeroFace(FaceSheet.Smirk, Eye.Focused, Mouth.Intense) },
			{ "focus", new HeroFace(FaceSheet.Focus, Eye.Strain, Mouth.Calm) },
			{ "effort", new HeroFace(FaceSheet.Effort, Eye.Strain, Mouth.Determined) },
			{ "pain", new HeroFace(FaceSheet.Pain, Eye.Cross, Mouth.Pain) },
			{ "wince", new HeroFace(FaceSheet.Wince, Eye.Angry, Mouth.Open) },
			{ "closed", new HeroFace(FaceSheet.Closed, 0, 0) },
			{ "blink", new HeroFace(FaceSheet.Blink, 0, 0) },
			{ "dead", new HeroFace(FaceSheet.Dead, 0, Mouth.Slack, cyber: 3) },
			{ "surprised", new HeroFace(FaceSheet.Surprised, Eye.Wide, Mouth.Wide) },
			{ "calm", new HeroFace(FaceSheet.Calm, 0, Mouth.Shut) },
			{ "yell", new HeroFace(FaceSheet.Attack, Eye.Angry, Mouth.Yell) },
			{ "shocked", new HeroFace(FaceSheet.Shocked, Eye.Wide, Mouth.Open) },
			{ "rage", new HeroFace(FaceSheet.Angry, Eye.Angry, Mouth.Determined, cyber: 2) },
		};

		public static HeroFace Get(string name) {
			if (!SnContent.OwnFace) {
				var o = NrFace.Get(name, false);
				o.cyber = 2;
				return o;
			}
			HeroFace f;
			return name != null && own.TryGetValue(name, out f) ? f : own["neutral"];
		}

		public static bool CanBlink(int eye) {
			// Own rig: eye values up to 7, or 13 to 15. Classic rig: up to 5 except 4, or 12 to
			// 15.
			return SnContent.OwnFace ? eye <= 7 || eye >= 13 && eye <= 15 : eye <= 5 && eye != 4 || eye >= 12 && eye <= 15;
		}

		// half-closed and shut cells per rig: own rig 11/10, classics 10/9
		public static void BlinkCells(int eye, out int half, out int shut) {
			// The eye argument does not affect the result; only the rig flag does.
			if (SnContent.OwnFace) { half = 11; shut = 10; } else { half = 10; shut = 9; }
		}
	}
}
