/*
 * Defines the hashed field keys under which a resident's data is stored on its network object,
 * plus float helpers that turn NaN, infinite or reversed bounds into usable values. EnsureDefaults
 * uses those helpers to fill in whatever a resident object lacks, so readers of these keys can
 * expect them to be set.
 */
using System;
using UnityEngine;

namespace RoleplayNPCs
{
    internal static class NpcPersistence
    {
        /// <summary>
        /// Each key is hashed once at type load with GetStableHashCode; changing a key string
        /// changes its hash, so data saved under the old key is no longer read.
        /// </summary>
        internal static readonly int UniqueId = "RPNPC_UniqueId".GetStableHashCode();
        internal static readonly int Name = "RPNPC_Name".GetStableHashCode();
        internal static readonly int Appearance = "RPNPC_Appearance".GetStableHashCode();
        internal static readonly int ActivityUndressed = "RPNPC_ActivityUndressed".GetStableHashCode();
        internal static readonly int HomePosition = "RPNPC_HomePosition".GetStableHashCode();
        internal static readonly int HasHomePosition = "RPNPC_HasHomePosition".GetStableHashCode();
        internal static readonly int HomeRadius = "RPNPC_HomeRadius".GetStableHashCode();
        internal static readonly int AutonomousEnabled = "RPNPC_AutonomousEnabled".GetStableHashCode();
        internal static readonly int HasKitchenPoint = "RPNPC_HasKitchenPoint".GetStableHashCode();
        internal static readonly int KitchenPosition = "RPNPC_KitchenPosition".GetStableHashCode();
        internal static readonly int KitchenForward = "RPNPC_KitchenForward".GetStableHashCode();
        internal static readonly int HasBathPoint = "RPNPC_HasBathPoint".GetStableHashCode();
        internal static readonly int BathPosition = "RPNPC_BathPosition".GetStableHashCode();
        internal static readonly int BathForward = "RPNPC_BathForward".GetStableHashCode();
        internal static readonly int Profession = "RPNPC_Profession".GetStableHashCode();
        internal static readonly int Schedule = "RPNPC_Schedule".GetStableHashCode();
        internal static readonly int HasWorkplace = "RPNPC_HasWorkplace".GetStableHashCode();
        internal static readonly int WorkPosition = "RPNPC_WorkPosition".GetStableHashCode();
        internal static readonly int WorkForward = "RPNPC_WorkForward".GetStableHashCode();
        internal static readonly int WorkRadius = "RPNPC_WorkRadius".GetStableHashCode();
        internal static readonly int TraderStock = "RPNPC_TraderStock".GetStableHashCode();
        internal static readonly int TraderRestockDay = "RPNPC_TraderRestockDay".GetStableHashCode();
        internal static readonly int LastProfessionLine = "RPNPC_LastProfessionLine".GetStableHashCode();
        /// <summary>
        /// Kept as a plain string, not a hash, because it is one of the string-named reference keys
        /// listed in NpcArchiveData.ReferenceKeys.
        /// </summary>
        internal const string AssignedBed = "RPNPC_AssignedBed";
        /// <summary>
        /// Falls back to 10 when settings are not yet loaded, then clamps to 2–50; a configured 80
        /// yields 50 and a NaN yields 10.
        /// </summary>
        internal static float DefaultHomeRadius
        {
            get
            {
                var settings = RoleplayNPCPlugin.Settings;
                float configured = settings == null ? 10f : settings.DefaultHomeRadius.Value;
                return ClampFinite(configured, 2f, 50f, 10f);
            }
        }

        internal static bool IsFinite(float value)
        {
            return !(Single.IsNaN(value) || Single.IsInfinity(value));
        }

        internal static float FiniteOrDefault(float value, float fallback)
        {
            if (IsFinite(value)) return value;
            return IsFinite(fallback) ? fallback : 0f;
        }

        /// <summary>
        /// Repairs the bounds first: a non-finite minimum becomes 0, a non-finite maximum becomes
        /// the minimum, and reversed bounds are swapped, so (5, 50, 2, 10) clamps into 2–50 and
        /// returns 5. A non-finite value takes the fallback, or the minimum if that is also
        /// non-finite.
        /// </summary>
        internal static float ClampFinite(float value, float minimum, float maximum, float fallback)
        {
            minimum = FiniteOrDefault(minimum, 0f); maximum = FiniteOrDefault(maximum, minimum);
            if (minimum > maximum) { float swap = minimum; minimum = maximum; maximum = swap; }
            value = FiniteOrDefault(value, FiniteOrDefault(fallback, minimum));
            return Mathf.Clamp(value, minimum, maximum);
        }

        /// <summary>
        /// Only writes fields that are missing, so repeated calls keep an existing name, identity
        /// and home; the home is taken from position on the first call alone.
        /// </summary>
        internal static void EnsureDefaults(ZDO zdo, Vector3 position)
        {
            if (zdo == null) return;
            // The N format gives 32 hex digits with no dashes, which is the form
            // NpcArchiveDocument.Validate requires of archive keys.
            if (string.IsNullOrEmpty(zdo.GetString(UniqueId, ""))) zdo.Set(UniqueId, Guid.NewGuid().ToString("N"));
            if (string.IsNullOrEmpty(zdo.GetString(Name, ""))) zdo.Set(Name, "Resident");
            if (string.IsNullOrEmpty(zdo.GetString(Appearance, ""))) zdo.Set(Appearance, NpcAppearance.Default().Serialize());
            if (!zdo.GetBool(HasHomePosition, false)) { zdo.Set(HomePosition, position); zdo.Set(HasHomePosition, true); }
            float storedRadius = zdo.GetFloat(HomeRadius, 0f);
            // A missing radius reads as 0 and gets the default; a stored 75 is clamped to 50 and
            // rewritten, while a stored 20 matches its clamp and is not written again.
            float radius = !IsFinite(storedRadius) || storedRadius <= 0f ? DefaultHomeRadius : ClampFinite(storedRadius, 2f, 50f, DefaultHomeRadius);
            if (!IsFinite(storedRadius) || !Mathf.Approximately(storedRadius, radius)) zdo.Set(HomeRadius, radius);
            // -1 marks the field as absent, so an explicit 0 set earlier survives.
            if (zdo.GetInt(AutonomousEnabled, -1) < 0) zdo.Set(AutonomousEnabled, 1, false);
            zdo.Persistent = true;
        }
    }
}
