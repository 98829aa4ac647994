/*
 * Records each served guest per game day as a server-held world global key, so a guest's food
 * serving is delivered at most once a day. Served reports true whenever the ledger is not ready,
 * so nothing counts as unserved off the server. Mark only accepts today's day, prunes older keys,
 * and then sets the key. Rollback removes a marked key.
 */
using System;
using System.Globalization;
using System.Text;

namespace RoleplayNPCs
{
    /// <summary>
    ///Leader-owned proof that a guest food serving was already delivered today.
    /// </summary>
    internal static class NpcTavernServingLedger
    {
        private const string Prefix = "rpnpc_served_";
        internal static string Key(string guest, int day)
        {
            // The guest name becomes lowercase hex of its UTF-8 bytes, so any characters fit in
            // the key; day 7 and guest "Al" give the prefix plus "7_416c".
            return Prefix + day.ToString(CultureInfo.InvariantCulture) + "_" + BitConverter.ToString(Encoding.UTF8.GetBytes(guest)).Replace("-", "").ToLowerInvariant();
        }
        internal static bool Ready
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer() && ZoneSystem.instance != null && EnvMan.instance != null && EnvMan.instance.GetDay() >= 0; }
        }
        internal static bool Served(string guest, int day)
        {
            return !Ready || ZoneSystem.instance.GetGlobalKeyExact(Key(guest, day));
        }
        internal static bool Mark(string guest, int day)
        {
            if (!Ready || day != EnvMan.instance.GetDay() || Served(guest, day))
            {
                return false;
            }
            int current = 0, stale = 0;
            foreach (string existing in ZoneSystem.instance.GetGlobalKeys())
            {
                if (!existing.StartsWith(Prefix, StringComparison.Ordinal)) { continue; }
                int split = existing.IndexOf('_', Prefix.Length);
                int keyDay;
                if (split < 0 || !int.TryParse(existing.Substring(Prefix.Length, split - Prefix.Length), out keyDay)) { continue; }
                // At most 32 past-day keys are removed per call; keys beyond that count toward the
                // 512 cap together with today's keys.
                if (keyDay < day && stale < 32) { ZoneSystem.instance.RemoveGlobalKey(existing); stale++; } else { current++; }
            }
            if (current >= 512) { return false; }
            string key = Key(guest, day);
            ZoneSystem.instance.SetGlobalKey(key);
            // Reading the key back makes the result confirm that it was actually stored.
            return ZoneSystem.instance.GetGlobalKeyExact(key);
        }
        internal static void Rollback(string guest, int day)
        {
            if (Ready) { ZoneSystem.instance.RemoveGlobalKey(Key(guest, day)); }
        }
    }
}
