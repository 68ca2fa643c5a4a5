/*
 * Tags a game object with a free-form kind string, nothing more.
 */
using UnityEngine;

namespace NR.Hero
{
    public class HeroDecal : MonoBehaviour
    {
        public string kind;
    }
}
