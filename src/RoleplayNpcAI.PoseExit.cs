/*
 * Recovers a server-owned NPC from a seat or bed pose without dropping it into geometry, and
 * drives household fire and candle upkeep. When a pose ends, RememberPoseExit stores the attach
 * point, the exit point, the fixture id and flags on the ZDO. After an ownership change,
 * PreparePoseExitReload turns that data into a hold. TickPoseExitRecovery then keeps the NPC posed
 * and searches once per second for a supported, unwarded floor point with a clear path, teleports
 * there and clears the flags. ResidentControlDecision decides which recovery owns the tick.
 * Refuelling reserves a fire, walks to a fuel store, then walks to the fire and commits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI
    {
        /// <summary>
        /// True only when the ZDO exists, no pose exit is pending, and both the activity and seat
        /// animation keys are empty, so no synchronized pose remains.
        /// </summary>
        internal static bool IsBedExitCommitted(ZDO zdo)
        {
            return zdo != null && !zdo.GetBool(PoseExitPending, false) &&
                string.IsNullOrEmpty(zdo.GetString(ActivityAnimationKey)) &&
                string.IsNullOrEmpty(zdo.GetString(SeatAnimationKey));
        }
        /// <summary>
        /// A null ZDO yields false. Any seat animation counts, and so does any activity animation
        /// other than the bed one.
        /// </summary>
        internal static bool HasBedExitReplacement(ZDO zdo)
        {
            if (zdo == null) return false;
            string activity = zdo.GetString(ActivityAnimationKey);
            return (!string.IsNullOrEmpty(activity) && activity != BedAnimation) ||
                !string.IsNullOrEmpty(zdo.GetString(SeatAnimationKey));
        }
        /// <summary>
        /// While holding, the fixture must match the one verified by the exit search, and the saved
        /// attach point must lie within 0.1 of origin. Otherwise the NPC must be sitting on a
        /// continuable chair whose attach point is within 0.1 of origin and resolves to the same
        /// fixture.
        /// </summary>
        internal bool CanSeparatePoseExit(Vector3 origin, ZDOID fixture)
        {
            if (!OwnsPoseExit() || fixture.IsNone() || Vector3.Distance(transform.position, origin) > 0.1f) return false;
            if (PoseExitHolding)
                return _poseExitSourceFixture == fixture &&
                    Vector3.Distance(_npc.View.GetZDO().GetVec3(PoseAttachPoint, transform.position), origin) <= 0.1f;
            Chair chair = _seatTarget == null ? null : _seatTarget.Chair;
            return _isSeated && _state == ResidentState.Sitting && chair != null && CanContinueSeat(true) &&
                Vector3.Distance(NpcSeatingProtocol.GetAttachPosition(chair), origin) <= 0.1f &&
                NpcPoseFixtureResolver.Resolve(NpcSeatingProtocol.GetAttachPosition(chair)) == fixture;
        }
        internal bool IsRecoveringPoseExit
        {
            get
            {
                // Because && binds tighter than ||, an active hold alone is enough. The pending
                // flag counts only while the NPC is still near the saved attach point.
                if (_isSeated || _isSleeping || !OwnsPoseExit()) return false;
                ZDO zdo = _npc.View.GetZDO();
                return PoseExitHolding || zdo.GetBool(PoseExitPending, false) &&
                    BathExitNear(zdo.GetVec3(PoseAttachPoint, transform.position), transform.position);
            }
        }
        internal bool IsRecoveringExit { get { return IsRecoveringPoseExit || IsRecoveringBathExit; } }
        /// <summary>
        /// Every pose-exit ZDO write depends on this. State is changed only on the peer that owns
        /// the view and is the server, and the null checks run in order before each dereference.
        /// </summary>
        bool OwnsPoseExit()
        {
            return _npc != null && _npc.View != null && _npc.View.IsValid() &&
                _npc.View.IsOwner() && ZNet.instance != null && ZNet.instance.IsServer();
        }
        void RememberPoseExit(Vector3 attach, Vector3 exit, Component fixture = null)
        {
            // Clears the cached verified fixture and bed flag so that TrySavedPoseExit recomputes
            // them for the new attach point.
            if (!OwnsPoseExit()) return;
            ZDO zdo = _npc.View.GetZDO();
            _poseExitSourceFixture = ZDOID.None; _poseExitIsBed = false;
            zdo.Set(PoseAttachPoint, attach); zdo.Set(PoseExitPoint, exit);
            RaycastHit support; string failure;
            bool buildingSupport = NpcSafePlacement.TrySupport(exit, 0.3f, 0.8f, m_character, out support, out failure);
            // True when no support was found under the exit, the support is not floor, or the
            // support belongs to a building piece. TryPoseExitFloor later demands building floor
            // whenever this is true.
            zdo.Set(PoseExitBuilding, !buildingSupport || !NpcSafePlacement.IsFloor(support.collider) ||
                support.collider.GetComponentInParent<Piece>() != null);
            ZNetView source = fixture == null ? null : fixture.GetComponentInParent<ZNetView>();
            // Stores the id of the fixture's nearest networked parent, or None when it has none or
            // that parent is invalid.
            zdo.Set(PoseExitFixture, source == null || !source.IsValid() ? ZDOID.None : source.GetZDO().m_uid);
            zdo.Set(PoseExitLegacy, false);
            // Pending is written last, after every value that recovery reads.
            zdo.Set(PoseExitPending, true);
        }
        /// <summary>
        /// Runs while _wasOwner is false. A seat or bed animation left on the ZDO with no pending
        /// exit becomes a legacy exit at the current position. That exit requires building floor
        /// and uses the fixed ring search in TrySavedPoseExit.
        /// </summary>
        void PreparePoseExitReload()
        {
            if (!OwnsPoseExit() || _isSeated || _isSleeping || IsRecoveringFromWater) return;
            ZDO zdo = _npc.View.GetZDO();
            if (!zdo.GetBool(PoseExitPending, false) && !zdo.GetBool(BathExitPending, false) &&
                (!string.IsNullOrEmpty(zdo.GetString(SeatAnimationKey)) ||
                 zdo.GetString(ActivityAnimationKey) == BedAnimation))
            {
                RememberPoseExit(transform.position, transform.position);
                zdo.Set(PoseExitLegacy, true);
                zdo.Set(PoseExitBuilding, true);
            }
            // A pose exit takes precedence over a bath exit when both flags are set.
            if (zdo.GetBool(PoseExitPending, false)) BeginPoseExitHold();
            else if (zdo.GetBool(BathExitPending, false)) BeginBathExitHold();
        }
        /// <summary>
        /// Each gate sets _poseExitFailure before its test, so a false return leaves the reason for
        /// the log. Example: requested y=10 with drop 0.5, and a floor found at 9.4, fails the
        /// height check because |−0.6| &gt; 0.5.
        /// </summary>
        bool TryPoseExitFloor(Vector3 requested, Vector3 origin, float drop, out Vector3 exit)
        {
            exit = requested; _poseExitFailure = "exit is too far from the attachment";
            if (!BathExitNear(origin, requested)) return false;
            if (!NpcSafePlacement.TryFloor(requested, drop, out exit, true, m_character, out _poseExitFailure))
                return false;
            _poseExitFailure = "support is outside the saved level";
            if (!BathExitNear(origin, exit) || Mathf.Abs(exit.y - requested.y) > drop) return false;
            _poseExitFailure = "exit is warded";
            if (NpcFuelSupply.IsProtected(exit)) return false;
            _poseExitFailure = "saved building support is missing";
            // A ZDO without this key counts as true, so building floor is required unless
            // RememberPoseExit proved natural floor.
            if (_npc.View.GetZDO().GetBool(PoseExitBuilding, true) && !PoseExitHasBuildingFloor(exit))
                return false;
            _poseExitFailure = "ready"; return true;
        }
        /// <summary>
        /// Accepts the point only if the support found under it belongs to a building piece.
        /// </summary>
        bool PoseExitHasBuildingFloor(Vector3 point)
        {
            RaycastHit support; string failure;
            return NpcSafePlacement.TrySupport(point, 0.2f, 0.4f, m_character, out support, out failure) &&
                support.collider.GetComponentInParent<Piece>() != null;
        }
        bool TrySavedPoseExit(out Vector3 exit)
        {
            // The exit defaults to the current position, so callers that fail still have a value.
            exit = transform.position; if (!OwnsPoseExit()) return false;
            ZDO zdo = _npc.View.GetZDO(); Vector3 attach = zdo.GetVec3(PoseAttachPoint, transform.position);
            // An NPC that has drifted away from its saved attach point gets no saved exit.
            if (!BathExitNear(attach, transform.position)) return false;
            _poseExitSourceFixture = NpcPoseFixtureResolver.Resolve(attach);
            // Bed mode needs the NPC within 0.1 of the attach point and a bed attachment verified
            // for the resolved fixture. Bed mode changes both the probe geometry and the traversal
            // check.
            _poseExitIsBed = Vector3.Distance(transform.position, attach) <= 0.1f &&
                NpcBedExitAttachment.IsVerified(attach, _poseExitSourceFixture);
            // A live fixture resolved at the attach point replaces a stale stored id, which keeps
            // CanSeparatePoseExit and the logs consistent.
            if (!_poseExitSourceFixture.IsNone() && zdo.GetZDOID(PoseExitFixture) != _poseExitSourceFixture)
                zdo.Set(PoseExitFixture, _poseExitSourceFixture);
            // With no saved exit, the preferred point falls back to the attach point.
            Vector3 preferred = zdo.GetVec3(PoseExitPoint, attach);
            if (!zdo.GetBool(PoseExitLegacy, false))
            {
                if (TryPoseExitFloor(preferred, attach, 0.5f, out exit) &&
                    PoseExitLineClear(attach, exit)) return true;
                // The saved exit's failure is kept for the log, because the probes below overwrite
                // _poseExitFailure.
                _savedPoseExitFailure = _poseExitFailure;
                // A remembered exit behind or blocked by furniture must not stop
                // the hold. Search only the verified safe floor levels.
                Vector3 away = preferred - attach; away.y = 0f;
                // The horizontal unit direction from the attach point toward the saved exit. It
                // stays zero when the two points coincide.
                float preferredDistance = away.magnitude; if (preferredDistance > 0f) away /= preferredDistance;
                // Sixteen probes per retry. _poseExitProbe persists between retries, so three
                // retries cover the 48-slot cycle, and BeginPoseExitHold resets it.
                for (int step = 0; step < 16; step++)
                {
                    int probe = _poseExitProbe++;
                    int ring = probe % 48;
                    // Bed slots have three radii with 16 headings. Other slots have six radii from
                    // 0.4 to 2.4 with 8 headings. Example: probe 50 gives ring 2, which is 0.4 at
                    // 90° for non-bed and 0.85 at 45° for bed.
                    float distance = _poseExitIsBed
                        ? (ring / 16 == 0 ? 0.85f : ring / 16 == 1 ? 1.2f : ConversationDistance)
                        : 0.4f * (1 + ring / 8);
                    // Bed probes circle the attach point at the saved exit's height. Other probes
                    // circle the saved exit itself.
                    Vector3 start = _poseExitIsBed ? new Vector3(attach.x, preferred.y, attach.z) : preferred;
                    Vector3 candidate = start + Quaternion.AngleAxis(
                        _poseExitIsBed ? (ring % 16) * 22.5f : (ring % 8) * 45f, Vector3.up) *
                        Vector3.forward * distance;
                    // Rejects candidates whose distance along the away direction is less than half
                    // the saved offset. For a saved exit 1.0 away, a candidate must lie at least
                    // 0.5 out on that side.
                    if (!_poseExitIsBed && preferredDistance >= 0.1f &&
                        Vector3.Dot(candidate - attach, away) < preferredDistance * 0.5f)
                        continue;
                    // Besides the floor check, the result must stay within 0.5 of the saved exit's
                    // height, so the search never jumps to another level.
                    if (TryPoseExitFloor(candidate, attach, 0.5f, out exit) &&
                        Mathf.Abs(exit.y - preferred.y) <= 0.5f &&
                        PoseExitLineClear(attach, exit)) return true;
                }
                return false;
            }
            // Pose exits have unknown original geometry. Search verified floor
            // clearance itself, but never above or across a changed level.
            for (int step = 0; step < 8; step++)
            {
                // Legacy exits try the same eight points 1.4 around the attach point on each
                // retry, with a larger 1.5 drop.
                Vector3 candidate = attach + Quaternion.AngleAxis(step * 45f, Vector3.up) * Vector3.forward * 1.4f;
                if (TryPoseExitFloor(candidate, attach, 1.5f, out exit) &&
                    PoseExitLineClear(attach, exit)) return true;
            }
            return false;
        }
        bool PoseExitLineClear(Vector3 origin, Vector3 exit)
        {
            ZDO zdo = _npc.View.GetZDO();
            // The traversal check gets the verified fixture and the building flag, and it writes
            // its reason into _poseExitFailure.
            var traversal = new NpcExitTraversal(new NpcExitTraversalPhysics(
                m_character, transform, _poseExitSourceFixture,
                zdo.GetBool(PoseExitBuilding, true)));
            return _poseExitIsBed
                ? traversal.TryValidateBed(origin, exit, out _poseExitFailure)
                : traversal.TryValidate(origin, exit, out _poseExitFailure);
        }
        void BeginPoseExitHold()
        {
            // Repeated calls do nothing. An NPC that is no longer near the attach point is not
            // held.
            if (PoseExitHolding || !OwnsPoseExit()) return;
            Vector3 attach = _npc.View.GetZDO().GetVec3(PoseAttachPoint, transform.position);
            if (!BathExitNear(attach, transform.position)) return;
            _poseExitHold.Begin(transform, GetComponent<Rigidbody>());
            // Outside sleep or seating the animation is null, which Capture ignores.
            // RestoreRecoveryPoseAnimation then rebuilds it from the ZDO on the next maintain
            // call.
            CaptureRecoveryPoseAnimation(_isSleeping ? BedAnimation : _isSeated ? _seatAnimation : null, transform.rotation);
            // A zero retry time makes the first search run on the next tick. The probe cycle and
            // the log throttle restart as well.
            _nextPoseExitRetry = 0f; _poseExitProbe = 0; _nextPoseExitLog = 0f;
            HoldPoseExitPhysics();
        }
        void HoldPoseExitPhysics()
        {
            if (!PoseExitHolding || !OwnsPoseExit()) return;
            _poseExitHold.Maintain();
            MaintainRecoveryPoseAnimation();
        }
        void ClearPoseExitRecovery()
        {
            // Animations are cleared first, while ownership still permits clearing their ZDO keys.
            ClearRecoveryPoseAnimation();
            if (OwnsPoseExit()) _npc.View.GetZDO().Set(PoseExitPending, false);
            _poseExitSourceFixture = ZDOID.None; _poseExitIsBed = false;
            _poseExitHold.Release();
        }
        /// <summary>
        /// Drops local hold state without touching the ZDO. Resetting _wasOwner makes the next
        /// admission run PreparePoseExitReload again.
        /// </summary>
        void ReleaseExitPhysicsForDisable()
        {
            _poseExitHold.Release();
            _recoveryPoseAnimation = null; _recoveryPoseBody = null;
            ReleaseBathExitHold(); _wasOwner = false;
        }
        /// <summary>
        /// Returns true whenever it holds the NPC this tick, even between retries, so callers skip
        /// normal behaviour.
        /// </summary>
        bool TickPoseExitRecovery()
        {
            if (_isSeated || _isSleeping || !OwnsPoseExit() || !_npc.View.GetZDO().GetBool(PoseExitPending, false))
                return false;
            BeginPoseExitHold();
            if (!PoseExitHolding) return false;
            if (_state != ResidentState.Idle) EnterIdle();
            ClearWorkRoutePlanning(); HoldPoseExitPhysics();
            StopWalking(); _locomotionMode = "Waiting for a safe seat/bed exit";
            if (Time.time < _nextPoseExitRetry) return true;
            // Throttles the exit search to once per second.
            _nextPoseExitRetry = Time.time + 1f;
            Vector3 exit;
            if (TrySavedPoseExit(out exit))
            {
                // The hold target moves first, so maintaining the hold does not pull the NPC back.
                // Syncing transforms updates the colliders, and the ZDO position lets other peers
                // see the move before the flags are cleared.
                _poseExitHold.MoveTo(exit); transform.position = exit;
                Physics.SyncTransforms(); _npc.View.GetZDO().SetPosition(exit);
                ClearPoseExitRecovery();
                RoleplayNPCPlugin.DebugLog("[Pose recovery] " + _npc.DisplayName +
                    ": restored supported exit at " + exit);
            }
            else
            {
                _lastActivityFailure = "pose exit awaits supported floor, clearance and an unobstructed exit at the saved level; administrator rescue remains available";
                // Failures are logged at most every 30 seconds. For a legacy exit the last failure
                // is the last probe's reason; otherwise the saved exit's own failure is shown.
                if (Time.time >= _nextPoseExitLog)
                {
                    _nextPoseExitLog = Time.time + 30f;
                    RoleplayNPCPlugin.DebugLog("[Pose recovery] " + _npc.DisplayName + ": " + _lastActivityFailure +
                        "; held=" + transform.position + "; savedExit=" + _npc.View.GetZDO().GetVec3(PoseExitPoint, transform.position) +
                        "; fixture=" + _npc.View.GetZDO().GetZDOID(PoseExitFixture) +
                        "; verifiedFixture=" + _poseExitSourceFixture +
                        "; originalExit=" + (_npc.View.GetZDO().GetBool(PoseExitLegacy, false)
                            ? _poseExitFailure : _savedPoseExitFailure));
                }
            }
            return true;
        }
        void CaptureRecoveryPoseAnimation(string animation, Quaternion rotation)
        {
            // Nothing is captured without ownership or an animation, and then
            // MaintainRecoveryPoseAnimation keeps retrying through RestoreRecoveryPoseAnimation.
            if (!OwnsPoseExit() || string.IsNullOrEmpty(animation)) return;
            _recoveryPoseAnimation = animation; _recoveryPoseRotation = rotation;
            _recoveryPoseBody = GetComponent<Rigidbody>();
        }
        void RestoreRecoveryPoseAnimation()
        {
            // Only fills an empty capture during a hold. Its sources are the seat key, then the
            // bed activity, then the pose the resolver finds at the attach point together with its
            // rotation.
            if (!OwnsPoseExit() || !PoseExitHolding || !string.IsNullOrEmpty(_recoveryPoseAnimation)) return;
            ZDO zdo = _npc.View.GetZDO();
            string animation = zdo.GetString(SeatAnimationKey);
            if (string.IsNullOrEmpty(animation) && zdo.GetString(ActivityAnimationKey) == BedAnimation)
                animation = BedAnimation;
            Quaternion rotation = transform.rotation;
            if (string.IsNullOrEmpty(animation) && !NpcPoseFixtureResolver.TryResolvePose(
                zdo.GetVec3(PoseAttachPoint, transform.position), out animation, out rotation)) return;
            CaptureRecoveryPoseAnimation(animation, rotation);
        }
        bool KeepsRecoveryPose(string animation)
        {
            return PoseExitHolding && !string.IsNullOrEmpty(animation) &&
                animation == _recoveryPoseAnimation;
        }
        /// <summary>
        /// Each call reasserts the animation and rotation and rewrites the ZDO key, so other peers
        /// keep showing the pose. The bed animation goes to the activity key and any other
        /// animation to the seat key.
        /// </summary>
        void MaintainRecoveryPoseAnimation()
        {
            if (!PoseExitHolding || !OwnsPoseExit()) return;
            RestoreRecoveryPoseAnimation();
            if (string.IsNullOrEmpty(_recoveryPoseAnimation)) return;
            MaintainPoseAnimation(_recoveryPoseAnimation);
            transform.rotation = _recoveryPoseRotation;
            if (_recoveryPoseBody != null) _recoveryPoseBody.rotation = _recoveryPoseRotation;
            ZDO zdo = _npc.View.GetZDO();
            if (_recoveryPoseAnimation == BedAnimation)
                zdo.Set(ActivityAnimationKey, BedAnimation);
            else
                zdo.Set(SeatAnimationKey, _recoveryPoseAnimation);
        }
        void ClearRecoveryPoseAnimation()
        {
            // Local fields are cleared even without ownership.
            string animation = _recoveryPoseAnimation;
            _recoveryPoseAnimation = null;
            _recoveryPoseBody = null;
            if (string.IsNullOrEmpty(animation)) return;
            if (!OwnsPoseExit()) return;
            ClearSynchronizedPoseAnimation(animation);
            ZDO zdo = _npc.View.GetZDO();
            // A key is cleared only if it still holds this animation, so a newer pose written
            // meanwhile survives.
            if (zdo.GetString(SeatAnimationKey) == animation)
                zdo.Set(SeatAnimationKey, "");
            if (zdo.GetString(ActivityAnimationKey) == animation)
                zdo.Set(ActivityAnimationKey, "");
        }
        /// <summary>
        /// A zero waitUntil means no wait is running. An eligible store gets a 5-second window for
        /// access attempts on each call, and returns false while waiting. An ineligible store or an
        /// expired window reports the failure and idles the NPC.
        /// </summary>
        bool EnsureFuelStore(Container store, ref float waitUntil)
        {
            if (NpcFuelSupply.CanUseStore(store)) { waitUntil = 0f; return true; }
            if (NpcFuelStoreAccess.IsEligible(store))
            {
                if (waitUntil == 0f) waitUntil = Time.time + 5f;
                if (NpcFuelStoreAccess.TryAcquire(store) && NpcFuelSupply.CanUseStore(store))
                { waitUntil = 0f; return true; }
                if (Time.time < waitUntil) return false;
            }
            ReportWorkResult("fuel delivery stopped: source chest is busy, protected or its ownership handoff timed out");
            EnterIdle(); return false;
        }
        bool TryBeginRefuelling()
        {
            string denial;
            if (!CanAdmitResidentActivity(out denial)) return false;
            if (Time.time < _nextRefuelCheck || RoleplayNPCPlugin.Settings == null ||
                !RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value ||
                _npc == null || ZNet.instance == null || !ZNet.instance.IsServer() ||
                _npc.View == null || !_npc.View.IsOwner() || _worldReactionActive ||
                (NpcProfessionProtocol.ShouldRemainAtWork(_npc) &&
                 !NpcHarlotWorkArea.IsActive(_npc) && !WorkHomeFallbackActive) ||
                (NpcSchedule.IsSleepTime(_npc) && !SleepRetryHomeActive) ||
                NpcSocialSchedule.IsSocialTime(_npc)) return false;
            // Rechecks after a random delay between CasualSitMinSeconds and 30 seconds.
            _nextRefuelCheck = Time.time + UnityEngine.Random.Range(CasualSitMinSeconds, 30f);
            _refuelLastResult = "no eligible light or fire needs upkeep";
            List<Piece> pieces = new List<Piece>();
            Vector3 center = NpcHarlotWorkArea.Center(_npc);
            float radius = NpcHarlotWorkArea.UpkeepRadius(_npc);
            Piece.GetAllPiecesInRadius(center, radius, pieces);
            pieces.Sort(delegate(Piece a, Piece b)
            {
                // Comparing b against a puts pieces that need fuel first, then nearer pieces. Null
                // pieces sort by infinite distance.
                int priority = NpcBathFuel.NeedsFuel(b).CompareTo(NpcBathFuel.NeedsFuel(a));
                if (priority != 0) return priority;
                float offerDistance = a == null ? float.MaxValue : Vector3.Distance(transform.position, a.transform.position);
                return offerDistance.CompareTo(b == null ? float.MaxValue : Vector3.Distance(transform.position, b.transform.position));
            });
            int inspected = 0;
            // Query each support store once per cycle. A fire needing the
            // same wood as an earlier one reuses that store; a missing store
            // is not rescanned for every nearby fire and cannot starve a
            // later candle.
            var eligibleStores = new
                Dictionary<string, List<Container>>();
            // The cursor resumes after the last index examined, so fires beyond the three
            // inspected per cycle get a turn later. Example: with 5 pieces and cursor 7, the scan
            // starts at index 2.
            int firstFuel = pieces.Count == 0 ? 0 : _refuelCandidateCursor % pieces.Count;
            for (int offset = 0; offset < pieces.Count && inspected < 3; offset++)
            {
                int index = (firstFuel + offset) % pieces.Count;
                _refuelCandidateCursor = (index + 1) % pieces.Count;
                if (pieces[index] == null) continue;
                Fireplace fire = pieces[index].GetComponentInChildren<Fireplace>();
                // Fires must lie within the work radius horizontally and within 12 vertically of
                // its centre.
                if (fire == null || Utils.DistanceXZ(fire.transform.position, center) > radius ||
                    Mathf.Abs(fire.transform.position.y - center.y) > 12f) continue;
                bool wantsLight = NpcCandleLighting.NeedsLighting(fire);
                if (fire == null || (!wantsLight && !NpcFuelSupply.NeedsFuel(fire))) continue;
                string prefab = wantsLight ? null : fire.m_fuelItem.gameObject.name;
                List<Container> stores = null;
                // Each fuel prefab's store list is built once per cycle. A container counts only
                // if access is acquired and it holds that fuel. Only in-range containers count
                // toward WorkCandidateLimit.
                if (!wantsLight && !eligibleStores.TryGetValue(prefab, out stores))
                {
                    stores = new List<Container>(); eligibleStores[prefab] = stores;
                    int examined = 0;
                    foreach (Piece candidate in pieces)
                    {
                        if (candidate == null) continue; Container container = candidate.GetComponentInChildren<Container>();
                        if (container == null || Utils.DistanceXZ(container.transform.position, center) > radius ||
                            Mathf.Abs(container.transform.position.y - center.y) > 12f) continue;
                        if (++examined > WorkCandidateLimit) break;
                        if (NpcFuelStoreAccess.TryAcquire(container) &&
                            NpcFuelSupply.FindFuel(container, prefab) != null && !stores.Contains(container)) stores.Add(container);
                    }
                }
                // An empty list stays cached, so later fires needing the same fuel skip without
                // another scan.
                if (!wantsLight && stores.Count == 0)
                {
                    _refuelLastResult = "no accessible stored " + prefab + "; idle public chest access may be pending";
                    continue;
                }
                inspected++;
                Vector3 fireApproach; float fireProximity; string fireFailure;
                // The approach is validated from the NPC's side of the fire.
                if (!TryValidateAutomaticFixtureApproach(fire.transform,
                    transform.position - fire.transform.position,
                    out fireApproach, out fireProximity, out fireFailure))
                { _refuelLastResult = "fire approach: " + fireFailure; continue; }
                // Lighting needs no store. The task expires after 60 seconds and the NPC heads
                // straight to the fire.
                if (wantsLight)
                {
                    NpcRefuelTask lightTask = new NpcRefuelTask {
                        Worker = this, Fire = fire, FireApproach = fireApproach,
                        Expires = Time.time + 60f, LightOnly = true };
                    if (!NpcFuelSupply.Reserve(lightTask)) continue;
                    _refuelTask = lightTask;
                    _refuelStoreWaitUntil = 0f;
                    _refuelLastResult = "lighting " + fire.name;
                    EnterMovementState(ResidentState.MovingToFireplace, fireApproach, lightTask.Expires - Time.time);
                    return true;
                }
                // Stores are tried in list order, and the first one with fuel and a valid approach
                // is used.
                foreach (Container store in stores)
                {
                    if (NpcFuelSupply.FindFuel(store, prefab) == null) continue;
                    Vector3 storeApproach; float proximity; string failure;
                    if (!TryValidateAutomaticFixtureApproach(store.transform,
                        transform.position - store.transform.position,
                        out storeApproach, out proximity, out failure)) continue;
                    NpcRefuelTask task = new NpcRefuelTask {
                        Worker = this, Store = store, Fire = fire, Prefab = prefab,
                        StoreApproach = storeApproach, FireApproach = fireApproach,
                        Expires = Time.time + HarlotFollowTimeoutSeconds };
                    // A failed reservation leaves this fire and moves on to the next candidate.
                    if (!NpcFuelSupply.Reserve(task)) break;
                    _refuelTask = task; _refuelStoreWaitUntil = 0f;
                    _refuelLastResult = "supplying " + prefab + " to " + fire.name;
                    EnterMovementState(ResidentState.MovingToFuelStore, storeApproach, task.Expires - Time.time);
                    return true;
                }
            }
            return false;
        }
        void UpdateRefuelling(float dt)
        {
            NpcRefuelTask task = _refuelTask;
            // Every abort condition is rechecked each tick, and any failure idles the NPC.
            if (task == null || (!task.LightOnly && task.Store == null) || task.Fire == null ||
                Time.time > task.Expires || (!task.LightOnly && !NpcFuelStoreAccess.IsEligible(task.Store)) ||
                !NpcFuelTarget.CanAccess(task.Fire) || !_npc.AutonomousEnabled ||
                (NpcProfessionProtocol.ShouldRemainAtWork(_npc) &&
                 !NpcHarlotWorkArea.IsActive(_npc) && !WorkHomeFallbackActive) ||
                (NpcSchedule.IsSleepTime(_npc) && !ContinuingSleepRetryHome) ||
                NpcSocialSchedule.IsSocialTime(_npc) ||
                !NpcHarlotWorkArea.AllowsUpkeep(_npc, task.Fire.transform.position) ||
                (!task.LightOnly && !NpcHarlotWorkArea.AllowsUpkeep(_npc, task.Store.transform.position)))
            { EnterIdle(); return; }
            _stateTimer -= dt;
            if (_state == ResidentState.MovingToFuelStore || _state == ResidentState.MovingToFireplace)
            {
                // The state timer set by EnterMovementState doubles as the walking timeout.
                if (_stateTimer <= 0f) { EnterIdle(); return; }
                bool toStore = _state == ResidentState.MovingToFuelStore;
                // At the fire, a safe delivery from the current spot counts as arrival without
                // walking to the approach point.
                if (!(toStore ? MoveWalking(dt, task.StoreApproach, ArrivalDistance) : HasSafeFuelDelivery(task.Fire, task.FireApproach) || MoveWalking(dt, task.FireApproach, 0.5f))) return;
                // Stops if the task was replaced or cleared while moving.
                if (!ReferenceEquals(_refuelTask, task)) return;
                _state = toStore ? ResidentState.CollectingFuel : ResidentState.Refuelling;
                // Gives a 1.5-second interaction before the collect or commit step.
                _stateTimer = 1.5f; LookAt((toStore ? task.Store.transform.position : task.Fire.transform.position) + Vector3.up);
                TriggerKitchenInteraction(); return;
            }
            StopWalking();
            // Store access is rechecked every working tick and may idle the NPC once its 5-second
            // window lapses.
            if (!task.LightOnly && !EnsureFuelStore(task.Store, ref _refuelStoreWaitUntil)) return;
            if (_stateTimer > 0f) return;
            if (_state == ResidentState.CollectingFuel)
            {
                // Fuel and the fire approach are rechecked from the store's position before the
                // second leg begins.
                if (NpcFuelSupply.FindFuel(task.Store, task.Prefab) == null) { EnterIdle(); return; }
                Vector3 fireApproach; float fireProximity; string fireFailure;
                if (!TryValidateAutomaticFixtureApproach(task.Fire.transform,
                    transform.position - task.Fire.transform.position,
                    out fireApproach, out fireProximity, out fireFailure))
                { EnterIdle(); return; }
                task.FireApproach = fireApproach;
                EnterMovementState(ResidentState.MovingToFireplace, fireApproach, task.Expires - Time.time);
            }
            else
            {
                // The commit result only affects the log text; both outcomes return to idle.
                bool completed = task.LightOnly ? NpcFuelSupply.CommitLighting(task) : NpcFuelSupply.Commit(task);
                RoleplayNPCPlugin.DebugLog(_npc.DisplayName + (completed
                    ? (task.LightOnly ? " switched on a candle" : " replenished one " + task.Prefab)
                    : " cancelled household upkeep; fuel, ownership, lighting or access changed"));
                EnterIdle();
            }
        }
        void CancelRefuelling()
        {
            // Releases the reservation so other workers can claim the fire and store.
            NpcFuelSupply.Release(_refuelTask); _refuelTask = null; _refuelStoreWaitUntil = 0f;
        }
        NpcControlDecision ResidentControlDecision
        {
            get
            {
                // Builds a fresh snapshot on each access, so the decision always reflects current
                // ownership, death and recovery flags.
                return _residentControl.Decide(new NpcControlSnapshot(OwnsPoseExit(), _departing,
                    m_character != null && m_character.IsDead(), IsRecoveringFromWater,
                    IsRecoveringPoseExit, IsRecoveringBathExit));
            }
        }
        bool CanAdmitResidentActivity(out string reason)
        {
            if (!_wasOwner) PreparePoseExitReload();
            return InspectResidentActivity(out reason);
        }
        bool InspectResidentActivity(out string reason)
        {
            NpcControlDecision decision = ResidentControlDecision;
            reason = decision.Reason;
            return decision.AllowsActivity;
        }
        bool DeferResidentActivityStart()
        {
            // Returns true when the activity must not start, after idling and recording the
            // reason.
            string reason; if (CanAdmitResidentActivity(out reason)) return false;
            EnterIdle(); _lastActivityFailure = reason; return true;
        }
        bool TickResidentRecovery(float dt)
        {
            NpcControlDecision decision = ResidentControlDecision;
            // Each recovery owner gets its own tick. Unavailable, departing and dead owners get no
            // recovery tick.
            if (decision.Owner == NpcControlOwner.WaterRecovery) return TickWaterRecovery(dt);
            if (decision.Owner == NpcControlOwner.PoseExitRecovery) return TickPoseExitRecovery();
            if (decision.Owner == NpcControlOwner.BathExitRecovery) return TickBathExitRecovery();
            if (decision.Owner == NpcControlOwner.Unavailable || decision.Owner == NpcControlOwner.Departing ||
                decision.Owner == NpcControlOwner.Dead) return false;
            // All three pending states have exclusive control. The fixed
            // precedence is retained for defensive unknown-owner behaviour.
            if (TickPoseExitRecovery()) return true;
            if (TickBathExitRecovery()) return true;
            return TickWaterRecovery(dt);
        }

        void LogScheduleDecision()
        {
            // Runs only with debug logging on and this peer as owner, and at most every 5 seconds.
            if (RoleplayNPCPlugin.Settings == null || !RoleplayNPCPlugin.Settings.DebugLogging.Value ||
                _npc.View == null || !_npc.View.IsValid() || !_npc.View.IsOwner() ||
                Time.time < _nextScheduleDiagnostic) return;
            _nextScheduleDiagnostic = Time.time + 5f;
            // Instant managed behaviour is an override rather than a
            // background schedule. Report it explicitly so no visible
            // action contradicts the inspection text.
            string decision = NpcScheduleDiagnostics.Describe(_npc) + "; override=" +
                (!_npc.AutonomousEnabled ? "autonomy disabled" :
                 _worldReactionActive ? "danger response" :
                 SocialCommitment ? "finishing committed meal/service" : "none");
            // Logs only when the text changes.
            if (decision == _lastScheduleDiagnostic) return;
            _lastScheduleDiagnostic = decision;
            RoleplayNPCPlugin.DebugLog("[Schedule] " + _npc.DisplayName + " game=" +
                NpcScheduleDiagnostics.Clock() + ": " + decision + "; currentState=" + _state + ".");
        }
        /// <summary>
        /// True while locally seated, while holding a recovery pose other than the bed pose, or on
        /// a non-owner copy whose ZDO shows a seat animation.
        /// </summary>
        internal bool HasSeatedCollisionExclusion
        {
            get
            {
                if (_isSeated) return true;
                if (PoseExitHolding && OwnsPoseExit() && !string.IsNullOrEmpty(_recoveryPoseAnimation) &&
                    _recoveryPoseAnimation != BedAnimation) return true;
                return _npc != null && _npc.View != null && _npc.View.IsValid() &&
                    !_npc.View.IsOwner() &&
                    !string.IsNullOrEmpty(_npc.View.GetZDO().GetString(SeatAnimationKey, string.Empty));
            }
        }
        void UpdateSeatedCharacterCollisions()
        {
            if (!HasSeatedCollisionExclusion) { RestoreSeatedCharacterCollisions(); return; }
            // A non-empty mask list means the exclusion is already applied.
            if (_seatCharacterMasks.Count != 0) return;
            int characterLayers = LayerMask.GetMask(
                "character", "character_net", "character_noenv", "character_ghost");
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger) continue;
                // Records only the character layers not already excluded. Example: a collider
                // already excluding the character layer keeps that exclusion after restore.
                int added = characterLayers & ~(int)collider.excludeLayers;
                _seatCharacterMasks.Add(new SeatCollisionMask {
                    Collider = collider, Added = added });
                collider.excludeLayers = (LayerMask)
                    ((int)collider.excludeLayers | characterLayers);
            }
        }
        /// <summary>
        /// Removes only the recorded layers from colliders that still exist, then forgets them so
        /// the exclusion can be applied again.
        /// </summary>
        void RestoreSeatedCharacterCollisions()
        {
            foreach (SeatCollisionMask mask in _seatCharacterMasks)
            {
                if (mask.Collider != null)
                    mask.Collider.excludeLayers = (LayerMask)
                        ((int)mask.Collider.excludeLayers & ~mask.Added);
            }
            _seatCharacterMasks.Clear();
        }
    }
}
