/*
 * Lets a resident whose bed attempt failed spend the retry window at home, refuelling, visiting
 * the kitchen or using a seat, instead of idling. AllowHomeActivityAfterSleepFailure opens a
 * 30-second window keyed on bed id, home position, radius and schedule. SleepRetryHomeActive
 * rechecks that window on every read, together with the duty, service, reaction and activity
 * conditions. TickSleepRetryHomeIdle tries to start an activity at most every three seconds and
 * marks the window Running once one starts. ContinuingSleepRetryHome uses Running to keep that
 * seat, refuel or kitchen activity going.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI
    {
        internal bool IsRestingInBed => _isSleeping || _state == ResidentState.Sleeping;

        private string SleepRetrySchedule
        {
            get
            {
                // NpcSchedule.Read is called before the cached schedule string is returned; a null
                // cache yields an empty string.
                NpcSchedule.Read(_npc);
                return _npc.CachedScheduleData ?? string.Empty;
            }
        }

        private bool SleepRetryHomeActive => _npc != null && _npc.AutonomousEnabled &&
            _bedRetryTimer > 0f && !_harlotService && !IsRestingInBed && !_worldReactionActive &&
            NpcDutySchedule.SleepDue(_npc) && !NpcProfessionProtocol.ShouldRemainAtWork(_npc) &&
            InspectResidentActivity(out string activityReason) &&
            _sleepRetryHome.Active(Time.time, _npc.AssignedBedId, _npc.HomePosition, _npc.HomeRadius,
                SleepRetrySchedule);

        private bool ContinuingSleepRetryHome => _sleepRetryHome.Running && SleepRetryHomeActive &&
            (IsSeatActivity || _refuelTask != null || ((_state == ResidentState.MovingToPointOfInterest ||
            _state == ResidentState.AtPointOfInterest) && _pointOfInterestType == "kitchen"));

        private void AllowHomeActivityAfterSleepFailure(string cause)
        {
            if (_npc == null || !_npc.AutonomousEnabled || _harlotService || _navigationPreparationPending ||
                !NpcDutySchedule.SleepDue(_npc)) { return; }
            _sleepRetryHome.Begin(Time.time, 30f, _npc.AssignedBedId, _npc.HomePosition,
                _npc.HomeRadius, SleepRetrySchedule, cause);
            // Setting the next check to now lets the first idle tick try an activity immediately.
            _nextSleepRetryHomeCheck = Time.time;
        }

        private bool TickSleepRetryHomeIdle()
        {
            if (!SleepRetryHomeActive) { return false; }
            if (Time.time < _nextSleepRetryHomeCheck) { return true; }
            // Without a background scan slot, the check retries after TerritoryPathEpsilon instead
            // of waiting the full three seconds.
            if (!NpcBackgroundScans.TryAcquire()) { _nextSleepRetryHomeCheck = Time.time + TerritoryPathEpsilon; return true; }
            _nextSleepRetryHomeCheck = Time.time + 3f;
            // Refuelling is tried first, then the kitchen, then a seat. Short-circuit evaluation
            // starts at most one of them.
            if (TryBeginRefuelling() || TryBeginScheduledPointOfInterest("kitchen") || TryBeginScheduledSeat())
            { _sleepRetryHome.Running = true; }
            return true;
        }
    }
}
