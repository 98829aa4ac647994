/*
 * Keeps RoleplayNPC characters from taking damage when the invulnerability setting is on, and from
 * being treated as enemies by AI. A client asks the server every ten seconds whether it may manage
 * NPCs, and a yes lasts thirty seconds. Admin console commands typed on a client are sent to the
 * server with the id of the NPC being looked at, then run there. While one such command runs,
 * static fields hold the requester, the target, the requester's pose and any output lines. NPC
 * appearance is packed to and from a semicolon-separated string. A recovery archive starts when
 * the server loads a world, saves on a timer and on world save, and is told when NPC objects are
 * destroyed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RoleplayNPCs
{
[HarmonyPatch(typeof(Character), "Damage")]
internal static class CharacterDamagePatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance)
    {
        // Returning true lets the original Damage run. It is skipped only when settings exist,
        // Invulnerable is on, and the character carries a RoleplayNpc component.
        return RoleplayNPCPlugin.Settings == null || !RoleplayNPCPlugin.Settings.Invulnerable.Value
            || __instance == null || __instance.GetComponent<RoleplayNpc>() == null;
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class CharacterRpcDamagePatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance)
    {
        // Same rule as the Damage prefix, applied to the networked damage entry point so remote
        // hits are also dropped.
        return RoleplayNPCPlugin.Settings == null || !RoleplayNPCPlugin.Settings.Invulnerable.Value
            || __instance == null || __instance.GetComponent<RoleplayNpc>() == null;
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class CharacterApplyDamagePatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance)
    {
        // Same rule again for ApplyDamage, so damage reaching the character by this path is
        // skipped too.
        return RoleplayNPCPlugin.Settings == null || !RoleplayNPCPlugin.Settings.Invulnerable.Value
            || __instance == null || __instance.GetComponent<RoleplayNpc>() == null;
    }
}

[HarmonyPatch(typeof(BaseAI), "IsEnemy", typeof(Character), typeof(Character))]
internal static class RoleplayNpcHostilityPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character __0, Character __1, ref bool __result)
    {
        // If either character is an NPC, the result is forced to false and the original is
        // skipped, so an NPC is never an enemy of, or to, anything.
        if ((__0 != null && __0.GetComponent<RoleplayNpc>() != null)
            || (__1 != null && __1.GetComponent<RoleplayNpc>() != null))
        {
            __result = false;
            return false;
        }
        return true;
    }
}

/// <summary>
/// Client side, it keeps a time-limited admin grant by sending a fresh nonce to the server and
/// accepting only a matching reply. Server side, it answers those queries at a limited rate.
/// </summary>
internal static class NpcAdminAccess
{
    private const string RequestRpc = "RPNPC_AdminAccessRequest";
    private const string ReplyRpc = "RPNPC_AdminAccessReply";
    private static ZNet _net;
    private static ZRoutedRpc _rpc;
    private static ZNetPeer _server;
    private static Player _player;
    /// <summary>
    /// The nonce of the query now awaiting a reply. Null when no reply is expected.
    /// </summary>
    private static string _nonce;
    /// <summary>
    /// A reply is only accepted before this time, which is eight seconds after the query is sent.
    /// </summary>
    private static float _pendingUntil;
    private static float _nextQuery;
    /// <summary>
    /// The admin grant is valid until this time. Zero means no grant.
    /// </summary>
    private static float _grantUntil;
    /// <summary>
    /// Server side: the time of each sender's last query. Kept to at most 128 senders.
    /// </summary>
    private static readonly Dictionary<long, float> LastQuery = new Dictionary<long, float>();

    /// <summary>
    /// Tick runs first so that a changed session clears any old grant. The host always qualifies; a
    /// client needs cached player and server references and an unexpired grant.
    /// </summary>
    internal static bool CanManage { get { Tick(); return _net != null && (_net.IsServer() || (_player != null && _server != null && Time.unscaledTime < _grantUntil)); } }
    /// <summary>
    /// True while a query is outstanding and no grant is active. Used to tell "pending" apart from
    /// "denied".
    /// </summary>
    internal static bool AwaitingConfirmation { get { Tick(); return _nonce != null && Time.unscaledTime >= _grantUntil; } }

    /// <summary>
    /// Clears every cached reference, timer and rate-limit entry. Called whenever the network, RPC,
    /// server peer or local player changes, so a grant never carries over between servers or
    /// characters.
    /// </summary>
    internal static void Reset()
    {
        _net = null; _rpc = null; _server = null; _player = null;
        _nonce = null; _grantUntil = _nextQuery = _pendingUntil = 0f;
        LastQuery.Clear();
    }

    internal static void Tick()
    {
        ZNet net = ZNet.instance;
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // On the server, or without a ZNet, the server peer is null.
        ZNetPeer server = net == null || net.IsServer() ? null : net.GetServerPeer();
        Player player = Player.m_localPlayer;
        if (!ReferenceEquals(net, _net) || !ReferenceEquals(rpc, _rpc) || !ReferenceEquals(server, _server) || !ReferenceEquals(player, _player))
        {
            // Computed before Reset, because Reset nulls _rpc. Handlers are registered once per
            // new RPC instance, not on every session change.
            bool activateRpc = rpc != null && !ReferenceEquals(rpc, _rpc);
            Reset();
            _net = net; _rpc = rpc; _server = server; _player = player;
            if (activateRpc)
            {
                rpc.Register<string>(RequestRpc, OnRequest);
                rpc.Register<string, bool>(ReplyRpc, OnReply);
            }
        }
        // Only a connected client with a local player sends queries. The server stops here after
        // any re-registration.
        if (net == null || rpc == null || net.IsServer() || server == null || player == null) return;

        float now = Time.unscaledTime;
        // An expired nonce is dropped, so a late reply no longer matches.
        if (_nonce != null && now >= _pendingUntil) _nonce = null;
        // Example: a query at t=100 accepts replies until 108 and allows the next query at 110. A
        // reply at 101 grants until 131, and queries at 110, 120 and 130 keep renewing the grant
        // while replies arrive.
        if (now < _nextQuery) return;
        _nonce = Guid.NewGuid().ToString("N");
        _pendingUntil = now + 8f;
        _nextQuery = now + 10f;
        rpc.InvokeRoutedRPC(server.m_uid, RequestRpc, _nonce);
    }

    private static void OnRequest(long sender, string nonce)
    {
        ZNet net = ZNet.instance;
        // Only the server handles queries, and only from a connected peer. The nonce must be 32
        // characters and parse as a GUID in "N" format.
        if (net == null || !net.IsServer() || ZRoutedRpc.instance == null || net.GetPeer(sender) == null ||
            nonce == null || nonce.Length != 32)
        {
            return;
        }
        Guid exactNonce;
        if (!Guid.TryParseExact(nonce, "N", out exactNonce)) return;
        // Makes sure the server's own cached instances and handlers are current before replying.
        Tick();

        float now = Time.unscaledTime;
        float last;
        // A sender gets at most one reply every two seconds. Extra queries get no reply, so the
        // client's nonce simply expires.
        if (LastQuery.TryGetValue(sender, out last) && now - last < 2f) return;
        // A new sender is only added when fewer than 128 entries exist. First, entries older than
        // 30 seconds or for disconnected peers are pruned; if the table is still full, the query
        // is ignored.
        if (!LastQuery.ContainsKey(sender) && LastQuery.Count >= 128)
        {
            var stale = new List<long>();
            foreach (KeyValuePair<long, float> entry in LastQuery)
            {
                if (now - entry.Value >= 30f || net.GetPeer(entry.Key) == null) stale.Add(entry.Key);
            }
            foreach (long key in stale) LastQuery.Remove(key);
            if (LastQuery.Count >= 128) return;
        }
        LastQuery[sender] = now;
        bool allowed = NpcWardrobeRpc.IsAuthorizedAdmin(sender);
        // The reply echoes the client's nonce, so the client can match it to its outstanding
        // query.
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, nonce, allowed);
    }

    private static void OnReply(long sender, string nonce, bool allowed)
    {
        // A reply is accepted only if every cached reference still matches the live one, the
        // sender is the server peer, and the nonce matches the outstanding one before its
        // deadline.
        if (_net == null || _net.IsServer() || _server == null || _player == null ||
            !ReferenceEquals(_net, ZNet.instance) || !ReferenceEquals(_rpc, ZRoutedRpc.instance) ||
            !ReferenceEquals(_server, _net.GetServerPeer()) || !ReferenceEquals(_player, Player.m_localPlayer) ||
            sender != _server.m_uid || !NpcWardrobeRpc.IsServerSender(sender) || _nonce == null ||
            nonce != _nonce || Time.unscaledTime >= _pendingUntil)
        {
            return;
        }
        // Clearing the nonce makes a repeated reply ignored. A denial sets the grant to zero,
        // which revokes it at once.
        _nonce = null;
        _grantUntil = allowed ? Time.unscaledTime + 30f : 0f;
    }
}

/// <summary>
/// Runs NPC console commands. On the host they run locally. On a client they are forwarded to the
/// server, which checks admin rights, resolves the requester's pose from its own data, runs the
/// registered action, and sends back the captured output.
/// </summary>
internal static class NpcAdminProtocol
{
    private const string RequestRpc = "RPNPC_AdminRequest";
    private const string ReplyRpc = "RPNPC_AdminReply";
    private const int MaximumCommandLength = 2048;
    /// <summary>
    /// Command names are matched case-insensitively by their first word.
    /// </summary>
    private static readonly Dictionary<string, Terminal.ConsoleEvent> Actions = new Dictionary<string, Terminal.ConsoleEvent>(StringComparer.OrdinalIgnoreCase);
    private static ZRoutedRpc _registeredInstance;
    /// <summary>
    /// True only while OnRequest runs an action for a remote requester. The members below read it
    /// to choose between remote and local context.
    /// </summary>
    private static bool _executingServerRequest;
    private static long _requesterPeer;
    private static ZDOID _requestTarget = ZDOID.None;
    private static Vector3 _requesterPosition;
    private static Vector3 _requesterForward = Vector3.forward;
    private static readonly List<string> ResponseLines = new List<string>();

    /// <summary>
    /// During a forwarded request this is the requesting peer; otherwise it is this machine's own
    /// UID.
    /// </summary>
    internal static long RequesterPeer { get { return _executingServerRequest ? _requesterPeer : ZNet.GetUID(); } }
    /// <summary>
    /// Server only. When the peer is the host itself, the message is shown locally; otherwise it is
    /// sent through the reply RPC.
    /// </summary>
    internal static void ReplyAfterDelay(long peer, bool success, string message)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        if (peer == ZNet.GetUID())
            ShowMessage(message);
        else
            SendReply(peer, success, message);
    }

    internal static bool IsExecutingServerRequest { get { return _executingServerRequest; } }

    /// <summary>
    /// A later registration under the same name replaces the earlier one.
    /// </summary>
    internal static void RegisterAction(string name, Terminal.ConsoleEvent action)
    {
        if (!string.IsNullOrEmpty(name) && action != null)
            Actions[name] = action;
    }

    /// <summary>
    /// Rejects empty or over-length lines and any line containing a newline, carriage return or
    /// semicolon. The first space-separated word is the command name, so a line starting with a
    /// space finds no action.
    /// </summary>
    internal static void ExecuteFromLogbook(string line)
    {
        if (ZNet.instance == null || Player.m_localPlayer == null || !NpcAdminAccess.CanManage ||
            string.IsNullOrEmpty(line) || line.Length > MaximumCommandLength || line.IndexOfAny(new[] { '\n', '\r', ';' }) >= 0)
        {
            return;
        }
        NpcConsoleCommands.Register();
        Terminal.ConsoleEvent action;
        string name = line.Split(' ')[0];
        if (!Actions.TryGetValue(name, out action)) return;
        var args = new Terminal.ConsoleEventArgs(line, Console.instance, null);
        // ForwardToServer returns false on the server or host, so the action runs in place. On a
        // client it returns true after sending or refusing.
        if (!ForwardToServer(args)) action(args);
    }

    /// <summary>
    /// Handlers are registered once per ZRoutedRpc instance. A new instance for a new session is
    /// registered again.
    /// </summary>
    internal static void Register()
    {
        if (ZRoutedRpc.instance == null || ReferenceEquals(_registeredInstance, ZRoutedRpc.instance)) return;
        _registeredInstance = ZRoutedRpc.instance;
        _registeredInstance.Register<ZPackage>(RequestRpc, OnRequest);
        _registeredInstance.Register<ZPackage>(ReplyRpc, OnReply);
    }

    internal static bool ForwardToServer(Terminal.ConsoleEventArgs args)
    {
        Register();
        // False tells the caller to run the command itself. This happens on the server, with no
        // network, or while a forwarded request is already executing.
        if (_executingServerRequest || ZNet.instance == null || ZNet.instance.IsServer()) return false;
        // Returning true after refusing stops the caller from running the command locally.
        if (!NpcAdminAccess.CanManage)
        {
            ShowMessage("Only a server administrator can manage RoleplayNPCs.");
            return true;
        }
        if (args == null || string.IsNullOrEmpty(args.FullLine) || args.FullLine.Length > MaximumCommandLength ||
            ZRoutedRpc.instance == null)
        {
            ShowMessage("The RoleplayNPC command could not be sent to the server.");
            return true;
        }

        ZDOID target = ZDOID.None;
        // The configured command range, passed through ClampFinite with bounds 0.5 to 100 and a
        // fallback of 12. It is 12 when settings are absent.
        float range = RoleplayNPCPlugin.Settings == null ? 12f
            : NpcPersistence.ClampFinite(RoleplayNPCPlugin.Settings.CommandRange.Value, 0.5f, 100f, 12f);
        RoleplayNpc npc = NpcConsoleCommands.FindLookNpc(range);
        // The looked-at NPC's ZDO id goes with the line. It stays None if no valid NPC is in view.
        if (npc != null && npc.View != null && npc.View.IsValid() && npc.View.GetZDO() != null)
            target = npc.View.GetZDO().m_uid;
        var package = new ZPackage();
        package.Write(args.FullLine);
        package.Write(target);
        ZRoutedRpc.instance.InvokeRoutedRPC(RequestRpc, package);
        return true;
    }

    internal static RoleplayNpc GetRequestTarget()
    {
        // Non-null only during a forwarded request whose target survived the server's range check.
        return _executingServerRequest && !_requestTarget.IsNone() ? RoleplayNpc.FindByZdoId(_requestTarget) : null;
    }

    internal static bool TryGetRequesterPose(out Vector3 position, out Vector3 forward)
    {
        // During a forwarded request the pose comes from the server's view of the requester.
        // Otherwise it is the local player's transform. False only when neither exists.
        if (_executingServerRequest)
        {
            position = _requesterPosition;
            forward = _requesterForward;
            return true;
        }
        if (Player.m_localPlayer != null)
        {
            position = Player.m_localPlayer.transform.position;
            forward = Player.m_localPlayer.transform.forward;
            return true;
        }
        position = Vector3.zero;
        forward = Vector3.forward;
        return false;
    }

    internal static void CaptureResponse(string message)
    {
        // Output is only collected during forwarded execution. OnRequest joins it into the reply.
        if (_executingServerRequest && !string.IsNullOrEmpty(message)) ResponseLines.Add(message);
    }

    private static void OnRequest(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null || package == null)
            return;
        // Rights are checked before the package is read. An unauthorized sender gets a refusal
        // without the payload being parsed.
        if (!NpcWardrobeRpc.IsAuthorizedAdmin(sender))
        {
            SendReply(sender, false, "Only a server administrator can manage RoleplayNPCs.");
            return;
        }

        string line;
        ZDOID target;
        try
        {
            line = package.ReadString();
            target = package.ReadZDOID();
        }
        catch (Exception exception)
        {
            RoleplayNPCPlugin.DebugLog("[NpcAdminProtocol] Rejected malformed request: " + exception.Message);
            SendReply(sender, false, "Malformed RoleplayNPC command request.");
            return;
        }
        if (string.IsNullOrEmpty(line) || line.Length > MaximumCommandLength)
        {
            SendReply(sender, false, "Invalid RoleplayNPC command request.");
            return;
        }
        // Here empty entries are removed, so leading spaces do not hide the command name.
        string name = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
        Terminal.ConsoleEvent action;
        if (!Actions.TryGetValue(name, out action))
        {
            SendReply(sender, false, "The server does not recognize that RoleplayNPC command.");
            return;
        }

        Vector3 requesterPosition, requesterForward;
        // The requester's position comes from the server's record of their character, not from
        // anything the client sent.
        if (!TryGetPeerPose(sender, out requesterPosition, out requesterForward))
        {
            SendReply(sender, false, "The server could not resolve your player position.");
            return;
        }
        // The client-chosen target is dropped if the NPC is unknown or farther than range + 1 from
        // the requester. Example: with range 12, an NPC 13.5 away is dropped and one 12.8 away is
        // kept.
        if (!target.IsNone())
        {
            RoleplayNpc candidate = RoleplayNpc.FindByZdoId(target);
            float range = RoleplayNPCPlugin.Settings == null ? 12f
                : NpcPersistence.ClampFinite(RoleplayNPCPlugin.Settings.CommandRange.Value, 0.5f, 100f, 12f);
            if (candidate == null || Vector3.Distance(requesterPosition, candidate.transform.position) > range + 1f)
                target = ZDOID.None;
        }

        // The request context is set before the action runs. That way RequesterPeer,
        // GetRequestTarget, TryGetRequesterPose and CaptureResponse all see the remote requester.
        ResponseLines.Clear();
        _executingServerRequest = true;
        _requesterPeer = sender;
        _requestTarget = target;
        _requesterPosition = requesterPosition;
        _requesterForward = requesterForward;
        try
        {
            // No console is passed, so output reaches the requester only through CaptureResponse.
            action(new Terminal.ConsoleEventArgs(line, null, null));
            // With no captured lines, a generic completion message is sent. Otherwise the lines
            // are joined with newlines.
            string response = ResponseLines.Count == 0 ? "RoleplayNPC command completed on the server."
                : string.Join("\n", ResponseLines.ToArray());
            SendReply(sender, true, response);
        }
        catch (Exception exception)
        {
            RoleplayNPCPlugin.Log.LogError("Server RoleplayNPC command failed: " + exception);
            SendReply(sender, false, "The RoleplayNPC command failed on the server.");
        }
        finally
        {
            // Reset in finally, so a throwing command cannot leave later local commands running as
            // the remote requester. The stored pose fields are only read while the flag is set.
            _executingServerRequest = false;
            _requesterPeer = 0;
            _requestTarget = ZDOID.None;
            ResponseLines.Clear();
        }
    }

    /// <summary>
    /// For the host's own UID the local character id is used; for others, the connected peer's
    /// character id. The forward vector is flattened to the horizontal plane. If little remains
    /// (squared length under 0.01), it falls back to world forward; for example, a straight-up
    /// facing becomes Vector3.forward.
    /// </summary>
    internal static bool TryGetPeerPose(long sender, out Vector3 position, out Vector3 forward)
    {
        position = Vector3.zero;
        forward = Vector3.forward;
        if (ZNet.instance == null || ZDOMan.instance == null) return false;

        ZDOID characterId;
        if (sender == ZNet.GetUID())
        {
            characterId = ZNet.instance.LocalPlayerCharacterID;
        }
        else
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            if (peer == null) return false;
            characterId = peer.m_characterID;
        }

        ZDO zdo = ZDOMan.instance.GetZDO(characterId);
        if (zdo == null) return false;
        position = zdo.GetPosition();
        forward = zdo.GetRotation() * Vector3.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude < 0.01f ? Vector3.forward : forward.normalized;
        return true;
    }

    private static void SendReply(long sender, bool success, string message)
    {
        // The package holds a bool and then a string, the order OnReply reads them. A null message
        // becomes empty.
        if (ZRoutedRpc.instance == null) return;
        var package = new ZPackage();
        package.Write(success);
        package.Write(message ?? string.Empty);
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, ReplyRpc, package);
    }

    private static void OnReply(long sender, ZPackage package)
    {
        // Replies are accepted only from the server. Failures are shown with a "RoleplayNPCs: "
        // prefix.
        if (!NpcWardrobeRpc.IsServerSender(sender) || package == null) return;
        try
        {
            bool success = package.ReadBool();
            string message = package.ReadString();
            ShowMessage((success ? string.Empty : "RoleplayNPCs: ") + message);
        }
        catch (Exception exception)
        {
            RoleplayNPCPlugin.DebugLog("[NpcAdminProtocol] Rejected malformed reply: " + exception.Message);
        }
    }

    private static void ShowMessage(string message)
    {
        // Messages starting with "[Dialogue] " are kept out of the resident logbook and the info
        // log, but still reach the HUD and console.
        bool dialogue = message != null && message.StartsWith("[Dialogue] ", StringComparison.Ordinal);
        if (!dialogue) NpcResidentLogbook.Record(message);
        if (MessageHud.instance != null)
        {
            // Multi-line messages, or those over 180 characters, show a short HUD notice. The full
            // text still goes to the console.
            string notice = message != null && (message.IndexOf('\n') >= 0 || message.Length > 180)
                ? "RoleplayNPC server response received; see the console." : message;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, notice);
        }
        if (Console.instance != null) Console.instance.AddString(message);
        if (!dialogue && RoleplayNPCPlugin.Log != null) RoleplayNPCPlugin.Log.LogInfo(message);
    }
}

/// <summary>
/// Describes how an NPC looks. Colors are RGB components kept between 0 and 1 when serialized or
/// read back.
/// </summary>
public sealed class NpcAppearance
{
    /// <summary>
    /// Randomized produces only 0 or 1. Deserialize keeps whatever integer was stored.
    /// </summary>
    public int ModelIndex;
    public string Hair;
    public string Beard;
    public Vector3 HairColor;
    public Vector3 SkinColor;
    public string Chest;
    public string Legs;
    public string Helmet;
    public string Cape;

    public static NpcAppearance Default()
    {
        return new NpcAppearance { ModelIndex = 1, Hair = "Hair1", Beard = "", HairColor = new Vector3(0.55f, 0.38f, 0.18f), SkinColor = new Vector3(0.95f, 0.82f, 0.68f), Chest = "ArmorRagsChest", Legs = "ArmorRagsLegs", Helmet = "", Cape = "" };
    }

    private static readonly string[] HairOptions =
    {
        "Hair1", "Hair2", "Hair3", "Hair4", "Hair5", "Hair6", "Hair7", "Hair8", "Hair9", "Hair10",
        "Hair11", "Hair12", "Hair13", "Hair14", "Hair15", "Hair16", "Hair17", "Hair18", "Hair19", "Hair20",
        "Hair21", "Hair22", "Hair23", "Hair24", "Hair25", "Hair26", "Hair27", "Hair28", "Hair29", "Hair30",
        "Hair31", "Hair32", "Hair33", "Hair34", "Hair35", "Hair36", "Hair37", "Hair38"
    };
    /// <summary>
    /// The three empty entries give "no beard" a 3 in 29 chance when a beard is rolled.
    /// </summary>
    private static readonly string[] BeardOptions =
    {
        "", "", "",
        "Beard1", "Beard2", "Beard3", "Beard4", "Beard5", "Beard6", "Beard7", "Beard8", "Beard9", "Beard10",
        "Beard11", "Beard12", "Beard13", "Beard14", "Beard15", "Beard16", "Beard17", "Beard18", "Beard19", "Beard20",
        "Beard21", "Beard22", "Beard23", "Beard24", "Beard25", "Beard26"
    };
    private static readonly Vector3[] HairColors =
    {
        new Vector3(0.08f, 0.06f, 0.04f), new Vector3(0.16f, 0.10f, 0.06f), new Vector3(0.30f, 0.18f, 0.09f), new Vector3(0.48f, 0.30f, 0.13f),
        new Vector3(0.68f, 0.50f, 0.24f), new Vector3(0.82f, 0.68f, 0.42f), new Vector3(0.38f, 0.12f, 0.05f), new Vector3(0.62f, 0.20f, 0.07f),
        new Vector3(0.42f, 0.42f, 0.40f), new Vector3(0.72f, 0.72f, 0.68f)
    };
    private static readonly Vector3[] SkinColors =
    {
        new Vector3(0.98f, 0.88f, 0.76f), new Vector3(0.94f, 0.79f, 0.65f), new Vector3(0.86f, 0.67f, 0.51f),
        new Vector3(0.72f, 0.50f, 0.35f), new Vector3(0.55f, 0.35f, 0.23f), new Vector3(0.36f, 0.22f, 0.15f)
    };

    /// <summary>
    /// Any nonzero model index becomes 1. Beards are rolled only for model 0; other models get
    /// none. Clothing keeps the default rags.
    /// </summary>
    public static NpcAppearance Randomized(int modelIndex)
    {
        NpcAppearance appearance = Default();
        appearance.ModelIndex = modelIndex == 0 ? 0 : 1;
        appearance.Hair = HairOptions[UnityEngine.Random.Range(0, HairOptions.Length)];
        appearance.Beard = appearance.ModelIndex == 0 ? BeardOptions[UnityEngine.Random.Range(0, BeardOptions.Length)] : "";
        appearance.HairColor = HairColors[UnityEngine.Random.Range(0, HairColors.Length)];
        appearance.SkinColor = SkinColors[UnityEngine.Random.Range(0, SkinColors.Length)];
        return appearance;
    }

    /// <summary>
    /// Output is the version "1" plus 13 fields, always 14 parts. Colors are clamped and written
    /// with three decimals in invariant culture. The default appearance gives
    /// "1;1;Hair1;;0.550;0.380;0.180;0.950;0.820;0.680;ArmorRagsChest;ArmorRagsLegs;;".
    /// </summary>
    public string Serialize()
    {
        CultureInfo invariant = CultureInfo.InvariantCulture;
        var defaults = Default();
        var hair = SanitizeColor(HairColor, defaults.HairColor);
        var skin = SanitizeColor(SkinColor, defaults.SkinColor);
        return string.Join(";", new[]
        {
            "1", ModelIndex.ToString(invariant), Safe(Hair), Safe(Beard),
            hair.x.ToString("F3", invariant), hair.y.ToString("F3", invariant), hair.z.ToString("F3", invariant),
            skin.x.ToString("F3", invariant), skin.y.ToString("F3", invariant), skin.z.ToString("F3", invariant),
            Safe(Chest), Safe(Legs), Safe(Helmet), Safe(Cape)
        });
    }

    /// <summary>
    /// Empty data, fewer than 14 fields, a version other than "1", or any parse error returns
    /// Default. Extra fields are ignored, and strings are taken as they are.
    /// </summary>
    public static NpcAppearance Deserialize(string data)
    {
        if (string.IsNullOrEmpty(data)) return Default();
        try
        {
            string[] fields = data.Split(';');
            if (fields.Length < 14 || fields[0] != "1") return Default();
            var invariant = CultureInfo.InvariantCulture;
            var appearance = new NpcAppearance
            {
                ModelIndex = int.Parse(fields[1], invariant),
                Hair = fields[2],
                Beard = fields[3]
            };
            var defaults = Default();
            appearance.HairColor = SanitizeColor(new Vector3(float.Parse(fields[4], invariant), float.Parse(fields[5], invariant), float.Parse(fields[6], invariant)), defaults.HairColor);
            appearance.SkinColor = SanitizeColor(new Vector3(float.Parse(fields[7], invariant), float.Parse(fields[8], invariant), float.Parse(fields[9], invariant)), defaults.SkinColor);
            appearance.Chest = fields[10];
            appearance.Legs = fields[11];
            appearance.Helmet = fields[12];
            appearance.Cape = fields[13];
            return appearance;
        }
        catch (Exception)
        {
            return Default();
        }
    }

    /// <summary>
    /// Semicolons are removed so that a field can never shift the field count. Null becomes empty.
    /// </summary>
    private static string Safe(string value) { return string.IsNullOrEmpty(value) ? "" : value.Replace(";", ""); }
    /// <summary>
    /// Each component goes through ClampFinite with bounds 0 and 1, using the matching default
    /// component as fallback.
    /// </summary>
    private static Vector3 SanitizeColor(Vector3 value, Vector3 fallback)
    {
        return new Vector3(
            NpcPersistence.ClampFinite(value.x, 0f, 1f, fallback.x),
            NpcPersistence.ClampFinite(value.y, 0f, 1f, fallback.y),
            NpcPersistence.ClampFinite(value.z, 0f, 1f, fallback.z));
    }
}

/// <summary>
/// Ties one recovery archive to the ZDOMan that was current at world load. Active compares that
/// manager with the live one, so an archive from an earlier world is ignored.
/// </summary>
internal static class NpcArchiveLifecycle
{
    private static NpcRecoveryArchive _archive;
    private static NpcArchiveWorld _world;
    private static ZDOMan _manager;
    private static float _nextSave;

    internal static void Begin(ZNet net, bool loadError)
    {
        // Cleared first, so a skipped or failed start leaves the lifecycle inactive.
        _archive = null; _world = null; _manager = null;
        if (net == null || !net.IsServer() || loadError || ZDOMan.instance == null) return;
        try
        {
            _manager = ZDOMan.instance;
            _world = new NpcArchiveWorld(_manager, net.GetWorldUID());
            var store = new NpcArchiveStore(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "RoleplayNPCs", "archives"));
            var archive = new NpcRecoveryArchive(store, _world);
            // The auto-restore setting decides whether missing residents are brought back. The
            // returned count is logged. A save follows at once, and then every 60 seconds.
            int restored = archive.Begin(RoleplayNPCPlugin.Settings.ArchiveAutoRestore.Value);
            _archive = archive;
            _nextSave = Time.unscaledTime + 60f;
            Save();
            RoleplayNPCPlugin.Log.LogInfo("NPC recovery archive: " + store.PathFor(net.GetWorldUID()) + "; restored " + restored + " missing resident(s).");
        }
        catch (Exception exception)
        {
            // With _archive null, Active is false even though _manager and _world may already be
            // set.
            _archive = null;
            RoleplayNPCPlugin.Log.LogWarning("NPC archive unavailable for this session; existing files preserved: " + exception.Message);
        }
    }

    private static bool Active() { return _archive != null && ZNet.instance != null && ZNet.instance.IsServer() && ReferenceEquals(_manager, ZDOMan.instance); }
    internal static void Track(ZDO zdo)
    {
        if (!Active() || zdo == null) return;
        // The ZDO is handed to the world view, and its UniqueId string to the archive.
        _world.Track(zdo); _archive.Track(zdo.GetString(NpcPersistence.UniqueId, ""));
    }
    internal static void Tick()
    {
        // Saves at most once every 60 seconds of unscaled time.
        if (!Active() || Time.unscaledTime < _nextSave) return;
        _nextSave = Time.unscaledTime + 60f; Save();
    }
    internal static void Save()
    {
        if (!Active()) return;
        // A failed save is only logged. The next tick or world save tries again.
        try { _archive.Save(); }
        catch (Exception exception) { RoleplayNPCPlugin.Log.LogWarning("NPC archive save failed; will retry: " + exception.Message); }
    }
    internal static void Deleted(ZDO zdo)
    {
        // Only objects built from the "RP_HumanNPC" prefab hash are removed from the archive.
        if (!Active() || zdo == null || zdo.GetPrefab() != "RP_HumanNPC".GetStableHashCode()) return;
        try { _archive.Forget(zdo.GetString(NpcPersistence.UniqueId, "")); }
        catch (Exception exception) { RoleplayNPCPlugin.Log.LogWarning("NPC archive deletion could not be saved; will retry: " + exception.Message); }
    }
    /// <summary>
    /// On success the reason is empty. On a save failure the id is tracked again, so the archive
    /// keeps it, and the reason carries the exception text.
    /// </summary>
    internal static bool TryRetireResident(string id, out string reason)
    {
        reason = "the server recovery archive is unavailable; no records were removed";
        if (!Active() || string.IsNullOrEmpty(id)) return false;
        try
        {
            _archive.Forget(id);
            reason = "";
            return true;
        }
        catch (Exception exception)
        {
            _archive.Track(id);
            reason = "recovery retirement could not be saved: " + exception.Message;
            return false;
        }
    }
}

[HarmonyPatch(typeof(ZNet), "ServerLoadWorld")]
internal static class NpcArchiveLoadPatch
{
    /// <summary>
    /// Starts the archive after the world loads, passing the load error flag so a failed load never
    /// starts it.
    /// </summary>
    [HarmonyPostfix] private static void Postfix(ZNet __instance, bool ___m_loadError) { NpcArchiveLifecycle.Begin(__instance, ___m_loadError); }
}
[HarmonyPatch(typeof(ZNet), "SaveWorld")]
internal static class NpcArchiveSavePatch
{
    /// <summary>
    /// Saves the archive before the world itself is saved.
    /// </summary>
    [HarmonyPrefix] private static void Prefix() { NpcArchiveLifecycle.Save(); }
}
[HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
internal static class NpcArchiveDeletePatch
{
    /// <summary>
    /// Runs as a prefix, so the ZDO is looked up before HandleDestroyedZDO processes it.
    /// </summary>
    [HarmonyPrefix] private static void Prefix(ZDOMan __instance, ZDOID uid) { NpcArchiveLifecycle.Deleted(__instance.GetZDO(uid)); }
}

/// <summary>
/// A four-component point. Validate throws InvalidDataException if any component is NaN or
/// infinite.
/// </summary>
internal sealed class NpcArchivePoint
{
    public float X;
    public float Y;
    public float Z;
    public float W;

    internal void Validate()
    {
        if (!Finite(X) || !Finite(Y) || !Finite(Z) || !Finite(W))
            throw new System.IO.InvalidDataException("Non-finite archive coordinate.");
    }

    internal static bool Finite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}

}
