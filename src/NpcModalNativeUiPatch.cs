/*
 * While a window blocks gameplay or a release wait is pending, skips the per-frame Process step of
 * whichever Unity UI input modules are loaded, so UI clicks and navigation go nowhere. Each
 * skipped frame resets the module's pointers, or clears its selection, and writes a default
 * navigation state back. The reflected members are found once per module type and cached. Unlike
 * the ZInput patches, this uses BlocksGameplay, so the mod's own raw-input scope does not lift it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace RoleplayNPCs
{
    [HarmonyPatch]
    internal static class NpcModalNativeUiPatch
    {
        /// <summary>
        /// Any member may be null when the module type lacks it; each null step is then skipped.
        /// </summary>
        private sealed class ResetState
        {
            internal MethodInfo Pointers;
            internal FieldInfo Navigation;
            internal object NeutralNavigation;
        }

        private static readonly Dictionary<Type, ResetState> Resets = new Dictionary<Type, ResetState>();

        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[] owners = {
                "UnityEngine.InputSystem.UI.InputSystemUIInputModule",
                "UnityEngine.EventSystems.StandaloneInputModule"
            };
            for (int i = 0; i < owners.Length; i++)
            {
                var owner = AccessTools.TypeByName(owners[i]);
                // Module types that are not loaded are skipped, so only the modules present get
                // patched.
                if (owner == null) continue;
                yield return AccessTools.Method(owner, "Process");
            }
        }

        private static bool Prefix(object __instance)
        {
            if (!NpcModalInput.BlocksGameplay) return true;
            Type owner = __instance.GetType();
            ResetState state;
            if (!Resets.TryGetValue(owner, out state))
            {
                state = new ResetState();
                state.Pointers = AccessTools.Method(owner, "ResetPointers") ?? AccessTools.Method(owner, "ClearSelection");
                state.Navigation = AccessTools.Field(owner, "m_NavigationState");
                // A default instance is built only for a value-type field; a reference-type field
                // is left as it is.
                if (state.Navigation != null && state.Navigation.FieldType.IsValueType) state.NeutralNavigation = Activator.CreateInstance(state.Navigation.FieldType);
                Resets.Add(owner, state);
            }
            if (state.Pointers != null) state.Pointers.Invoke(__instance, null);
            if (state.NeutralNavigation != null) state.Navigation.SetValue(__instance, state.NeutralNavigation);
            // Returning false stops the module from processing input this frame.
            return false;
        }
    }
}
