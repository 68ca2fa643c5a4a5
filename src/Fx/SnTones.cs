using UnityEngine;

namespace NR.Fx
{
    /// <summary>The suite's shared palette in one place: the gold, the lava and its crust, the beast violet, the blade white, the avatar's own colours and the dust.</summary>
    public static class SnTones
    {
        /// <summary>The strong gold's core→body→ember — fire for the fusion, the transfer, the cloak.</summary>
        public static readonly NrTone Gold = new NrTone("FFF0A8", "FFB414", "E85A08", 1.6f);
        /// <summary>
        /// A lone dark ember colour, kept apart from the gold tone.
        /// </summary>
        public static readonly Color Ember = NrK.Hex("9A3A06");
        public static readonly NrTone Lava = new NrTone("FFEC94", "FF5210", "7A1606", 1.8f);
        /// <summary>
        /// Two crust shades, dark and light, to go with the lava.
        /// </summary>
        public static readonly Color Crust = NrK.Hex("3E2E28"), CrustLight = NrK.Hex("614E44");
        public static readonly NrTone Beast = new NrTone("E6E2FF", "5E46FF", "24167A", 1.6f);
        /// <summary>
        /// The beast tone's deep core, darker than its dark stop.
        /// </summary>
        public static readonly Color BeastCore = NrK.Hex("140C2E");
        public static readonly NrTone Blade = new NrTone("FFFFFF", "E4F2FF", "FFB41A", 1.7f);
        /// <summary>
        /// A very dark colour with a warm cast.
        /// </summary>
        public static readonly Color OrbBlack = NrK.Hex("1E1A10");
        /// <summary>The avatar's fill, used for anything constructed about him, such as the fusion ghosts.</summary>
        public static readonly Color AvatarFill = NrK.Hex("FFBE24");
        /// <summary>The warrior's darker face: his back.</summary>
        public static readonly Color AvatarBack = NrK.Hex("FF6A0A");
        /// <summary>
        /// The avatar's rim, marking and eye colours.
        /// </summary>
        public static readonly Color AvatarRim = NrK.Hex("FF5A08"), AvatarMark = NrK.Hex("2C170A"), AvatarEye = NrK.Hex("FFF6D6");
        /// <summary>
        /// The dust tone has a last value of 1, lower than the fire tones.
        /// </summary>
        public static readonly NrTone Dust = new NrTone("F4ECD6", "CDBF98", "857858", 1f);
    }
}
