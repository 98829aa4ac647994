/*
 * Maps an NPC mood score and whether it is known into request chances, trade weighting, rested
 * duration and the highest stocked tier. It also tracks purchase tokens per NPC so a repeated
 * purchase request can be rejected.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace RoleplayNPCs;

internal static class NpcProfessionMoodPolicy
{
  /// <summary>
  /// Scores of 50 or below give 0 and 100 gives 1; 75 gives 0.5. An unknown mood always gives 0.
  /// </summary>
  internal static double GoodFraction(int score, bool known) { return known ? Math.Max(0.0, Math.Min(1.0, (score - 50.0) / 50.0)) : 0.0; }
  /// <summary>
  /// Reaches its maximum at 75 rather than 100, so request chances peak earlier than GoodFraction.
  /// </summary>
  private static double RequestFocus(int score, bool known) { return known ? Math.Max(0.0, Math.Min(1.0, (score - 50.0) / 25.0)) : 0.0; }
  internal static int RequestChance(NpcProfession profession, int score, bool known)
  {
    int start, cap;
    if (profession == NpcProfession.Blacksmith) { start = 40; cap = 90; }
    else if (profession == NpcProfession.Fisherman) { start = 60; cap = 90; }
    else if (profession == NpcProfession.Trader || profession == NpcProfession.Tavernkeeper) { start = 65; cap = 95; }
    else return 0;
    // A Blacksmith at a known score of 60 gets 40 + round(50 × 0.4) = 60.
    return start + (int)Math.Round((cap - start) * RequestFocus(score, known), MidpointRounding.AwayFromZero);
  }
  /// <summary>
  /// Ranges from 1.0 to 2.0.
  /// </summary>
  internal static double AdvancedWeightMultiplier(int score, bool known) { return known ? 1.0 + GoodFraction(score, known) : 1.0; }
  internal static int RestedSeconds(int score, bool known)
  {
    // A known score of 90 gives 900 + round(300 × 0.6) = 1080. Below 75, or when unknown, it stays
    // at 600, matching the clamp in the fade.
    return known && score >= 75 ? 900 + (int)Math.Round(300 * Math.Max(0.0, Math.Min(1.0, (score - 75.0) / 25.0)), MidpointRounding.AwayFromZero) : 600;
  }

  /// <summary>
  /// Returns −1 when no definition qualifies. The tier cap is limited to 7, and a definition only
  /// counts if its prefab passes exists.
  /// </summary>
  internal static int HighestAvailableTier(NpcProfession profession, int cap, IEnumerable<NpcTradeDefinition> definitions, Predicate<string> exists)
  {
    int highest = -1;
    if (definitions == null || exists == null || cap < 0) return highest;
    cap = Math.Min(cap, 7);
    foreach (NpcTradeDefinition definition in definitions)
      if (definition != null && definition.Profession == profession && definition.Tier >= 0 && definition.Tier <= cap
        && !string.IsNullOrEmpty(definition.Prefab) && exists(definition.Prefab))
        highest = Math.Max(highest, definition.Tier);
    return highest;
  }
}

internal sealed class NpcPurchaseReplayGuard
{
  private readonly Dictionary<ZDOID, Catalog> _catalogs = new Dictionary<ZDOID, Catalog>();
  internal void Reset() { _catalogs.Clear(); }
  /// <summary>
  /// Accepts each peer:token pair once per NPC catalog revision. A new revision clears the stored
  /// tokens.
  /// </summary>
  internal bool TryBegin(ZDOID npc, string verifiedCurrentRevision, long peer, long token)
  {
    if (npc.IsNone() || peer == 0 || token == 0 || string.IsNullOrEmpty(verifiedCurrentRevision)) return false;
    Catalog catalog;
    if (!_catalogs.TryGetValue(npc, out catalog))
    {
      // At most 1024 NPCs and 256 tokens per revision are tracked; new entries beyond these limits
      // are refused.
      if (_catalogs.Count >= 1024) return false;
      catalog = new Catalog();
      _catalogs.Add(npc, catalog);
    }
    if (!string.Equals(catalog.Revision, verifiedCurrentRevision, System.StringComparison.Ordinal))
    {
      catalog.Revision = verifiedCurrentRevision;
      catalog.Tokens.Clear();
    }
    if (catalog.Tokens.Count >= 256) return false;
    return catalog.Tokens.Add(peer.ToString(CultureInfo.InvariantCulture) + ":" + token.ToString(CultureInfo.InvariantCulture));
  }
  private sealed class Catalog { internal string Revision; internal readonly HashSet<string> Tokens = new HashSet<string>(System.StringComparer.Ordinal); }
}
