/*
 * Lays search offsets on a square grid centred on the cast point, with spacing of at least 2.
 * Example: radius 12 gives spacing 2 and half-width 6, so a 13 by 13 grid, and index 0 maps to the
 * centre.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>Split one fishing cast into bounded cumulative water passes.</summary>
    internal static class NpcFishingSearch
    {
        internal const int CandidatesPerPass = 1;
        internal static float Spacing(float radius) { return Mathf.Max(2f, radius / 12f); }
        internal static int HalfWidth(float radius) { return Mathf.CeilToInt(radius / Spacing(radius)); }
        internal static int Count(float radius) { int width = HalfWidth(radius) * 2 + 1; return width * width; }
        internal static Vector3 Offset(int index, float radius)
        {
            int half = HalfWidth(radius), width = half * 2 + 1; index = (index + half * width + half) % (width * width);
            return new Vector3((index % width - half) * Spacing(radius), 0f, (index / width - half) * Spacing(radius));
        }
    }
}
