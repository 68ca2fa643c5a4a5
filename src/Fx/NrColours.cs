/*
 * Defines the colour sets the effects draw with. A tone bundles core, body and dark colours with a
 * glow factor, and NrTones holds the shared tones plus single smoke, dust and rock colours as
 * static readonly values.
 */
using UnityEngine;

namespace NR.Fx
{
	public struct NrTone
	{
		public Color core, body, dark;
		public float glow;
		/// <summary>
		/// Each of the three strings goes through NrK.Hex in the order core, body, dark; glow is
		/// stored unchanged.
		/// </summary>
		public NrTone(string core, string body, string dark, float glow)
		{
			this.core = NrK.Hex(core); this.body = NrK.Hex(body); this.dark = NrK.Hex(dark); this.glow = glow;
		}
	}

	// The kit's colour palettes.
	public static class NrTones
	{
		public static readonly NrTone Blue = new NrTone("E4F7FF", "2E9CFF", "0B2FB4", 2.2f);
		public static readonly NrTone Red = new NrTone("FFE69A", "FF2E0C", "780606", 1.6f);
		public static readonly NrTone Wind = new NrTone("FFFFFF", "A9DBFF", "4C7DB8", 1.7f);
		public static readonly Color Ember = NrK.Hex("3E0306");
		public static readonly Color SmokeWhite = NrK.Hex("EFEFEF");
		public static readonly Color SmokeLight = NrK.Hex("C6C6C6");
		public static readonly Color SmokeMid = NrK.Hex("9C9C9C");
		public static readonly Color Dust = NrK.Hex("C7BA92"); // slightly warm sand
		public static readonly Color DustPale = NrK.Hex("E0D8BF");
		public static readonly Color Rock = NrK.Hex("67625A");
	}
}
