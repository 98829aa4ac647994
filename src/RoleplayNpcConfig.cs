/*
 * Binds the mod's settings once, at construction, into read-only ConfigEntry fields that callers
 * read through Value each time, so a config reload is seen without rebuilding this object. Each
 * Bind takes section, key, default and description; the key is what the file stores, so renaming a
 * key loses the value a user saved under it.
 */
using BepInEx.Configuration;

namespace RoleplayNPCs
{
    internal sealed class RoleplayNpcConfig
    {
        internal readonly ConfigEntry<float> DefaultHomeRadius;
        internal readonly ConfigEntry<float> DefaultWorkRadius;
        internal readonly ConfigEntry<float> WalkSpeed;
        internal readonly ConfigEntry<float> IdleMinSeconds;
        internal readonly ConfigEntry<float> IdleMaxSeconds;
        internal readonly ConfigEntry<float> WanderMinSeconds;
        internal readonly ConfigEntry<float> WanderMaxSeconds;
        internal readonly ConfigEntry<bool> Invulnerable;
        internal readonly ConfigEntry<bool> ArchiveAutoRestore;
        internal readonly ConfigEntry<bool> DebugLogging;
        internal readonly ConfigEntry<float> CommandRange;
        internal readonly ConfigEntry<bool> HouseholdRefuelling;
        internal readonly ConfigEntry<int> HarlotFee;

        internal RoleplayNpcConfig(ConfigFile config)
        {
            // Nothing here clamps values, so the ranges named in descriptions, such as 1..10000
            // for the fee, hold only where the reading code enforces them.
            HarlotFee = config.Bind("Professions", "HarlotFee", 25,
                "Coins charged at completed bed service, not during travel. " +
                "Server authoritative; clamped to 1..10000. Existing visits keep their quoted fee.");
            DefaultHomeRadius = config.Bind("General", "DefaultHomeRadius", 10f, "Default home territory radius in metres.");
            // The field name and the stored key differ here and for ArchiveAutoRestore and
            // CommandRange, so search by key when tracing a setting from the file.
            DefaultWorkRadius = config.Bind("Workplace", "DefaultRadius", 50f, "Default workplace task radius in metres (5..100). Saved per resident; only reachable loaded fixtures are used.");
            HouseholdRefuelling = config.Bind("Household", "Refuelling", true, "During waking free household time, replenish low wood/resin fireplaces from public storage or switch on fueled, unlit candles. Requires unwarded server-owned fixtures; never interrupts work, sleep or social time.");
            WalkSpeed = config.Bind("Movement", "WalkSpeed", 1.6f, "Walking speed in metres per second. NPC movement always requests the walk locomotion mode.");
            // Each minimum and maximum pair is two independent entries, with no check here that
            // the minimum stays at or below the maximum.
            IdleMinSeconds = config.Bind("Timing", "IdleMinSeconds", 2f, "Minimum waiting duration between scheduled activities.");
            IdleMaxSeconds = config.Bind("Timing", "IdleMaxSeconds", 6f, "Maximum waiting duration between scheduled activities.");
            WanderMinSeconds = config.Bind("Timing", "WanderMinSeconds", 5f, "Minimum manual-walk timeout.");
            WanderMaxSeconds = config.Bind("Timing", "WanderMaxSeconds", 30f, "Maximum manual-walk and return-home timeout.");
            Invulnerable = config.Bind("General", "Invulnerable", true, "Ignore all incoming damage.");
            ArchiveAutoRestore = config.Bind("Recovery", "AutoRestoreMissingResidents", true,
                "Host restores missing residents from its per-world archive after loading. Archives update every 60 seconds and at world saves. " +
                "Disable BEFORE loading an intentionally rolled-back world; world data remains authoritative for existing residents.");
            DebugLogging = config.Bind("Debug", "DebugLogging", false, "Log state transitions and rejected movement requests.");
            CommandRange = config.Bind("Commands", "CommandTargetRange", 12f, "Maximum crosshair command distance. Runtime use is clamped to 0.5..100 metres.");
        }
    }
}
