/*
 * Runs server-side summoning of an NPC and broadcasts a visual effect to clients. Begin sends the
 * effect at once and starts AwaitArrival, which waits, re-checks the floor and calls spawn.
 * BeginNearPlayer starts PrepareArrival, which waits for the area to load while the admin stays
 * nearby, picks a safe spot, sends the effect, then runs AwaitArrival with an authorization check.
 * A shared counter allows at most four concurrent summonings and is released in finally blocks.
 * Clients within 60 units show an NpcSummoningGlow for 3.2 seconds.
 */
using System;
using System.Collections;
using UnityEngine;

namespace RoleplayNPCs;

internal static class NpcSummoningRitual
{
    private const string EffectRpc = "RPNPC_SummoningEffect";
    /// <summary>
    /// The RPC instance the handler is registered on; a different ZRoutedRpc instance triggers a
    /// fresh registration.
    /// </summary>
    private static ZRoutedRpc _registered;
    /// <summary>
    /// Summonings in progress; new ones are refused at four, and each coroutine chain releases its
    /// slot once when it ends.
    /// </summary>
    private static int _pending;

    internal static void SummoningEffect(Vector3 position)
    {
        // Only the server broadcasts, and Register runs first so the handler exists on this RPC
        // instance.
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        Register();
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, EffectRpc, position);
    }

    internal static void Register()
    {
        // Registering once per instance avoids duplicate handlers for the same RPC name.
        if (ZRoutedRpc.instance == null || _registered == ZRoutedRpc.instance) return;
        _registered = ZRoutedRpc.instance;
        _registered.Register<Vector3>(EffectRpc, Show);
    }

    internal static bool Begin(Vector3 position, Action<Vector3> spawn, Action<string> failed = null)
    {
        // Refuses without touching the counter when not the server, the plugin is missing or four
        // summonings are pending.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || RoleplayNPCPlugin.Instance == null || _pending >= 4) return false;
        Register();
        if (ZRoutedRpc.instance != null)
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, EffectRpc, position);
        // Taken before the coroutine starts; AwaitArrival with its default releasePending gives it
        // back.
        _pending++;
        RoleplayNPCPlugin.Instance.StartCoroutine(AwaitArrival(ZNetScene.instance, position, spawn, failed));
        return true;
    }

    internal static bool BeginNearPlayer(long summoner, Vector3 origin, Vector3 forward, Action<Vector3> spawn, Action<string> failed)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || RoleplayNPCPlugin.Instance == null ||
            ZNetScene.instance == null || spawn == null || _pending >= 4 ||
            !NpcWardrobeRpc.IsAuthorizedAdmin(summoner)) return false;
        // PrepareArrival owns this slot and frees it in its outer finally, calling AwaitArrival
        // with releasePending false so it is not freed twice.
        _pending++;
        RoleplayNPCPlugin.Instance.StartCoroutine(PrepareArrival(ZNet.instance, ZNetScene.instance, summoner,
            origin, forward, spawn, failed));
        return true;
    }
    private static bool SummonerPresent(long peer, Vector3 origin)
    {
        if (!NpcWardrobeRpc.IsAuthorizedAdmin(peer)) return false;
        // When server simulation is not required, authorization alone suffices; otherwise the
        // admin's reported pose must be within 4 units of the origin.
        if (!NpcServerSimulation.Required) return true;
        return NpcAdminProtocol.TryGetPeerPose(peer, out Vector3 peerPosition, out Vector3 _) &&
            Vector3.Distance(origin, peerPosition) <= 4f;
    }
    private static IEnumerator PrepareArrival(ZNet net, ZNetScene world, long summoner, Vector3 origin,
        Vector3 forward, Action<Vector3> spawn, Action<string> failed)
    {
        IDisposable simulation = null;
        try
        {
            // The loading wait gives up 20 real seconds after start; unscaled time keeps it
            // independent of the game's time scale.
            float deadline = Time.unscaledTime + 20f;
            while (NpcServerSimulation.Required)
            {
                // Stops silently if the network or scene object was replaced or this is no longer
                // the server.
                if (ZNet.instance != net || ZNetScene.instance != world || !net.IsServer()) yield break;
                if (!SummonerPresent(summoner, origin))
                {
                    failed?.Invoke("Summoning cancelled: the administrator disconnected, moved away or lost access.");
                    yield break;
                }
                // Simulation is prepared once, then placement readiness is polled every 0.2 real
                // seconds.
                if (simulation == null) simulation = NpcServerSimulation.Prepare(origin);
                if (simulation != null && NpcServerSimulation.PlacementReady(origin)) break;
                if (Time.unscaledTime >= deadline)
                {
                    failed?.Invoke("The server could not finish loading terrain and building objects nearby. No resident was spawned; try again after the area loads.");
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.2f);
            }
            if (ZNet.instance != net || ZNetScene.instance != world || !net.IsServer()) yield break;
            if (!NpcSafePlacement.TryNearPlayer(origin, forward, out Vector3 arrival, out string reason))
            {
                failed?.Invoke("No safe arrival spot nearby: " + reason + ". Stand on clear ground or a building floor and try again.");
                yield break;
            }
            // The effect appears at the chosen spot before AwaitArrival's delay, so clients see it
            // while the spawn waits.
            SummoningEffect(arrival);
            IEnumerator arriving = AwaitArrival(world, arrival, spawn, failed, false,
                () => ZNet.instance == net && SummonerPresent(summoner, origin) &&
                      NpcServerSimulation.PlacementReady(origin));
            // Drives the inner coroutine by hand so its yields pass through and its finally still
            // runs through Dispose if this routine stops early.
            try
            {
                while (arriving.MoveNext()) yield return arriving.Current;
            }
            finally
            {
                (arriving as IDisposable)?.Dispose();
            }
        }
        finally
        {
            // Runs on every exit, including early yield breaks, releasing the simulation and the
            // pending slot.
            simulation?.Dispose();
            _pending--;
        }
    }
    private static IEnumerator AwaitArrival(ZNetScene world, Vector3 position,
        Action<Vector3> spawn, Action<string> failed, bool releasePending = true, Func<bool> authorized = null)
    {
        try
        {
            // A scaled-time delay before spawning, during which the effect plays.
            yield return new WaitForSeconds(2.2f);
            if (world == null || ZNetScene.instance != world || ZNet.instance == null || !ZNet.instance.IsServer()) yield break;
            if (authorized != null && !authorized())
            {
                failed?.Invoke("Summoning cancelled: the administrator or arrival area is no longer ready.");
                yield break;
            }
            // Re-floors within 0.5 units and rejects the spot if the floor found lies more than
            // 0.4 units from the planned position.
            if (!NpcSafePlacement.TryFloor(position, 0.5f, out Vector3 arrival, true, null) ||
                Vector3.Distance(arrival, position) > 0.4f)
            {
                RoleplayNPCPlugin.Log.LogWarning("Summoning cancelled: the arrival spot became obstructed.");
                failed?.Invoke("The arrival spot became blocked. Clear the space and use the charter again.");
                yield break;
            }
            spawn(arrival);
        }
        finally
        {
            if (releasePending) _pending--;
        }
    }
    private static void Show(long sender, Vector3 position)
    {
        // Ignored unless the server sent it and the local player stands within 60 units of the
        // position.
        if (ZRoutedRpc.instance == null || !NpcWardrobeRpc.IsServerSender(sender) ||
            Player.m_localPlayer == null ||
            Vector3.Distance(Player.m_localPlayer.transform.position, position) > 60f) return;
        // The glow component destroys this object after 3.2 seconds.
        var effect = new GameObject("Summoning veil") { transform = { position = position } };
        effect.AddComponent<NpcSummoningGlow>();
    }
}

