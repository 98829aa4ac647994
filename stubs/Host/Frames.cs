// Stand-in for the host (Unity): the player loop - each frame advances game time, then runs Start, FixedUpdate, Update,
// coroutines, LateUpdate and OnGUI on every live, enabled MonoBehaviour, then the destroys that are due.
using System;
using UnityEngine;

namespace ValheimStandIn
{
    public static class Frames
    {
        public const float FrameSeconds = 0.05f;
        private static double s_time;

        public static void Step(float deltaTime = FrameSeconds)
        {
            Time.frameCount++;
            s_time += deltaTime;
            Time.time = (float)s_time;
            Time.deltaTime = deltaTime;
            Time.fixedDeltaTime = deltaTime;
            Time.fixedTime = Time.time;

            MonoBehaviour[] live = Lifecycle.s_behaviours.ToArray();
            foreach (MonoBehaviour b in live)
                if (!b.m_started && b.m_awoken && b.isActiveAndEnabled)
                {
                    b.m_started = true;
                    Lifecycle.Send(b, "Start");
                }
            Run(live, "FixedUpdate");
            Run(live, "Update");
            Coroutines.Tick();
            Run(live, "LateUpdate");
            GuiRecorder.RunFrame(() => Run(Lifecycle.s_behaviours.ToArray(), "OnGUI"));
            Lifecycle.ProcessPendingDestroys();
        }

        public static void Run(float seconds)
        {
            while (seconds > 1e-4f)
            {
                float step = Math.Min(FrameSeconds, seconds);
                Step(step);
                seconds -= step;
            }
        }

        private static void Run(MonoBehaviour[] behaviours, string message)
        {
            foreach (MonoBehaviour b in behaviours)
                if (b.m_started && b.isActiveAndEnabled) Lifecycle.Send(b, message);
        }
    }
}
