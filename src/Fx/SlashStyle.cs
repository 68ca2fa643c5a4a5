/*
 * Lists five slash colour schemes, from black and white to plain white.
 */
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS.AI.Components;
using TMPro;
using NR.Abilities;
using NR.Content;

namespace NR.Fx
{
    public enum SlashStyle { BlackWhite, RedBlack, Red, Orange, White }
}
