// Stand-in for the host (Valheim): ZInput - buttons on Valheim's default bindings, keys, mouse and gamepad, read from the host's
// scripted input (ValheimStandIn.GuiRecorder: a pressed key is down for one frame, up the next) - and ZCursor.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using ValheimStandIn;

public class ZInput
{
    public class ButtonDef
    {
        internal readonly string m_name;
        internal readonly KeyCode m_key;

        internal ButtonDef(string name, KeyCode key) { m_name = name; m_key = key; }
    }

    // The gamepad's d-pad and stick directions are axes in Valheim; the scripted input has no axes, so they have no key.
    private static readonly (string, KeyCode)[] s_defaultBindings =
    {
        ("Attack", KeyCode.Mouse0), ("SecondaryAttack", KeyCode.Mouse2), ("Block", KeyCode.Mouse1), ("Use", KeyCode.E), ("Hide", KeyCode.R),
        ("Jump", KeyCode.Space), ("Crouch", KeyCode.LeftControl), ("Run", KeyCode.LeftShift), ("ToggleWalk", KeyCode.C), ("AutoRun", KeyCode.Q),
        ("Sit", KeyCode.X), ("Forward", KeyCode.W), ("Left", KeyCode.A), ("Backward", KeyCode.S), ("Right", KeyCode.D),
        ("Inventory", KeyCode.Tab), ("Map", KeyCode.M),
        ("Hotbar1", KeyCode.Alpha1), ("Hotbar2", KeyCode.Alpha2), ("Hotbar3", KeyCode.Alpha3), ("Hotbar4", KeyCode.Alpha4),
        ("Hotbar5", KeyCode.Alpha5), ("Hotbar6", KeyCode.Alpha6), ("Hotbar7", KeyCode.Alpha7), ("Hotbar8", KeyCode.Alpha8),
        ("JoyUse", KeyCode.JoystickButton2), ("JoyJump", KeyCode.JoystickButton0),
        ("JoyButtonA", KeyCode.JoystickButton0), ("JoyButtonB", KeyCode.JoystickButton1), ("JoyButtonX", KeyCode.JoystickButton2), ("JoyButtonY", KeyCode.JoystickButton3),
        ("JoyBack", KeyCode.JoystickButton6), ("JoyStart", KeyCode.JoystickButton7),
        ("JoyDPadLeft", KeyCode.None), ("JoyDPadRight", KeyCode.None), ("JoyDPadUp", KeyCode.None), ("JoyDPadDown", KeyCode.None),
        ("JoyLStickLeft", KeyCode.None), ("JoyLStickRight", KeyCode.None), ("JoyLStickUp", KeyCode.None), ("JoyLStickDown", KeyCode.None),
    };

    // Keyboard keys (Valheim maps them to the input system's keys; here the key's name stands for that).
    private static Dictionary<KeyCode, object> s_keyCodeToKeyMap = KeyboardMap();

    private readonly Dictionary<string, ButtonDef> m_buttons = new Dictionary<string, ButtonDef>();

    public static ZInput instance { get; } = new ZInput();

    private ZInput()
    {
        foreach ((string name, KeyCode key) in s_defaultBindings) m_buttons[name] = new ButtonDef(name, key);
    }

    private static Dictionary<KeyCode, object> KeyboardMap()
    {
        Dictionary<KeyCode, object> map = new Dictionary<KeyCode, object>();
        foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            if (key != KeyCode.None && key < KeyCode.Mouse0) map[key] = key.ToString();
        return map;
    }

    private static KeyCode Key(string name) => instance.m_buttons.TryGetValue(name, out ButtonDef def) ? def.m_key : KeyCode.None;

    /// <summary>
    /// This is always false here, so the stub never switches to gamepad mode. Valheim reports true
    /// once a gamepad is the device in use.
    /// </summary>
    public static bool IsGamepadActive() => false;

    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButton(string name) => GuiRecorder.IsKeyDown(Key(name));
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonDown(string name) => GuiRecorder.IsKeyDown(Key(name));
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetButtonUp(string name) => GuiRecorder.IsKeyUp(Key(name));
    /// <summary>
    /// This returns only the current frame's delta time while the key is down. Valheim's version
    /// returns how long the button has been held.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetButtonPressedTimer(string name) => GuiRecorder.IsKeyDown(Key(name)) ? Time.deltaTime : 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetButtonLastPressedTimer(string name) => GuiRecorder.SinceLastPress(Key(name));
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKey(KeyCode key, bool logWarning = true) => GuiRecorder.IsKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyDown(KeyCode key, bool logWarning = true) => GuiRecorder.IsKeyDown(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetKeyUp(KeyCode key, bool logWarning = true) => GuiRecorder.IsKeyUp(key);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButton(int button) => GuiRecorder.IsKeyDown(KeyCode.Mouse0 + button);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButtonDown(int button) => GuiRecorder.IsKeyDown(KeyCode.Mouse0 + button);
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetMouseButtonUp(int button) => GuiRecorder.IsKeyUp(KeyCode.Mouse0 + button);
    /// <summary>
    /// From here to the end these return false or zero whatever the input. Valheim's versions read
    /// the live devices: radial taps, the scroll wheel, mouse movement, the sticks, the triggers
    /// and the gyro.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetRadialTap() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool GetRadialMultiTap() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetMouseScrollWheel() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLeftStickX() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLeftStickY() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRightStickX() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRightStickY() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyLTrigger() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static float GetJoyRTrigger() => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetMouseDelta() => Vector2.zero;
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetJoyLeftStick() => Vector2.zero;
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetJoyRightStick() => Vector2.zero;
    [MethodImpl(MethodImplOptions.NoInlining)] public static Vector2 GetGyro() => Vector2.zero;
}

public static class ZCursor
{
    internal static bool s_visible;

    public static CursorLockMode LockState { get; set; }

    public static void Show() => s_visible = true;
}
