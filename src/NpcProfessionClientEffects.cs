/*
 * Runs a client-side "rested" fade that goes black, holds, and clears again. StartRestedFade
 * records the local player, the start time and the bonus seconds. Tick then applies the Rested
 * extension once the screen is fully black and shows the message when the fade ends. DrawFade
 * paints the overlay from the same start time. Everything is held in shared static state, so a new
 * call replaces any fade already running.
 */
using UnityEngine;

namespace RoleplayNPCs;

internal static class NpcProfessionClientEffects
{
  private const float FadeInSeconds = 1.2f;
  private const float BlackSeconds = 2.5f;
  private const float FadeOutSeconds = 1.2f;
  private static bool _active;
  private static bool _applied;
  private static float _started;
  private static string _message;
  private static int _restedSeconds = 600;
  private static Player _restedPlayer;

  internal static bool IsFading => _active;

  internal static void StartRestedFade(string message) => StartRestedFade(message, 600);

  internal static void StartRestedFade(string message, int seconds)
  {
    // Zero means the default; other values are forced into 600–1200, so 300 becomes 600 and 5000
    // becomes 1200.
    _restedSeconds = seconds == 0 ? 600 : Mathf.Clamp(seconds, 600, 1200);
    _restedPlayer = Player.m_localPlayer;
    _active = true; _applied = false; _started = Time.unscaledTime; _message = message;
  }

  internal static void Tick()
  {
    if (!_active) return;
    // The fade is dropped without a bonus or message if the player it was started for is gone,
    // replaced, dead or teleporting.
    if (_restedPlayer == null || _restedPlayer != Player.m_localPlayer || _restedPlayer.IsDead() || _restedPlayer.IsTeleporting())
    {
      _active = false;
      _restedPlayer = null;
      return;
    }
    // Unscaled time keeps the timing unaffected by changes to Time.timeScale.
    float elapsed = Time.unscaledTime - _started;
    // The _applied flag makes the extension happen exactly once, at 1.2 s, when the screen is
    // fully black.
    if (!_applied && elapsed >= FadeInSeconds)
    {
      _applied = true;
      ApplyRestedExtension();
    }
    // The fade ends at 4.9 s (1.2 + 2.5 + 1.2).
    if (elapsed >= FadeInSeconds + BlackSeconds + FadeOutSeconds)
    {
      _active = false;
      NpcProfessionProtocol.ShowMessage(NpcDialogue.Localize(_message));
    }
  }

  internal static void DrawFade()
  {
    if (!_active) return;
    float elapsed = Time.unscaledTime - _started;
    // Alpha rises 0→1 over 1.2 s, holds at 1 for 2.5 s, then falls to 0; at 4.3 s it is 1 −
    // 0.6/1.2 = 0.5.
    float alpha = elapsed < FadeInSeconds ? Mathf.Clamp01(elapsed / FadeInSeconds)
      : elapsed < FadeInSeconds + BlackSeconds ? 1f
      : 1f - Mathf.Clamp01((elapsed - FadeInSeconds - BlackSeconds) / FadeOutSeconds);
    // GUI color and depth are shared Unity GUI state, so they are saved and restored around the
    // overlay draw.
    Color oldColor = GUI.color; int oldDepth = GUI.depth;
    GUI.depth = -10000; GUI.color = new Color(0f, 0f, 0f, alpha);
    GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
    GUI.color = oldColor; GUI.depth = oldDepth;
  }

  private static void ApplyRestedExtension()
  {
    if (Player.m_localPlayer == null) return;
    SEMan manager = Player.m_localPlayer.GetSEMan(); if (manager == null) return;
    int hash = "Rested".GetStableHashCode();
    var status = manager.GetStatusEffect(hash);
    // Adds Rested first if it is missing, then reads it back so the time can be extended.
    if (status == null) { manager.AddStatusEffect(hash, true, 0, 0f, 0); status = manager.GetStatusEffect(hash); }
    // A negative remaining time counts as zero before the bonus seconds are added.
    if (status != null) status.m_ttl = Mathf.Max(0f, status.m_ttl) + _restedSeconds;
  }
}
