/*
 * Turns a snapshot of a resident's current conditions into a single owner of its control, so
 * routine activity runs only when no blocking or recovery condition applies. A caller fills an
 * NpcControlSnapshot and passes it to NpcResidentControl.Decide. It then reads the resulting
 * NpcControlDecision for whether activity is allowed and for a readable reason.
 */
namespace RoleplayNPCs
{
    /// <summary>
    /// Immutable set of flags read once per decision. The flags are independent of each other, and
    /// Decide resolves any overlap by priority.
    /// </summary>
    internal struct NpcControlSnapshot
    {
        internal readonly bool Authority;
        internal readonly bool Departing;
        internal readonly bool Dead;
        internal readonly bool Water;
        internal readonly bool PoseExit;
        internal readonly bool BathExit;

        internal NpcControlSnapshot (
            bool authority,
            bool departing,
            bool dead,
            bool water,
            bool poseExit,
            bool bathExit)
        {
            Authority = authority;
            Departing = departing;
            Dead = dead;
            Water = water;
            PoseExit = poseExit;
            BathExit = bathExit;
        }
    }

    internal struct NpcControlDecision
    {
        internal readonly NpcControlOwner Owner;
        internal NpcControlDecision (NpcControlOwner owner) { Owner = owner; }
        /// <summary>
        /// Only the Routine owner permits activity, so every blocking or recovery owner returns
        /// false.
        /// </summary>
        internal bool AllowsActivity
        {
            get { return Owner == NpcControlOwner.Routine; }
        }

        internal string Reason
        {
            get
            {
                switch (Owner)
                {
                    case NpcControlOwner.Unavailable:
                        return "resident must be server-owned";
                    case NpcControlOwner.Departing:
                        return "the resident is departing";
                    case NpcControlOwner.Dead:
                        return "the resident is dead";
                    case NpcControlOwner.WaterRecovery:
                        return "swimming to safety";
                    case NpcControlOwner.PoseExitRecovery:
                    case NpcControlOwner.BathExitRecovery:
                        return "the resident is recovering a safe exit from the previous " +
                            "seat, bed or bath";
                    // Routine, and any owner value not listed above, falls through to this text.
                    default:
                        return "ready";
                }
            }
        }
    }

    internal sealed class NpcResidentControl
    {
        internal NpcControlDecision Decide (NpcControlSnapshot state)
        {
            NpcControlOwner owner;
            // The checks run in priority order and the first true flag wins. For example,
            // authority true with both Dead and Water set yields Dead, and a snapshot without
            // authority yields Unavailable whatever else is set.
            if (!state.Authority) owner = NpcControlOwner.Unavailable;
            else if (state.Departing) owner = NpcControlOwner.Departing;
            else if (state.Dead) owner = NpcControlOwner.Dead;
            else if (state.Water) owner = NpcControlOwner.WaterRecovery;
            else if (state.PoseExit) owner = NpcControlOwner.PoseExitRecovery;
            else if (state.BathExit) owner = NpcControlOwner.BathExitRecovery;
            else owner = NpcControlOwner.Routine;
            return new NpcControlDecision(owner);
        }
    }
}
