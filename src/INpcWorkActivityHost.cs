/*
 * Declares the callbacks a workplace activity needs from its NPC: a clock and position, checks
 * that the activity is current or may continue and that a fixture can be reached or used, routing
 * that yields an approach point, pose and gesture timing, and commit, finish and cancel notices.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs
{
    internal interface INpcWorkActivityHost
    {
        float Now { get; }
        bool Current(NpcWorkActivity activity);
        bool CanContinue(NpcWorkActivity activity);
        bool CanAccess(Component fixture);
        bool Arrive(NpcWorkActivity activity, Component fixture, float dt);
        bool CanInteract(Component fixture);
        Vector3 Position { get; }
        float Duration(NpcWorkActivity activity, Component fixture);
        float GestureDelay();
        void BeginPose(NpcWorkActivity activity, Component fixture);
        bool Displaced(NpcWorkActivity activity, Component fixture);
        bool HoldPose(Component fixture);
        void RepeatGesture(Component fixture);
        bool Route(NpcWorkActivity activity, Component fixture, bool recovery, out Vector3 approach);
        void Move(NpcWorkActivity activity);
        bool Commit(NpcWorkActivity activity);
        void Finish(bool pushed);
        void Cancelled(NpcWorkActivity activity);
    }

}
