namespace RoleplayNPCs
{
    /// <summary>
    /// A resident's stable inner outlook. It is saved with the resident so the
    /// voice remains consistent between visits; old instances receive it from
    /// their own identity rather than from the moment the plugin reloaded.
    /// </summary>
    internal static class NpcPersonality
    {
        static readonly int TraitKey = "RPNPC_Personality".GetStableHashCode();

        internal static NpcTemperament Resolve(int saved, string identity)
        {
            // Only 1 to 6 count as a saved trait. Zero or any other value is derived from identity
            // instead.
            if (saved >= 1 && saved <= 6)
                return (NpcTemperament)saved;
            // A 32-bit FNV-1a hash over the identity's characters means the same identity always
            // yields the same trait.
            uint hash = 2166136261U;
            string text = identity ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= 16777619U;
            }
            // Taking the hash mod 6 and adding 1 maps it onto the saved range of 1 to 6.
            return (NpcTemperament)((int)(hash % 6U) + 1);
        }
        internal static NpcTemperament Read(ZDO zdo)
        {
            return Resolve(zdo == null ? 0 : zdo.GetInt(TraitKey, 0),
                           zdo == null ? string.Empty : zdo.GetString(NpcPersistence.UniqueId, ""));
        }

        /// <summary>Persist the derived trait once identity exists; a saved
        /// trait is never overwritten.</summary>
        internal static void Ensure(ZDO zdo)
        {
            // Without an identity the trait would be derived from no data and then kept for good,
            // so saving waits.
            if (zdo == null || string.IsNullOrEmpty(zdo.GetString(NpcPersistence.UniqueId, ""))) return;
            int saved = zdo.GetInt(TraitKey, 0);
            if (saved >= 1 && saved <= 6) return;
            zdo.Set(TraitKey, (int)Read(zdo), false);
        }

        internal static string Label(NpcTemperament trait, bool russian)
        {
            switch (trait)
            {
                case NpcTemperament.Grumpy: return russian ? "Ворчливый нрав" : "Grumpy";
                case NpcTemperament.Cheerful: return russian ? "Весёлый нрав" : "Cheerful";
                case NpcTemperament.Stern: return russian ? "Строгий нрав" : "Stern";
                case NpcTemperament.Kind: return russian ? "Добрый нрав" : "Kind";
                case NpcTemperament.Worrier: return russian ? "Тревожный нрав" : "Worrier";
                // Reserved and any unlisted value share this label.
                default: return russian ? "Сдержанный нрав" : "Reserved";
            }
        }
    }
}
