// Stand-in for the host (Unity IMGUI and input): the GUI recorder - each frame runs OnGUI once per scripted input event (key up/down,
// click) and then once for Repaint, whose GUI calls become the frame's text lines; key presses, clicks and typing come from the host.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimStandIn
{
    internal static class GuiRecorder
    {
        private static readonly List<(KeyCode Key, int Frame)> s_presses = new List<(KeyCode, int)>();
        private static readonly Dictionary<KeyCode, float> s_pressTimes = new Dictionary<KeyCode, float>();
        private static readonly Dictionary<int, string> s_typed = new Dictionary<int, string>();
        private static int s_typeFrame = -1;
        private static string s_clickLabel;
        private static int s_clickOccurrence;
        private static int s_clickFrame = -1;
        private static bool s_clickDown;

        private static List<string> s_lines = new List<string>();
        private static List<(string Label, bool Enabled)> s_clickables = new List<(string, bool)>();
        private static int s_fieldCount;

        private static List<string> s_recording;
        private static List<(string Label, bool Enabled)> s_passClickables;
        private static int s_passFields;
        private static int s_passSeen;
        private static bool s_firstPass;

        // What the last frame drew, one entry per GUI call (text of several lines continues on indented lines).
        internal static IReadOnlyList<string> Lines => s_lines;

        // The key is down (ZInput, and a KeyDown event to OnGUI) in the next frame and up (KeyUp) in the one after.
        internal static void PressKey(KeyCode key) => s_presses.Add((key, Time.frameCount + 1));

        // Clicks a button or toolbar/grid entry that the last frame drew: exact label, else case-insensitive, else one that contains it.
        // One click per frame: a second click before the next frame is refused.
        internal static bool Click(string label)
        {
            if (label == null || s_clickFrame > Time.frameCount) return false;
            int best = s_clickables.FindIndex(c => c.Label == label);
            if (best < 0) best = s_clickables.FindIndex(c => string.Equals(c.Label, label, StringComparison.OrdinalIgnoreCase));
            if (best < 0) best = s_clickables.FindIndex(c => c.Label.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
            if (best < 0 || !s_clickables[best].Enabled) return false;
            s_clickLabel = s_clickables[best].Label;
            s_clickOccurrence = 0;
            for (int i = 0; i < best; i++) if (s_clickables[i].Label == s_clickLabel) s_clickOccurrence++;
            s_clickFrame = Time.frameCount + 1;
            PressKey(KeyCode.Mouse0);
            return true;
        }

        // The next frame's text field with this index (counted in draw order) returns the text.
        internal static bool Type(int fieldIndex, string text)
        {
            if (fieldIndex < 0 || fieldIndex >= s_fieldCount) return false;
            s_typed[fieldIndex] = text ?? "";
            s_typeFrame = Time.frameCount + 1;
            return true;
        }

        internal static bool IsKeyDown(KeyCode key) => key != KeyCode.None && s_presses.Exists(p => p.Key == key && p.Frame == Time.frameCount);
        internal static bool IsKeyUp(KeyCode key) => key != KeyCode.None && s_presses.Exists(p => p.Key == key && p.Frame + 1 == Time.frameCount);
        internal static float SinceLastPress(KeyCode key) =>
            IsKeyDown(key) ? 0f : s_pressTimes.TryGetValue(key, out float time) ? Time.time - time : float.PositiveInfinity;

        internal static void RunFrame(Action onGuiPass)
        {
            int frame = Time.frameCount;
            s_firstPass = true;
            foreach ((KeyCode key, int pressed) in s_presses.ToArray())
                if (pressed + 1 == frame && key < KeyCode.Mouse0) Pass(onGuiPass, new Event { type = EventType.KeyUp, keyCode = key });
            foreach ((KeyCode key, int pressed) in s_presses.ToArray())
            {
                if (pressed != frame) continue;
                s_pressTimes[key] = Time.time;
                if (key < KeyCode.Mouse0) Pass(onGuiPass, new Event { type = EventType.KeyDown, keyCode = key });
            }
            if (s_clickFrame == frame)
            {
                s_clickDown = false;
                Pass(onGuiPass, new Event { type = EventType.MouseDown, button = 0 });
                Pass(onGuiPass, new Event { type = EventType.MouseUp, button = 0 });
                s_clickLabel = null;
            }
            s_recording = new List<string>();
            s_passClickables = new List<(string, bool)>();
            Pass(onGuiPass, new Event { type = EventType.Repaint });
            s_lines = s_recording;
            s_clickables = s_passClickables;
            s_fieldCount = s_passFields;
            s_recording = null;
            s_passClickables = null;
            s_presses.RemoveAll(p => p.Frame < frame);
            Event.current = null;
        }

        private static void Pass(Action onGuiPass, Event e)
        {
            GUI.ResetState();
            Event.current = e;
            s_passFields = 0;
            s_passSeen = 0;
            onGuiPass();
            s_firstPass = false;
            if (s_typeFrame <= Time.frameCount) s_typed.Clear();
        }

        private static void CheckOnGUI()
        {
            if (Event.current == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
        }

        private static void Record(string kind, string text)
        {
            s_recording?.Add("[" + kind + "] " + (text ?? "").Replace("\r\n", "\n").TrimEnd('\n').Replace("\n", "\n  "));
        }

        // Whether this button (or grid entry) is the one being clicked: it takes the MouseDown and answers true on the MouseUp.
        private static bool Hit(string label, bool enabled)
        {
            if (s_clickLabel == null || s_clickFrame != Time.frameCount || label != s_clickLabel || s_passSeen++ != s_clickOccurrence || !enabled) return false;
            Event e = Event.current;
            if (e.type == EventType.MouseDown)
            {
                s_clickDown = true;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && s_clickDown)
            {
                s_clickDown = false;
                e.Use();
                return true;
            }
            return false;
        }

        internal static void Draw(string kind, string text)
        {
            CheckOnGUI();
            if (!string.IsNullOrEmpty(text)) Record(kind, text);
        }

        internal static bool Button(string label)
        {
            CheckOnGUI();
            label ??= "";
            bool enabled = GUI.enabled;
            Record(enabled ? "Button" : "Button (disabled)", label);
            s_passClickables?.Add((label, enabled));
            return Hit(label, enabled);
        }

        internal static int Options(string kind, int selected, string[] texts)
        {
            CheckOnGUI();
            bool enabled = GUI.enabled;
            int result = selected;
            string[] shown = new string[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                string label = texts[i] ?? "";
                shown[i] = i == selected ? "*" + label + "*" : label;
                s_passClickables?.Add((label, enabled));
                if (Hit(label, enabled)) result = i;
            }
            Record(enabled ? kind : kind + " (disabled)", string.Join(" | ", shown));
            return result;
        }

        internal static string Field(string text, int maxLength)
        {
            CheckOnGUI();
            int index = s_passFields++;
            text ??= "";
            if (s_firstPass && s_typeFrame == Time.frameCount && GUI.enabled && s_typed.TryGetValue(index, out string typed))
                text = maxLength >= 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            Record("Field " + index + (GUI.enabled ? "" : " (disabled)"), text);
            return text;
        }
    }
}
