/*
 * Makes a BaseAI recompute its path soon by backdating its private last-path-search time through
 * reflection.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcNavigationCache
    {
        private static readonly FieldInfo LastFindPathTime = typeof(BaseAI).GetField("m_lastFindPathTime", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Invalidate(BaseAI ai, float now)
        {
            if (ai == null || LastFindPathTime == null) return;
            // Sets the time six seconds before now; errors from the reflective write are
            // swallowed, so a mismatched field leaves the AI untouched.
            try { LastFindPathTime.SetValue(ai, now - 6f); }
            catch (ArgumentException) { }
            catch (MemberAccessException) { }
        }
    }
}
