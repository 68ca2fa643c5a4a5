/*
 * Lists eight hand poses, from relaxed and fist to grip and peace.
 */
using UnityEngine; using System; using System.Collections.Generic;
namespace NR.Content
{
    public enum HandPose { Relaxed, Fist, Sign, Point, Open, Flick, Grip, Peace }
}
