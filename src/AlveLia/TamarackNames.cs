/*
 * Holds compile-time string constants for scene object paths, place labels and a key, plus a
 * two-member enum, Lamp and Fire.
 */
using UnityEngine;

namespace AlveLia {
    internal static class TamarackNames {
        internal const string IslandPath = "_shifting world/Dalkey Island (Martello Tower)";
        internal const string Camp = "Tamarack camp (Martello Tower)";
        internal const string OfficeName = "office (Tamarack camp)";
        /// <summary>
        /// Concatenation yields a camp-relative path, "Tamarack camp (Martello Tower)/office
        /// (Tamarack camp)", so renaming Camp or OfficeName changes it.
        /// </summary>
        internal const string Office = Camp + "/" + OfficeName;
        internal const string PadName = "stacking ground (Tamarack camp)";
        /// <summary>
        /// Built like Office, so it follows any change to Camp.
        /// </summary>
        internal const string Pad = Camp + "/" + PadName;
        internal const string FarmKey = "SailwindFarming.tamarack.farm";
        internal const int Coin = 2;

        internal const string BigIsland = "Tamarack";
        internal const string CampName = "Tamarack";
        internal const string Lighthouse = "Dalkey Lighthouse";
        internal const string Chain = "Dalkey Islands";
        internal const string Lagoon = "Tamarack Lagoon";
    }
}

namespace TamarackIsland {
    public enum LhKind {
        Lamp, Fire,
    }
}
