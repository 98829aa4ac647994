// Stand-in for the host (Unity): the coroutine scheduler - a routine runs to its first yield at once, then resumes after
// each frame's Update when its yield is done (null: next frame; WaitForSeconds: game time; a nested routine: when it ends).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimStandIn
{
    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            Coroutine coroutine = new Coroutine { m_owner = owner, m_routine = routine };
            s_running.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_running)
                if (c.m_owner == (object)owner) c.m_done = true;
        }

        private static void Advance(Coroutine c)
        {
            try
            {
                if (!c.m_routine.MoveNext()) { c.m_done = true; return; }
            }
            catch (Exception e)
            {
                HostLog.Exception(e, "coroutine of " + c.m_owner.GetType().Name);
                c.m_done = true;
                return;
            }
            object current = c.m_routine.Current;
            c.m_yieldFrame = Time.frameCount;
            if (current is WaitForSeconds wait) c.m_resumeAt = Time.time + wait.m_seconds;
            if (current is IEnumerator nested && current is not CustomYieldInstruction) current = Start(c.m_owner, nested);
            c.m_waitFor = current;
        }

        private static bool Ready(Coroutine c) => c.m_waitFor switch
        {
            WaitForSeconds => Time.time >= c.m_resumeAt,
            Coroutine inner => inner.m_done,
            CustomYieldInstruction custom => !custom.keepWaiting,
            _ => Time.frameCount > c.m_yieldFrame,
        };

        internal static void Tick()
        {
            foreach (Coroutine c in s_running.ToArray())
            {
                if (c.m_done) continue;
                if (c.m_owner == null || !c.m_owner.gameObject.activeInHierarchy) { c.m_done = true; continue; }
                if (Ready(c)) Advance(c);
            }
            s_running.RemoveAll(c => c.m_done);
        }
    }
}
