/*
 * Lists travel modes: walk, run, fly, swap, or none.
 */
using UnityEngine;
using TMPro;
using Landfall.TABS;
using NR.Fx;

namespace NR.Hero
{
    public enum TravelMode { Walk, Run, Fly, Swap, None }
}
