/*
 * Builds a diagnostic audit of one resident and the approach targets its routines move to: beds,
 * conversation partners and seats. GetImmersionAudit saves the navigation-preparation fields and
 * the dry-route suppression flag, runs BuildImmersionAudit, and restores them afterwards, so
 * validation calls made only for reporting leave that state as it was. The audit is a list of
 * tagged lines with a blocker/warning summary inserted at the top. Bed targets come from
 * reconciling the saved assignment, then sampling points around the bed's sleep point and keeping
 * the shortest validated path, with a local detour as fallback. Conversation targets rank
 * reachable players and same-owner idle residents by path length plus a random jitter, and stop
 * scanning once navigation preparation becomes pending.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// Home-bound autonomous routine: sleep/home claims, deterministic appearance preservation,
    /// real-time needs, and presence-aware conversation behavior.
    /// </summary>
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        /// <summary>
        /// Returns a diagnostic audit.
        /// </summary>
        internal List<string> GetImmersionAudit()
        {
            // Diagnostics may inspect terrain and pathfinding availability, but they do not start
            // the bounded asynchronous NavMesh/path preparation owned by activity selection.
            var previousSuppression = _dryRouteDiagnosticsSuppressed;
            // The five preparation fields are saved here so the finally block can put them back.
            // Audit checks such as bed and workplace validation can change this state, for example
            // through ResetNavigationPreparation on a successful bed target, and the audit must
            // not alter what activity selection sees next.
            _dryRouteDiagnosticsSuppressed = true;
            bool previousPreparationPending = _navigationPreparationPending;
            float previousPreparationDeadline = _navigationPreparationDeadline;
            float previousPreparationRetryAfter = _navigationPreparationRetryAfter;
            Vector3 previousPreparationOrigin = _navigationPreparationOrigin;
            Pathfinding previousPreparationSource = _navigationPreparationSource;
            // The finally block runs even when BuildImmersionAudit throws, so a failed audit still
            // leaves suppression and preparation state as they were before the call.
            try { return BuildImmersionAudit(); }
            finally
            {
                // The earlier suppression value is restored rather than false, so a caller that
                // already had suppression on keeps it on.
                _dryRouteDiagnosticsSuppressed = previousSuppression;
                _navigationPreparationPending = previousPreparationPending;
                _navigationPreparationDeadline = previousPreparationDeadline;
                _navigationPreparationRetryAfter = previousPreparationRetryAfter;
                _navigationPreparationOrigin = previousPreparationOrigin;
                _navigationPreparationSource = previousPreparationSource;
            }
        }

        private List<string> BuildImmersionAudit()
        {
            // Emptied at the start so that AppendBedAdmissionAudit, at the end of the list,
            // reports only details gathered by checks made during this run.
            _bedAdmissionDetails.Clear();
            var lines = new List<string>();
            // The dry-route and geometry lines are added before any resident check, so they stay
            // in the list even when the resident data is missing.
            lines.Add(DescribeDryRouteFailure());
            AppendDryRouteGeometry(lines);
            if (!string.IsNullOrEmpty(_seatChangeStatus)) lines.Add("[SEAT CHANGE] " + _seatChangeStatus);
            int blockers = 0, warnings = 0;
            // Falls back to "Resident" when there is no resident or its display name is empty;
            // this name is used only in the final header.
            string name = _npc == null || string.IsNullOrEmpty(_npc.DisplayName) ? "Resident" : _npc.DisplayName;
            // With no resident data the audit stops early and inserts a fixed header of one
            // blocker and no warnings. The counters are not used on this path, and the lines added
            // above are still returned beneath the header.
            if (_npc == null) { lines.Add("[BLOCKER] Resident data is unavailable."); lines.Insert(0, "Audit: 1 blocker, 0 warnings."); return lines; }
            if (IsRecoveringExit)
            {
                // Exit recovery counts as a blocker but does not end the audit; the remaining
                // checks still run and are reported.
                blockers++;
                lines.Add("[BLOCKER] Seat/bed/bath exit recovery is holding this resident. Clear the saved exit or use rpnpc_rescue on open floor; ordinary activities wait for recovery.");
            }
            // A null schedule means automatic hours. The INFO line below reports it as such, and
            // the missing-bed warning is skipped because it applies only to custom hours.
            var schedule = NpcSchedule.Read(_npc);
            AppendHomeServingAudit(lines);
            NpcSkaldProtocol.AppendAudit(_npc, lines);
            AuditSocialArea(lines, ref blockers, ref warnings);
            // Both timers are clamped at zero so that past deadlines read "0s". For example, a
            // bath that ended 12 seconds ago shows a remaining visit of 0s, not -12s.
            lines.Add("[BATH] Remaining visit " + Mathf.Max(0f, _bathUntil - Time.time).ToString("F0") + "s; next bath in " + Mathf.Max(0f, _nextBathTime - Time.time).ToString("F0") + "s.");
            lines.Add("[INFO] Schedule: " + (schedule == null ? "automatic" : "work " + NpcSchedule.Format(schedule.WorkStart) + "-" + NpcSchedule.Format(schedule.WorkEnd) + "; sleep " + NpcSchedule.Format(schedule.SleepStart) + "-" + NpcSchedule.Format(schedule.SleepEnd)) + "; onDuty=" + NpcProfessionProtocol.ShouldRemainAtWork(_npc) + "; sleepTime=" + NpcSchedule.IsSleepTime(_npc) + ".");
            if (schedule != null)
            {
                ZDOID scheduledBed = _npc.AssignedBedId;
                if (scheduledBed.IsNone())
                {
                    warnings++;
                    lines.Add("[WARN] Custom sleep hours have no bed: resident rests quietly at home without a sleeping pose.");
                }
            }
            if (!_npc.AutonomousEnabled) { blockers++; lines.Add("[BLOCKER] Autonomous AI is disabled; schedules and professions cannot look alive."); }
            // Any one of three conditions raises this warning: no view, an invalid view, or a view
            // this peer does not own.
            if (_npc.View == null || !_npc.View.IsValid() || !_npc.View.IsOwner()) { warnings++; lines.Add("[WARN] The server does not currently own this resident; route results may be transient until ownership is reclaimed."); }
            // The epsilon loosens only the trigger; the reported excess is the raw distance minus
            // the radius. With HomeRadius 20 and DistanceFromHome 23.4, the line reads "by 3.4m"
            // whenever the epsilon is below 3.4. Residents allowed to stay outside are never
            // warned.
            if (_npc.DistanceFromHome > _npc.HomeRadius + TerritoryPathEpsilon && !MayStayOutsideHome)
            { warnings++; lines.Add("[WARN] Resident is outside the home radius by " + (_npc.DistanceFromHome - _npc.HomeRadius).ToString("F1") + "m."); }
            // A failure text of "none", in any letter case, is treated the same as no recorded
            // failure.
            if (!string.IsNullOrEmpty(_lastActivityFailure) && !string.Equals(_lastActivityFailure, "none", StringComparison.OrdinalIgnoreCase))
            { warnings++; lines.Add("[WARN] Most recent activity failure: " + _lastActivityFailure + "."); }
            // The profession branches are exclusive. Harlot, merchant or patron, and skald each
            // get their own checks, and any other profession value falls through to the final OK
            // line.
            if (_npc.Profession == NpcProfession.Harlot)
            {
                // The nested conditional reports paid service first, then active work-area use,
                // and otherwise the home routine.
                lines.Add("[INFO] Service routine: state=" + _state + "; " + (_harlotService ? "paid service in progress" : NpcHarlotWorkArea.IsActive(_npc) ? "using the work area; no fixed workplace waiting" : "following the home routine") + ".");
                ZDOID scheduledId = _npc.AssignedBedId;
                string bedStatus; float bedLength;
                // For a harlot, a missing or unusable bed is a blocker, whereas a merchant with no
                // bed gets only an INFO line below.
                if (scheduledId.IsNone()) { blockers++; lines.Add("[BLOCKER] Harlot has no assigned bed, so the profession interaction cannot complete."); }
                else if (!ValidateAssignedBed(out bedStatus, out bedLength)) { blockers++; lines.Add("[BLOCKER] Assigned service bed is not currently usable: " + bedStatus + "."); }
                else lines.Add("[OK] Assigned service bed has a " + bedLength.ToString("F1") + "m validated route.");
                lines.Add("[OK] Service requires two continuous seconds beside the bed before the fade begins.");
            }
            else if (NpcProfessionUtility.IsMerchant(_npc.Profession) || _npc.Profession == NpcProfession.Patron)
            {
                // Merchants and patrons both need a reachable workplace. Patrons then get the seat
                // audit, which returns silently when there is no workplace, because this call has
                // already counted that blocker.
                AuditWorkplace(lines, ref blockers);
                if (NpcProfessionUtility.IsMerchant(_npc.Profession))
                {
                    ZDOID scheduledBed = _npc.AssignedBedId;
                    if (scheduledBed.IsNone())
                        lines.Add("[INFO] Merchant has no bed; automatic duty is continuous, custom hours still apply.");
                    else
                    {
                        string bedStatus; float bedLength;
                        if (!ValidateAssignedBed(out bedStatus, out bedLength)) { blockers++; lines.Add("[BLOCKER] Merchant's scheduled bed route is unusable: " + bedStatus + "."); }
                        else lines.Add("[OK] Merchant's scheduled bed has a " + bedLength.ToString("F1") + "m validated route.");
                    }
                }
                else
                {
                    AuditPatronSeats(lines, ref blockers);
                }
            }
            else if (_npc.Profession == NpcProfession.Skald)
            {
                if (!_npc.HasWorkplace) { blockers++; lines.Add("[BLOCKER] Skald has no assigned performance place."); }
                else
                {
                    // A failing skald route counts as a warning, not a blocker, unlike the
                    // merchant and patron workplace check in AuditWorkplace.
                    Vector3 _; float length; string reason;
                    if (!TryValidateWorkApproach(out _, out length, out reason, true))
                    { warnings++; lines.Add("[WARN] Performance route is currently unavailable: " + reason + "."); }
                    else lines.Add("[OK] Skald performance place has a " + length.ToString("F1") + "m validated route.");
                }
                lines.Add("[INFO] Paid requests interrupt optional routines while awake; sleep and danger retain priority.");
            }
            else lines.Add("[OK] No profession is assigned; normal household and wardrobe interaction remain available.");
            // Added for every profession except None, including professions that took the final
            // else branch above.
            if (_npc.Profession != NpcProfession.None)
                lines.Add("[INFO] Role/outcome dialogue variants avoid immediate repeats; household speech accounts for time and raid context.");
            // Merchants and harlots share the work area; report its range and activity.
            if (NpcProfessionUtility.IsMerchant(_npc.Profession) || _npc.Profession == NpcProfession.Harlot)
            {
                // Reported only for merchants and harlots, the two roles this block treats as
                // sharing the work area.
                lines.Add("[INFO] Work area task radius=" + _npc.WorkRadius.ToString("F1") + "m; only loaded, reachable, eligible objects are used. Private/warded/client-owned stores are skipped.");
                AppendWorkActivityAudit(lines);
                // A null Settings object reports refuelling as disabled. The next-check countdown
                // is clamped at zero in the same way as the bath timers.
                lines.Add("[UPKEEP] Refuelling enabled=" + (RoleplayNPCPlugin.Settings != null && RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value) + "; duty=" + NpcDutySchedule.Resolve(_npc) + "; household task active=" + (_refuelTask != null) + "; next household check in " + Mathf.Max(0f, _nextRefuelCheck - Time.time).ToString("F0") + "s; last check=" + _refuelLastResult + ".");
            }
            lines.Add("[INFO] Nearby raid events interrupt routines and send the resident home; home must be configured as a safe destination.");
            lines.Add("[PATH] Closed unlocked doors have bounded stall recovery, but changing player-built obstacles still require a real movement probe.");
            lines.Add("[INFO] Reactions cover observed equipment changes, recent visitors, nearby ships/items/residents, meals and time of day. Weather requires a nearby host observer.");
            lines.Add("[DEFERRED] Dedicated-server regional weather, proof of ship construction, fire-loss reactions and a fully server-owned wallet require additional systems.");
            lines.Add("[LIMIT] Unconfirmed inventory delivery after a disconnect requires review; timeout alone cannot safely refund stock.");
            lines.Add(DescribeBedDetour());
            AppendBedAdmissionAudit(lines);
            // The header is inserted last, once both counters are final, and uses singular or
            // plural per count. Two blockers and one warning give "Audit for Name: 2 blockers, 1
            // warning."
            lines.Insert(0, "Audit for " + name + ": " + blockers + (blockers == 1 ? " blocker, " : " blockers, ") + warnings + (warnings == 1 ? " warning." : " warnings."));
            return lines;
        }

        /// <summary>
        /// Adds at most one line and increments blockers only when there is no workplace or no
        /// validated route. A blacksmith already inside its work radius is reported without any
        /// route check.
        /// </summary>
        private void AuditWorkplace(List<string> lines, ref int blockers)
        {
            if (!_npc.HasWorkplace)
            {
                blockers++;
                lines.Add("[BLOCKER] " + _npc.Profession + " has no workplace, so the profession routine cannot run.");
                return;
            }
            // A smith already inside the workshop area needs no route to its centre; station
            // routes are checked when tasks are chosen.
            if (_npc.Profession == NpcProfession.Blacksmith && InWorkRadius(transform.position))
            {
                lines.Add("[INFO] Smith is inside the workshop area; the centre is not a required standing point. Station routes are checked separately when tasks are chosen.");
                return;
            }
            Vector3 _unused; float length; string reason;
            if (!TryValidateWorkApproach(out _unused, out length, out reason, false))
            {
                blockers++;
                lines.Add("[BLOCKER] Workplace has no currently validated route: " + reason + ".");
                return;
            }
            lines.Add("[OK] Workplace has a " + length.ToString("F1") + "m validated route.");
        }

        /// <summary>
        /// Reports whether an on-duty patron can be seated. It returns early with no line when
        /// there is no workplace, returns with INFO when off duty, and returns with OK when
        /// CanUseProfession already passes. Only after those does it survey nearby chairs.
        /// </summary>
        private void AuditPatronSeats(List<string> lines, ref int blockers)
        {
            if (!_npc.HasWorkplace) return;
            if (!NpcProfessionProtocol.ShouldRemainAtWork(_npc))
            {
                lines.Add("[INFO] Patron is off duty; workplace seating is not currently required.");
                return;
            }
            string requirementReason;
            if (CanUseProfession(out requirementReason))
            {
                lines.Add("[OK] Patron is seated at a valid reserved workplace chair.");
                return;
            }
            // Each chair is measured from its attach position, not its transform, to the workplace
            // position. Only chairs within PatronChairRadius are counted as nearby and tried as
            // seat targets.
            Chair[] chairs = NpcSeatDiscovery.Snapshot(true);
            int nearby = 0, usable = 0;
            float best = float.MaxValue;
            // This default rejection text survives only when no chair is nearby. Any nearby
            // rejected chair replaces it in the loop.
            string rejection = "no loaded chair is within " + PatronChairRadius.ToString("F1") + "m of the workplace";
            float nearestRejected = float.MaxValue;
            for (int i = 0; i < chairs.Length; i++)
            {
                Chair chair = chairs[i];
                if (chair == null) continue;
                float distance = Vector3.Distance(NpcSeatingProtocol.GetAttachPosition(chair), _npc.WorkPosition);
                if (distance > PatronChairRadius) continue;
                nearby++;
                NpcSeatTarget target; string targetReason;
                if (TryBuildSeatTarget(chair, out target, out targetReason))
                { usable++; best = Mathf.Min(best, target.PathLength); continue; }
                // Only the rejection reason of the nearest rejected chair is kept. If chairs at
                // 1.5 m and 3 m are both rejected, the 1.5 m chair's name and reason are reported.
                if (distance < nearestRejected) { nearestRejected = distance; rejection = chair.gameObject.name + ": " + targetReason; }
            }
            // The blocker message reports how many chairs were nearby, which may be zero, together
            // with the single kept rejection reason.
            if (usable == 0) { blockers++; lines.Add("[BLOCKER] Patron is required to remain seated, but none of " + nearby + " workplace chair(s) is usable: " + rejection + "."); return; }
            lines.Add("[OK] Patron has " + usable + " reachable workplace chair(s); shortest route " + best.ToString("F1") + "m.");
        }

        /// <summary>
        /// Returns true both when the resolved bed is stamped with this resident's id and when the
        /// bed cannot be resolved yet. Callers therefore resolve the bed again themselves, as
        /// TryBuildAssignedBedTarget does. On those true paths the reason stays "ready".
        /// </summary>
        private bool ReconcileAssignedBed(out string reason)
        {
            reason = "ready";
            if (_npc == null || _npc.AssignedBedId.IsNone()) { reason = "no bed is assigned"; return false; }
            // Adopt a correctly-stamped stray claim only after the save has finished restoring,
            // or when another resident's stale claim has been removed.
            if (!NpcBedRecovery.Recover(_npc)) { reason = "waiting for the bed carrying this resident's assignment (or conflicting claims)"; return false; }
            Bed bed; ZNetView view; ZDO zdo;
            // Bed data can be temporarily unavailable while distant world data streams in. A
            // valid resident bed must not be silently reassigned during that boot transient.
            if (!NpcBedProtocol.TryResolveBed(_npc.AssignedBedId, out bed, out view, out zdo)) return true;
            string owner = NpcBedProtocol.GetAssignedNpc(bed);
            // On a matching owner the bed's stored name is refreshed, keeping it in step with the
            // resident's current name.
            if (owner == _npc.UniqueId) { NpcBedProtocol.RefreshAssignedName(bed, _npc); return true; }
            // An empty owner means the assignment was released; any other owner id means another
            // resident holds the bed. Both cases return false.
            reason = string.IsNullOrEmpty(owner) ? "the bed assignment was released" : "the bed was reassigned to another resident";
            return false;
        }

        /// <summary>
        /// Checks only whether a bed may be assigned: it must be networked, not under a Ship, and
        /// have its sleep point within the home radius. No path is built, so pathLength is always
        /// 0, and bedId is set only on success.
        /// </summary>
        internal bool ValidateBedForAssignment(Bed bed, out string reason, out float pathLength, out ZDOID bedId)
        {
            pathLength = 0f; bedId = ZDOID.None; reason = "bed is invalid";
            if (_npc == null) { reason = "NPC is unavailable"; return false; }
            ZNetView view; ZDO zdo;
            if (!NpcBedProtocol.TryGetBedView(bed, out view, out zdo)) { reason = "bed is not a stationary networked bed"; return false; }
            if (bed.GetComponentInParent<Ship>() != null) { reason = "bed is on a moving object"; return false; }
            // DistanceXZ ignores height, so a bed on an upper floor directly above the home point
            // counts as inside the radius.
            if (Utils.DistanceXZ(bed.GetSpawnPoint(), _npc.HomePosition) > _npc.HomeRadius) { reason = "sleep point is outside home radius"; return false; }
            bedId = zdo.m_uid;
            reason = "ready to assign";
            return true;
        }

        /// <summary>
        /// The default overload requires the bed to be available to this resident.
        /// </summary>
        private bool TryBuildAssignedBedTarget(out NpcBedTarget target, out string reason)
        { return TryBuildAssignedBedTarget(out target, out reason, true); }

        private bool TryBuildAssignedBedTarget(out NpcBedTarget target, out string reason, bool requireAvailable)
        {
            target = null; reason = "no bed is assigned";
            // Missing resident, missing bed id and missing pathfinding all return with the initial
            // reason "no bed is assigned".
            if (_npc == null || _npc.AssignedBedId.IsNone() || Pathfinding.instance == null) return false;
            // Never park beside a bed for another resident until the bed carried by this
            // resident's save has been identified.
            if (!ReconcileAssignedBed(out reason)) return false;
            Bed bed; ZNetView view; ZDO zdo;
            // A temporarily missing assigned bed is a resolver/streaming transient. Never search a
            // replacement just because view data is absent; a verified owned bed may be used after
            // ordinary reconciliation. Invalid or wrong-resident data returned above.
            if (!NpcBedProtocol.TryResolveBed(_npc.AssignedBedId, out bed, out view, out zdo)) { reason = "assigned bed is not loaded or was destroyed"; return false; }
            // requireAssignment is true here, so the bed must still carry this resident's id when
            // the target is built.
            return TryBuildBedTarget(bed, requireAvailable, true, out target, out reason);
        }

        /// <summary>
        /// Finds a standing point beside the bed from which the resident can reach the sleep point.
        /// Candidate points are sampled around the bed, validated, and the one with the shortest
        /// path is kept; if none passes, a checked detour is tried. The order of checks is network
        /// view, assignment, moving parent, home radius, and then availability.
        /// </summary>
        private bool TryBuildBedTarget(Bed bed, bool requireAvailable, bool requireAssignment, out NpcBedTarget target, out string reason)
        {
            target = null; reason = "bed is invalid";
            if (_npc == null || Pathfinding.instance == null) { reason = "NPC or pathfinding is unavailable"; return false; }
            ZNetView view; ZDO zdo;
            if (!NpcBedProtocol.TryGetBedView(bed, out view, out zdo)) { reason = "bed is not a stationary networked bed"; return false; }
            string assigned = NpcBedProtocol.GetAssignedNpc(bed);
            if (requireAssignment && assigned != _npc.UniqueId) { reason = string.IsNullOrEmpty(assigned) ? "bed no longer has an assigned resident" : "bed is assigned to another resident"; return false; }
            // Unlike ValidateBedForAssignment, a Rigidbody parent is rejected here as well as a
            // Ship.
            if (bed.GetComponentInParent<Rigidbody>() != null || bed.GetComponentInParent<Ship>() != null) { reason = "assigned bed is on a moving object"; return false; }
            Vector3 home = _npc.HomePosition;
            float radius = _npc.HomeRadius;
            Vector3 spawn = bed.GetSpawnPoint();
            if (Utils.DistanceXZ(spawn, home) > radius) { reason = "sleep point is outside home radius"; return false; }
            // While serving, or while the harlot route is being checked, paths are validated
            // against the service area. Candidate points and approaches must still lie inside the
            // home radius.
            bool serving = _checkingHarlotRoute || _harlotService;
            Vector3 routeCenter = serving ? NpcWorkTerritory.ServiceCenter(_npc) : home;
            float routeRadius = serving ? NpcWorkTerritory.ServiceRadius(_npc) : radius;
            // An unavailable bed reports player occupancy if there is one; otherwise it reports
            // the current lease.
            if (requireAvailable && !NpcBedProtocol.IsAvailable(bed, _npc.UniqueId)) { reason = NpcBedProtocol.IsPlayerOccupied(bed) ? "bed is occupied by a player" : NpcBedProtocol.GetLeaseDescription(bed); return false; }
            // Derive the bed's facing from its spawn point, falling back to the bed's own transform.
            Vector3 bedForward = bed.m_spawnPoint.forward; bedForward.y = 0f;
            // Falls back to the transform when the flattened spawn forward is shorter than 0.1 m,
            // for example when the spawn point faces nearly straight up or down.
            if (bedForward.sqrMagnitude < 0.01f) { bedForward = bed.transform.forward; bedForward.y = 0f; }
            bedForward.Normalize();
            // bedRight is perpendicular to bedForward on the ground plane. Each offset below mixes
            // the two by cosine and sine of the step angle.
            Vector3 bedRight = Vector3.Cross(Vector3.up, bedForward).normalized;
            Vector3 best = Vector3.zero;
            float bestLength = float.MaxValue;
            var rejected = new List<string>();
            // Try eight directions at three distances first; only if none is accepted, try
            // sixteen finer directions at two lateral distances.
            for (int candidate = 0; candidate < 56; candidate++)
            {
                // Candidates 0 to 23 form the coarse pass. If any of them was accepted, the 32
                // finer candidates are skipped.
                if (candidate == 24 && bestLength != float.MaxValue) break;
                bool lateral = candidate >= 24;
                // Candidate 37 is lateral: band 13/16 = 0 and step 13 % 16 = 13, giving a distance
                // of 1.025 m at an angle of 13 × 22.5° = 292.5°. Candidate 10 is coarse: band 1
                // and step 2, giving 1.2 m at 90°.
                int band = lateral ? (candidate - 24) / 16 : candidate / 8;
                int step = lateral ? (candidate - 24) % 16 : candidate % 8;
                float distance = lateral ? (band == 0 ? 1.025f : 1.4f) : (band == 0 ? 0.85f : band == 1 ? 1.2f : ConversationDistance);
                float angle = step * Mathf.PI * (lateral ? 0.125f : 0.25f);
                Vector3 normal = bedForward * Mathf.Cos(angle) + bedRight * Mathf.Sin(angle);
                Vector3 candidatePoint = spawn + normal * distance;
                // Points outside the home radius are skipped without recording a reason, so they
                // never appear in the failure text.
                if (Utils.DistanceXZ(candidatePoint, home) > radius) continue;
                Vector3 approach; float pathLength; string candidateReason;
                bool accepted = TryValidateApproach(candidatePoint, routeCenter, routeRadius, null, bed, out approach, out pathLength, out candidateReason);
                // Each later check runs only if the earlier ones passed. The final reachable point
                // must be inside home, within 2.5 m of the sleep point, and have a safe bed exit.
                if (accepted && Utils.DistanceXZ(approach, home) > radius) { accepted = false; candidateReason = "bed approach is outside home territory"; }
                if (accepted && Vector3.Distance(approach, spawn) > 2.5f) { accepted = false; candidateReason = "reachable point is too far from bed"; }
                if (accepted) accepted = HasSafeBedExit(bed, approach, out candidateReason);
                if (accepted)
                {
                    // A strictly shorter path replaces the best; on equal lengths the first
                    // accepted candidate is kept.
                    if (pathLength < bestLength) { best = approach; bestLength = pathLength; }
                }
                else if (!rejected.Contains(candidateReason)) rejected.Add(candidateReason);
            }
            // The detour is attempted only when no sampled candidate was accepted.
            if (bestLength == float.MaxValue)
            {
                string detourReason;
                if (TryBuildBedDetourTarget(bed, zdo.m_uid, spawn, bedForward, bedRight,
                        routeCenter, routeRadius, home, radius, out target, out detourReason))
                {
                    // Resets navigation preparation on both success paths. During an audit,
                    // GetImmersionAudit restores the saved fields afterwards.
                    ResetNavigationPreparation();
                    reason = "ready via checked local detour";
                    return true;
                }
                // The failure reason joins every distinct candidate rejection, followed by the
                // detour's own reason.
                reason = "no reachable approach beside the bed: " + string.Join("; ", rejected.ToArray()) + "; " + detourReason;
                return false;
            }
            target = new NpcBedTarget
            {
                Bed = bed,
                BedId = zdo.m_uid,
                SleepPoint = bed.m_spawnPoint,
                ApproachPoint = best,
                PathLength = bestLength
            };
            reason = "ready";
            ResetNavigationPreparation();
            return true;
        }

        /// <summary>
        /// Scans players first, then loaded residents, passing each to ConsiderConversationTarget,
        /// which keeps the lowest-scoring reachable candidate. If a check leaves navigation
        /// preparation pending, scanning stops, but any target found before that point is still
        /// returned.
        /// </summary>
        private bool TryChooseConversationTarget(out Transform target, out string targetName, out Vector3 approach, out float pathLength, out string reason)
        {
            target = null; targetName = string.Empty;
            approach = Vector3.zero; pathLength = 0f;
            reason = "no nearby player or resident has a reachable conversation position";
            if (_npc == null || Pathfinding.instance == null) return false;
            float best = float.MaxValue;
            var players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null) continue;
                ConsiderConversationTarget(player.transform, "player", ref best, ref target, ref targetName, ref approach, ref pathLength);
                if (_navigationPreparationPending) break;
            }
            var residents = RoleplayNpc.GetLoadedSnapshot();
            for (int i = 0; i < residents.Length && !_navigationPreparationPending; i++)
            {
                RoleplayNpc actor = residents[i];
                // Skips this resident, disabled residents and residents with arrival speech
                // pending. The next condition also requires both residents' ZDOs to have the same
                // owner.
                if (actor == null || actor == _npc || !actor.AutonomousEnabled || NpcArrivalSpeech.IsPending(actor)) continue;
                var actorAI = actor.GetComponent<RoleplayNpcAI>();
                ZDO ownerZdo = _npc.View == null ? null : _npc.View.GetZDO();
                ZDO actorZdo = actor.View == null ? null : actor.View.GetZDO();
                if (actorAI == null || ownerZdo == null || actorZdo == null
                    || ownerZdo.GetOwner() != actorZdo.GetOwner()) continue;
                // A committed resident is never a target. It is only asked to refuse, and only
                // when it is within 2.6 m and in clear sight.
                if (actorAI.HasCommittedInteraction)
                {
                    // A committed resident declines the conversation while engaged; it is not
                    // considered as a target.
                    if (Vector3.Distance(transform.position, actor.transform.position) <= 2.6f
                        && HasClearConversationLine(actor.transform))
                        actorAI.RefuseCommittedConversation(_npc.Appearance.ModelIndex);
                    continue;
                }
                // Only idle residents with no current inviter that can admit a resident activity
                // are considered.
                if (actorAI._state != ResidentState.Idle || actorAI.ConversationInviter != null
                    || ownerZdo.GetOwner() != actorZdo.GetOwner() || !actorAI.CanAdmitResidentActivity(out string actorAdmissionReason)) continue;
                ConsiderConversationTarget(actor.transform, actor.DisplayName, ref best, ref target, ref targetName, ref approach, ref pathLength);
            }
            // When nothing qualifies, the default reason set above is returned unchanged.
            if (target == null) return false;
            ResetNavigationPreparation();
            return true;
        }

        private void ConsiderConversationTarget(
            Transform candidate,
            string candidateName,
            ref float bestScore,
            ref Transform bestTarget,
            ref string bestName,
            ref Vector3 bestApproach,
            ref float bestPathLength)
        {
            // Ignores a null candidate and this resident's own transform.
            if (candidate == null || candidate == transform) return;
            float distance = Vector3.Distance(transform.position, candidate.position);
            // The search distance is measured from this resident, while the candidate's XZ
            // position must lie within this resident's home radius.
            if (distance > ConversationSearchDistance || Utils.DistanceXZ(candidate.position, _npc.HomePosition) > _npc.HomeRadius) return;

            // Once close with a clear view, standing in the current position is the entire
            // social approach; no path needs to be built.
            Vector3 approach; float pathLength;
            if (Vector3.Distance(transform.position, candidate.position) <= 2.6f
                && HasClearConversationLine(candidate))
            { approach = transform.position; pathLength = 0f; }
            else if (!TryBuildConversationApproach(candidate.position, out approach, out pathLength)) return;
            // Prefer shorter travel while adding natural variety among equally reachable people.
            float score = pathLength + UnityEngine.Random.Range(0f, 4f);
            // The best score, not the best path length, is compared. On equal scores the earlier
            // candidate stays, and the path length is stored separately for the caller.
            if (score >= bestScore) return;
            bestScore = score;
            bestTarget = candidate;
            bestName = candidateName;
            bestApproach = approach;
            bestPathLength = pathLength;
        }

        /// <summary>
        /// Casts one ray between points 1.2 m above the two positions and fails on the first
        /// non-trigger hit that belongs to neither character. Because any such hit fails, the
        /// unsorted order of RaycastAll results does not matter.
        /// </summary>
        private bool HasClearConversationLine(Transform candidate)
        {
            if (candidate == null) return false;
            // _solidMask is used by the raycast below, so it is ensured before the cast.
            EnsureSolidMask();
            Vector3 eye = transform.position + Vector3.up * 1.2f;
            Vector3 target = candidate.position + Vector3.up * 1.2f;
            Vector3 delta = target - eye;
            float distance = delta.magnitude;
            // Positions under 0.01 m apart count as a clear line; a ray of that length cannot be
            // cast.
            if (distance < 0.01f) return true;
            RaycastHit[] hits = Physics.RaycastAll(eye, delta / distance, distance, _solidMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || collider.isTrigger) continue;
                if (collider.transform.IsChildOf(transform) || collider.transform.IsChildOf(candidate)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries two rings of eight points around the target, first at ConversationDistance and
        /// then at 2 m. Angle 0 lies on the side facing this resident, and i = 2 lies 90° to its
        /// right. The shortest validated path of at most 5 m wins.
        /// </summary>
        private bool TryBuildConversationApproach(Vector3 targetPosition, out Vector3 approach, out float pathLength)
        {
            approach = Vector3.zero; pathLength = 0f;
            Vector3 away = transform.position - targetPosition; away.y = 0f;
            // When this resident stands on the target's position, world forward is used so the
            // rings still have an orientation.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();

            float bestLength = float.MaxValue;
            for (int ring = 0; ring < 2; ring++)
            {
                float distance = ring == 0 ? ConversationDistance : 2.0f;
                for (int i = 0; i < 8; i++)
                {
                    float angle = i * Mathf.PI * 0.25f;
                    Vector3 right = Vector3.Cross(Vector3.up, away);
                    Vector3 offset = away * Mathf.Cos(angle) + right * Mathf.Sin(angle);
                    Vector3 candidate = targetPosition + offset * distance;
                    Vector3 checkedApproach; float length; string ignored;
                    if (TryValidateApproach(candidate, _npc.HomePosition, _npc.HomeRadius, null, null, out checkedApproach, out length, out ignored)
                        && length <= 5f && length < bestLength)
                    { approach = checkedApproach; bestLength = length; }
                    else if (_navigationPreparationPending) { break; }
                }
                if (_navigationPreparationPending) break;
            }
            if (bestLength == float.MaxValue) return false;
            pathLength = bestLength; return true;
        }

        private bool TryChooseSeat(out NpcSeatTarget target, out string reason)
        {
            // Forwards with no excluded chair.
            return TryChooseSeat(out target, out reason, null);
        }

        private bool TryChooseSeat(out NpcSeatTarget target, out string reason, Chair excludedChair)
        {
            // Forwards with a zero position, a zero value and false as the remaining defaults.
            return TryChooseSeat(out target, out reason, excludedChair, Vector3.zero, 0f, false);
        }
    }
}
