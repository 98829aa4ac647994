/*
 * Blocks the game's ZInput button, key, axis and timer queries while an NPC window is open, and
 * keeps blocking after it closes until input has gone quiet, so presses made in the window never
 * reach gameplay. The Harmony prefixes at the end of this file check MasksNativeInput before each
 * query. The mod's own reads are wrapped in ReadOwnInput, which raises a depth counter so those
 * prefixes let the calls through. Closed starts the release wait, and Tick must run every frame to
 * end it. Reset drops all waiting state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RoleplayNPCs {
/// <summary>While the interaction menu or logbook is open, or until input is released after closing, only this mod's own raw-input scope may observe native input.</summary>
internal static class NpcModalInput {
    /// <summary>
    /// Nesting count of open RawScope values; masking is off while it is above zero.
    /// </summary>
    static int rawDepth;
    /// <summary>
    /// Set by Closed and cleared by Tick once input has been idle long enough, or by Opened and
    /// Reset.
    /// </summary>
    static bool awaitingRelease;
    /// <summary>
    /// Unscaled time before which the release wait cannot end, even with no input held.
    /// </summary>
    static float blockUntil;
    /// <summary>
    /// Time.frameCount of the first idle frame seen since input was last held, or -1 when none has
    /// been seen.
    /// </summary>
    static int neutralFrame = -1;
    /// <summary>
    /// Reflected private members; either may be null, and HasHeldInput then falls back to a short
    /// key list.
    /// </summary>
    static readonly FieldInfo Buttons = AccessTools.Field(typeof(ZInput), "m_buttons");
    static readonly FieldInfo KeyboardMap = AccessTools.Field(typeof(ZInput), "s_keyCodeToKeyMap");
    /// <summary>
    /// Filled on the first HasHeldInput call and reused afterwards.
    /// </summary>
    static KeyCode[] keyboardKeys;

    internal static bool BlocksGameplay { get { return NpcInteractionMenu.IsOpen || NpcResidentLogbook.IsOpen || awaitingRelease; } }
    internal static bool MasksNativeInput { get { return rawDepth == 0 && BlocksGameplay; } }
    /// <summary>
    /// Must be disposed through a using block, or rawDepth stays raised and native input is never
    /// masked again.
    /// </summary>
    internal struct RawScope : IDisposable { public void Dispose() { rawDepth--; } }
    internal static RawScope ReadOwnInput() { rawDepth++; return default(RawScope); }
    internal static void Opened() { awaitingRelease = false; neutralFrame = -1; }
    /// <summary>
    /// Closing at unscaled time 10.0 keeps input blocked until at least 10.3, however soon input is
    /// released.
    /// </summary>
    internal static void Closed() { awaitingRelease = true; blockUntil = Time.unscaledTime + .3f; neutralFrame = -1; }
    internal static void Reset() { awaitingRelease = false; blockUntil = 0f; neutralFrame = -1; }

    internal static void Tick()
{
        if (Player.m_localPlayer == null)
        {
            // With no local player there is nothing to protect, so any pending wait is dropped.
            Reset();
            return;
        }
        // Nothing to do unless a release wait is pending and both windows are shut.
        if (!awaitingRelease || NpcInteractionMenu.IsOpen || NpcResidentLogbook.IsOpen) return;
        // The check runs inside the mod's own scope, so the masking prefixes return real values.
        // Any held input restarts the idle count.
        using (ReadOwnInput()) if (HasHeldInput()) { neutralFrame = -1; return; }
        // The first idle frame is only recorded. If it is frame 100, release can happen on frame
        // 101 at the earliest, and then only once blockUntil has passed.
        if (neutralFrame < 0) { neutralFrame = Time.frameCount; return; }
        if (Time.frameCount > neutralFrame && Time.unscaledTime >= blockUntil) {
            awaitingRelease = false;
        }
    }
    static bool HasHeldInput() {
        var input = ZInput.instance;
        if (input == null) return false;
        var buttons = Buttons == null ? null : Buttons.GetValue(input) as Dictionary<string, ZInput.ButtonDef>;
        // Every named button counts if it is held, pressed or released this frame.
        if (buttons != null) foreach (var pair in buttons) if (ZInput.GetButton(pair.Key) || ZInput.GetButtonDown(pair.Key) || ZInput.GetButtonUp(pair.Key)) return true;
        if (keyboardKeys == null) {
            var map = KeyboardMap == null ? null : KeyboardMap.GetValue(null) as System.Collections.IDictionary;
            // The key table is copied once into an array; if the field is missing, only Escape,
            // Space and Return are checked.
            if (map != null) { keyboardKeys = new KeyCode[map.Count]; map.Keys.CopyTo(keyboardKeys, 0); }
            else keyboardKeys = new[] { KeyCode.Escape, KeyCode.Space, KeyCode.Return };
        }
        foreach (var key in keyboardKeys) if (ZInput.GetKey(key, false) || ZInput.GetKeyDown(key, false) || ZInput.GetKeyUp(key, false)) return true;
        // Mouse buttons 0 through 4.
        for (var mouse = 0; mouse < 5; mouse++) if (ZInput.GetMouseButton(mouse) || ZInput.GetMouseButtonDown(mouse) || ZInput.GetMouseButtonUp(mouse)) return true;
        var leftStick = ZInput.GetJoyLeftStick();
        // Any stick deflection, trigger pull or scroll movement counts as held input.
        if (leftStick.sqrMagnitude > 0f || ZInput.GetJoyRightStick().sqrMagnitude > 0f || ZInput.GetJoyLTrigger() != 0f || ZInput.GetJoyRTrigger() != 0f || ZInput.GetMouseScrollWheel() != 0f) return true;
        return false;
    }

    /// <summary>
    /// Marks the current IMGUI key, mouse or scroll event as used, so later OnGUI handlers ignore
    /// it.
    /// </summary>
    internal static void ConsumeGuiEvent() { var e = Event.current; if (e != null && (e.isKey || e.isMouse || e.type == EventType.ScrollWheel)) e.Use(); }
}

[HarmonyPatch] internal static class NpcModalButtonInputPatch { // Covers keyboard, mouse, gamepad and radial button paths.
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() { foreach (var name in new[] { "GetButton", "GetButtonDown", "GetButtonUp", "GetMouseButton", "GetMouseButtonDown", "GetMouseButtonUp", "GetKey", "GetKeyDown", "GetKeyUp", "GetRadialTap", "GetRadialMultiTap" }) yield return AccessTools.Method(typeof(ZInput), name); }
    /// <summary>
    /// Skips the original method and reports false whenever masking is active.
    /// </summary>
    static bool Prefix(ref bool __result) { if (!NpcModalInput.MasksNativeInput) return true; __result = false; return false; }
}
[HarmonyPatch] internal static class NpcModalAxisInputPatch {
    static IEnumerable<System.Reflection.MethodBase> TargetMethods() { foreach (var name in new[] { "GetMouseScrollWheel", "GetJoyLeftStickX", "GetJoyLeftStickY", "GetJoyRightStickX", "GetJoyRightStickY", "GetJoyLTrigger", "GetJoyRTrigger", "GetButtonPressedTimer", "GetButtonLastPressedTimer" }) yield return AccessTools.Method(typeof(ZInput), name); }
    /// <summary>
    /// Float axes and press timers report 0 while masked.
    /// </summary>
    static bool Prefix(ref float __result) { if (!NpcModalInput.MasksNativeInput) return true; __result = 0f; return false; }
}
}
