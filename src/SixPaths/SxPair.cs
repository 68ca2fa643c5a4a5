/*
 * Bundles the two partners and their foes with derived positions and phase tests that the combos
 * read.
 */
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace NR.SixPaths
{
    // The pair as the combat layer sees it.
    public class SxPair
    {
        public SnLook N;
        public SsLook S;
        public List<Unit> Foes = new List<Unit>();

        public Unit NU { get { return N ? N.Unit : null; } }
        public Unit SU { get { return S ? S.Unit : null; } }
        /// <summary>
        /// Uses the avatar's position when it exists, then the unit's, then the origin.
        /// </summary>
        public Vector3 NPos { get { return (N && N.Avatar) ? N.Avatar.transform.position : (NU ? Combat.Pos(NU) : Vector3.zero); } }
        public Vector3 SPos { get { return (S && S.Avatar) ? S.Avatar.transform.position : (SU ? Combat.Pos(SU) : Vector3.zero); } }
        public Vector3 Mid  { get { return (NPos + SPos) * 0.5f; } }

        /// <summary>
        /// NOne and SOne mean phase 1 with no avatar out; NRiding and SComplete need the given
        /// phase and an avatar with a body.
        /// </summary>
        public bool NOne     { get { return N && N.Phase == 1 && !N.Kurama; } }
        public bool NRiding  { get { return N && N.Phase >= 2 && N.Riding && N.Kurama && N.Kurama.Body; } }
        public bool SOne     { get { return S && S.Phase == 1 && !S.Susanoo; } }
        public bool SArmoured { get { return S && S.Susanoo && S.Susanoo.Body && S.SusanooStage >= 1; } }
        public bool SComplete { get { return S && S.Phase >= 3 && S.Susanoo && S.Susanoo.Body && S.SusanooStage >= 2; } }

        /// <summary>
        /// Identifies the pair by both instance ids, with 0 for a missing partner.
        /// </summary>
        public string Key { get { return (N ? N.GetInstanceID() : 0) + ":" + (S ? S.GetInstanceID() : 0); } }
    }
}
