// Stand-in for the host (Valheim): the console - Terminal with its command table, ConsoleCommand, ConsoleEventArgs, Console, and Chat's speech bubbles.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ValheimStandIn;

public abstract class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    internal static bool m_cheat;
    internal static event Action<string> LineAdded;
    internal readonly List<string> m_chatBuffer = new List<string>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Context = context;
            Args = FullLine.Split(' ');
        }

        public ConsoleEventArgs(string line, Terminal context, string[] args) : this(line, context)
        {
            if (args != null) Args = args;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public bool TryParameterFloat(int parameterIndex, out float value)
        {
            value = 0f;
            return parameterIndex < Args.Length && float.TryParse(Args[parameterIndex].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    public class ConsoleCommand
    {
        public string Command;
        public bool IsCheat;
        public bool OnlyServer;
        public bool OnlyAdmin;
        private readonly ConsoleEvent m_action;

        /// <summary>
        /// Only the name, action and the cheat, server-only and admin-only flags are kept in this
        /// stub; the description, the tab-option fetcher and the other flags are ignored, whereas
        /// Valheim keeps them for help text and tab completion.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            m_action = action;
            Command = command.ToLowerInvariant();
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            OnlyAdmin = onlyAdmin;
            commands[Command] = this;
        }

        // The thirteen-argument shape src/gameplay/NpcConsoleCommands.cs calls: one more bool before optionsFetcher.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork, bool onlyServer, bool isSecret, bool allowInDevBuild, bool extra, ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions, bool remoteCommand, bool onlyAdmin)
            : this(command, description, action, isCheat, isNetwork, onlyServer, isSecret, allowInDevBuild, optionsFetcher, alwaysRefreshTabOptions, remoteCommand, onlyAdmin) { }

        public void RunAction(ConsoleEventArgs args) => m_action(args);

        internal bool IsValid(bool skipAllowedCheck)
        {
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            return skipAllowedCheck || ((!IsCheat || m_cheat) && (!OnlyServer || server) && (!OnlyAdmin || server));
        }
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        while (m_chatBuffer.Count > 300) m_chatBuffer.RemoveAt(0);
        LineAdded?.Invoke(text);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string name = (text ?? "").Split(' ')[0];
        if (!commands.TryGetValue(name.ToLowerInvariant(), out ConsoleCommand command))
        {
            if (!silentFail) AddString("Unknown command '" + name + "'");
            return;
        }
        if (!command.IsValid(skipAllowedCheck))
        {
            if (!silentFail) AddString("'" + name + "' is not valid in the current context.");
            return;
        }
        // As in Unity, an exception in a command is logged and the frame goes on.
        try { command.RunAction(new ConsoleEventArgs(text, this)); }
        catch (Exception e) { HostLog.Exception(e, "Terminal.TryRunCommand"); }
    }
}

public class Console : Terminal
{
    private static Console m_instance;
    public static Console instance => m_instance;

    internal bool m_visible;

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}

public class Chat : Terminal
{
    internal sealed class NpcText
    {
        internal GameObject m_go;
        internal Vector3 m_offset;
        internal float m_cullDistance;
        internal float m_ttl;
        internal float m_time;
        internal string m_topic;
        internal string m_text;
        internal bool m_large;

        internal bool Expired => m_go == null || (m_ttl > 0f && Time.time >= m_time + m_ttl);
        internal Vector3 Position => m_go.transform.position + m_offset;
    }

    private static Chat m_instance;
    public static Chat instance => m_instance;

    internal static event Action<NpcText> NpcTextAdded;
    internal readonly List<NpcText> m_npcTexts = new List<NpcText>();

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void LateUpdate() => m_npcTexts.RemoveAll(t => t.Expired);

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        ClearNpcText(talker);
        NpcText npcText = new NpcText
        {
            m_go = talker, m_offset = offset, m_cullDistance = cullDistance, m_ttl = ttl, m_time = Time.time,
            m_topic = topic, m_text = Localization.instance.Localize(text), m_large = large,
        };
        m_npcTexts.Add(npcText);
        NpcTextAdded?.Invoke(npcText);
    }

    public void ClearNpcText(GameObject talker) => m_npcTexts.RemoveAll(t => t.m_go == talker);

    // The bubbles a camera at this point would show: live, not expired, within their cull distance.
    internal List<NpcText> GetNpcTexts(Vector3 point) =>
        m_npcTexts.FindAll(t => !t.Expired && Vector3.Distance(point, t.Position) <= t.m_cullDistance);
}
