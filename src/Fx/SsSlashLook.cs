/*
 * Lists slash looks: Auto alongside five named styles.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace NR.Fx
{
    public enum SsSlashLook { Auto, Steel, Lightning, Susanoo, BlackFlame, Chidori }
}
