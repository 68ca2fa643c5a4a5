/*
 * Declares two enums, five blend modes and eight crater kinds, ranging from classic and pit to
 * erase and lava.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using TMPro;
using Landfall.TABS;
using Landfall.TABS.GameState;
using Landfall.TABS.AI.Components;
using NR.Content;
using NR.Anim;
namespace NR.Fx
{
    public enum Blend { Additive, Alpha, Premultiply, Opaque, Cutout }

    public enum CraterKind { Classic, Pit, Fragments, Gouge, ShockRing, Giant, Erase, Lava }
}