/// <summary>
/// Animates two LineRenderers on child objects, fading in over 0.6 seconds and out over the last
/// 0.8 seconds.
/// </summary>
internal sealed class NpcSummoningGlow : MonoBehaviour
{
    private LineRenderer _ring, _spiral;
    private Material _material;
    private float _started;

    private void Awake()
    {
        _started = Time.time;
        var shader = Shader.Find("Sprites/Default");
        // Without the sprite shader the effect removes itself, and Update then finds no lines.
        if (shader == null) { Destroy(gameObject); return; }
        _material = new Material(shader);
        // The ring has 65 points so the last one, at angle 2π, closes the circle; the spiral has
        // 97.
        _ring = MakeLine("Rune circle", 65); _spiral = MakeLine("Rising light", 97);
    }

    private LineRenderer MakeLine(string name, int count)
    {
        var child = new GameObject(name); child.transform.SetParent(transform, false);
        var line = child.AddComponent<LineRenderer>();
        // Local-space points follow the parent object's position, and both lines share the one
        // material.
        line.useWorldSpace = false; line.positionCount = count; line.sharedMaterial = _material;
        line.widthMultiplier = 0.055f;
        return line;
    }

    private void Update()
    {
        float age = Time.time - _started;
        if (age >= 3.2f) { Destroy(gameObject); return; }
        if (_ring == null || _spiral == null) return;
        // Fade-in times fade-out scales both alpha and size, e.g. 0.5 at age 0.3 and again at age
        // 2.8.
        float visible = Mathf.Clamp01(age / 0.6f) * Mathf.Clamp01((3.2f - age) / 0.8f);
        var colour = new Color(.55f, .85f, 1f, visible);
        _ring.startColor = _ring.endColor = _spiral.startColor = _spiral.endColor = colour;
        for (int i = 0; i < 65; i++)
        {
            float angle = i * Mathf.PI * 2f / 64f;
            _ring.SetPosition(i, new Vector3(Mathf.Cos(angle), .06f, Mathf.Sin(angle)) * (.9f * visible));
        }
        for (int i = 0; i < 97; i++)
        {
            // t runs 0 to 1 over three turns that rotate with age; the radius shrinks to 60% at
            // the top, which rises to 2.2 units times visible.
            float t = i / 96f, angle = t * Mathf.PI * 6f + age * 3f, radius = .75f * visible * (1f - t * .4f);
            _spiral.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, .1f + t * 2.2f * visible, Mathf.Sin(angle) * radius));
        }
    }

    private void OnDestroy()
    {
        // The material was created in Awake, so it is destroyed along with the object.
        if (_material != null) Destroy(_material);
    }
}
