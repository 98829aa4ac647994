/*
 * Work and movement helpers for a resident NPC's per-frame AI, in three parts. Character traffic
 * handling waits, sidesteps or detours around a blocking player or NPC and gives up after a
 * deadline. Water recovery remembers the last dry footing and, while the NPC swims, either paths
 * it to a landing or teleports it to a validated floor. Work scanning pages through the
 * workplace's pieces, keeps bounded lists of known fixtures and stores, and tries chores in a
 * fixed priority. Each part keeps its progress in instance fields between frames and is throttled
 * by timestamps compared against Time.time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI : BaseAI
    {
        bool YieldToCharacter(Vector3 target, bool resetWhenClear = true)
        {
            // The detour history is tied to the final destination when one exists, otherwise to
            // this target, and is cleared once that point moves by more than 0.5 m, so an old
            // detour is not replayed for a new goal.
            Vector3 context = _hasDestination ? _destination : target;
            if (!_hasTrafficHistoryTarget || Vector3.Distance(context, _trafficHistoryTarget) > 0.5f)
            {
                _trafficDetourHistory.Clear();
                _trafficHistoryTarget = context;
                _hasTrafficHistoryTarget = true;
            }
            // An active detour takes over movement for this frame, and the rest of the method is
            // skipped.
            if (FollowTrafficDetour()) return true;
            if (_hasTrafficStep && Vector3.Distance(transform.position, _trafficStep) <= 0.2f)
            {
                _hasTrafficStep = false;
            }
            // While a sidestep is active, probing keeps using the original heading stored with it;
            // under 0.2 m of heading it falls back to the target direction, and under 0.1 m there
            // is nothing to yield to.
            Vector3 heading = _hasTrafficStep ? _trafficHeading : target - transform.position;
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.04f)
            {
                heading = target - transform.position;
                heading.y = 0f;
            }
            if (heading.sqrMagnitude < 0.01f) return false;
            heading.Normalize();
            Vector3 localTarget = target - transform.position;
            localTarget.y = 0f;
            // The probe reaches 0.35 m past the target but no further than 1.8 m; a target 1 m
            // away probes 1.35 m, one 5 m away probes 1.8 m.
            Component blocker = TrafficBlocker(heading, Mathf.Min(1.8f,
                localTarget.magnitude + 0.35f));
            if (blocker == null)
            {
                // A clear path closes the traffic episode and drops any pending sidestep, and
                // false lets the caller carry on with its own steering.
                UpdateTrafficEpisode(false, resetWhenClear);
                _hasTrafficStep = false;
                return false;
            }
            RoleplayNpc blockingNpc = blocker as RoleplayNpc;
            RoleplayNpcAI blockingAi = blockingNpc == null ? null : blockingNpc.GetComponent<RoleplayNpcAI>();
            bool peerPoseLocked = blockingAi != null && blockingAi.IsPoseLocked;
            // The yield message is logged only when the episode update returns true, not on every
            // blocked frame.
            if (UpdateTrafficEpisode(true, resetWhenClear))
            {
                RoleplayNPCPlugin.DebugLog("[Traffic] " + _npc.DisplayName + ": yielding/stepping around "
                    + (blocker is Player ? ((Player)blocker).GetPlayerName() : ((RoleplayNpc)blocker).DisplayName));
            }
            // After 8 s blocked, the episode is cleared first so the recovery or the abort starts
            // from a clean traffic state; true is returned either way because movement has been
            // taken over.
            if (Time.time - _trafficSince > 8f)
            {
                StopWalking();
                _trafficSince = -1f;
                _hasTrafficStep = false;
                if (TryRecoverWorkApproach()) return true;
                AbortMovement("character traffic remained blocked for 8s");
                return true;
            }
            if (YieldToPlayer(blocker as Player, heading)) return true;
            // While the policy rules out sidestepping for the time blocked so far, the NPC stands
            // and asks for space, and from 3 s on it tries a detour instead.
            if (!NpcTrafficPolicy.MaySidestep(Time.time - _trafficSince))
            {
                if (Time.time - _trafficSince >= 3f && TryTrafficDetour(heading)) return true;
                _hasTrafficStep = false;
                StopWalking(); ResetProgressGuard();
                RequestTrafficSpace(peerPoseLocked);
                _locomotionMode = "YIELD (waiting for a clear path)";
                return true;
            }
            // When two routing NPCs block each other, only the one whose UniqueId sorts ordinally
            // after the other's holds back, and only for the first 2 s, so the pair does not
            // sidestep into each other.
            bool peerRouting = blockingAi != null
                && blockingAi._hasDestination
                && string.CompareOrdinal(_npc.UniqueId, blockingNpc.UniqueId) > 0
                && Time.time - _trafficSince < 2f;
            if (!peerRouting && !_hasTrafficStep && Time.time >= _trafficProbeAfter)
            {
                // Sidestep probing runs at most every 0.5 s.
                _trafficProbeAfter = Time.time + 0.5f;
                _hasTrafficStep = false;
                // Cross(up, heading) is the horizontal right-hand perpendicular; for a heading of
                // +Z it is +X, so the first try is 1 m to the right and the second 1 m to the
                // left.
                Vector3 side = Vector3.Cross(Vector3.up, heading);
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    Vector3 candidate = transform.position
                        + side * (attempt == 0 ? 1f : -1f);
                    Vector3 candidateHeading = (candidate - transform.position).normalized;
                    // A candidate needs a direct walk and a clear line out to conversation
                    // distance; the first that qualifies wins.
                    if (HasSafeDirectWalk(candidate) && TrafficBlocker(candidateHeading, ConversationDistance) == null)
                    {
                        _trafficStep = candidate;
                        // The original heading is stored rather than the step direction, so
                        // blocker checks on later frames still look toward the real goal.
                        _trafficHeading = heading;
                        _hasTrafficStep = true;
                        break;
                    }
                }
            }
            // The step is taken only while it is still more than 0.2 m away and clear for its
            // length plus 0.6 m; otherwise the NPC falls through to standing and waiting.
            if (!peerRouting && _hasTrafficStep && HasSafeDirectWalk(_trafficStep))
            {
                Vector3 step = _trafficStep - transform.position;
                step.y = 0f;
                if (step.sqrMagnitude > 0.04f
                    && TrafficBlocker(step.normalized, step.magnitude + 0.6f) == null)
                {
                    LookTowards(step.normalized);
                    m_character.SetMoveDir(step.normalized);
                    _locomotionMode = "WALK (avoiding character)";
                    ResetProgressGuard();
                    return true;
                }
            }
            // No usable sidestep is left: the NPC stops in place, resets its stuck detection and
            // asks the blocker for room.
            _hasTrafficStep = false;
            StopWalking(); ResetProgressGuard();
            RequestTrafficSpace(peerPoseLocked);
            _locomotionMode = "YIELD (character traffic)";
            return true;
        }

        /// <summary>
        /// True while the recovery flag is set or the character is swimming, so callers see
        /// recovery even before the first recovery tick.
        /// </summary>
        internal bool IsRecoveringFromWater
        {
            get
            {
                return _waterRecovery || (m_character != null && m_character.IsSwimming());
            }
        }

        /// <summary>
        /// Returns true when it has taken control of the NPC this frame; it acts only on the server
        /// and for the owner of a live character.
        /// </summary>
        bool TickWaterRecovery(float dt)
        {
            if (_npc == null || _npc.View == null || !_npc.View.IsValid() || !_npc.View.IsOwner()
                || ZNet.instance == null || !ZNet.instance.IsServer() || m_character == null || m_character.IsDead()) return false;
            bool inWater = m_character.IsSwimming();
            if (!inWater && !_waterRecovery)
            {
                // On dry land the current footing is stored in the ZDO every 5 s, except while
                // seated or sleeping, so a later rescue has a recent dry anchor.
                if (Time.time >= _dryRecordAt)
                {
                    _dryRecordAt = Time.time + 5f;
                    Vector3 dryPoint;
                    if (!_isSeated && !_isSleeping
                        && NpcSafePlacement.TryFloor(transform.position, 0.5f, out dryPoint))
                    {
                        _npc.View.GetZDO().Set(LastDryPointKey, dryPoint);
                        _npc.View.GetZDO().Set(HasDryPointKey, true);
                    }
                }
                return false;
            }
            if (!_waterRecovery)
            {
                // Entering recovery zeroes the search and rescue timers so a landing search runs
                // on this same tick, and clears any old route.
                EnterIdle(); _waterRecovery = true; _waterSince = _waterProgressAt = Time.time;
                _waterProgressPosition = transform.position;
                _waterSearchAt = 0f; _waterRescueAt = 0f; _waterSearchPage = 0;
                _waterRoute.Clear();
                RoleplayNPCPlugin.DebugLog("[Water] " + _npc.DisplayName + ": seeking a safe landing.");
            }
            ClearPoseExitRecovery();
            ClearBathExit();
            Vector3 point;
            // Recovery ends only out of water and on a floor found within 0.5 m; the navigation
            // cache is invalidated and work retries are delayed 30 s so the NPC does not head
            // straight back into trouble.
            if (!inWater && NpcSafePlacement.TryFloor(transform.position, 0.5f, out point))
            {
                _waterRecovery = false;
                _waterRoute.Clear();
                EnterIdle(); NpcNavigationCache.Invalidate(this, Time.time);
                _professionRetryAfter = Time.time + 30f;
                _bedRetryTimer = BedRetrySeconds;
                RoleplayNPCPlugin.DebugLog("[Water] " + _npc.DisplayName + ": dry floor; resuming "
                    + NpcDutySchedule.Resolve(_npc));
                return true;
            }
            // Progress means moving at least 1 m from the last recorded spot, and the rescue
            // policy weighs total time in water against time since that progress.
            if (Vector3.Distance(transform.position, _waterProgressPosition) >= 1f)
            {
                _waterProgressPosition = transform.position; _waterProgressAt = Time.time;
            }
            if (NpcWaterPolicy.NeedsRescue(Time.time - _waterSince, Time.time - _waterProgressAt)
                && Time.time >= _waterRescueAt)
            {
                // A rescue is attempted at most every 10 s; if none of the anchors yields a floor,
                // swimming continues.
                _waterRescueAt = Time.time + 10f;
                Vector3 rescue;
                if (TryWaterRescue(out rescue))
                {
                    _waterRecovery = false;
                    _waterRoute.Clear();
                    RescueTo(rescue, "water recovery: no safe swimming progress/route within deadline");
                    return true;
                }
                RoleplayNPCPlugin.DebugLog("[Water] " + _npc.DisplayName
                    + ": rescue deferred; no validated dry floor loaded.");
            }
            if (Time.time >= _waterSearchAt)
            {
                // A new landing search runs every 4 s, each with the next search ring.
                _waterSearchAt = Time.time + 4f;
                FindWaterLanding();
            }
            // With no route the NPC treads water in place, but true is still returned so normal AI
            // stays suppressed.
            if (_waterRoute.Count == 0 || _waterCorner >= _waterRoute.Count)
            {
                StopWalking(); return true;
            }
            // The landing is checked again every tick, and the route is dropped if its floor no
            // longer resolves.
            if (!NpcSafePlacement.TryFloor(_waterLanding, 0.5f, out point))
            {
                _waterRoute.Clear(); StopWalking(); return true;
            }
            Vector3 corner = _waterRoute[_waterCorner];
            // A corner counts as reached within 0.6 m horizontally, but the index never moves past
            // the last entry, which is the landing itself.
            if (Utils.DistanceXZ(transform.position, corner) < 0.6f && _waterCorner < _waterRoute.Count - 1)
            {
                corner = _waterRoute[++_waterCorner];
            }
            Vector3 step = corner - transform.position; step.y = 0f;
            // A 0.25 m sphere cast from 1.1 m up, reaching 0.8 m ahead against solid layers, stops
            // the swim before it runs into a structure or hull.
            int mask = LayerMask.GetMask("Default", "static_solid", "piece", "vehicle");
            RaycastHit hit;
            if (step.sqrMagnitude < 0.01f || Physics.SphereCast(transform.position + Vector3.up * 1.1f,
                0.25f, step.normalized, out hit, 0.8f, mask, QueryTriggerInteraction.Ignore))
            {
                StopWalking(); return true;
            }
            m_character.SetRun(false); m_character.SetWalk(false);
            LookTowards(step.normalized);
            m_character.SetMoveDir(step.normalized);
            _locomotionMode = "SWIM (safe landing)";
            return true;
        }

        /// <summary>
        /// Search distance cycles through 4, 10, 16, 22 and 28 m as the page counter increases, and
        /// the counter advances even when the liquid level is unusable.
        /// </summary>
        void FindWaterLanding()
        {
            if (Pathfinding.instance == null) return;
            float distance = 4f + (_waterSearchPage++ % 5) * 6f;
            float level = m_character.GetLiquidLevel();
            if (!NpcPersistence.IsFinite(level)) return;
            // Eight bearings 45° apart are tried, starting at world +Z; the first candidate that
            // passes every test becomes the landing.
            for (int bearing = 0; bearing < 8; ++bearing)
            {
                Vector3 raw = transform.position
                    + Quaternion.AngleAxis(bearing * 45f, Vector3.up) * Vector3.forward * distance;
                // Probing starts 3 m above the water surface and searches 5 m for floor, so floors
                // just above the waterline can be found.
                raw.y = level + 3f;
                Vector3 candidate;
                if (!NpcSafePlacement.TryFloor(raw, 5f, out candidate, true)
                    || NpcFuelSupply.IsProtected(candidate)) continue;
                List<Vector3> routing = new List<Vector3>();
                // The path must exist, be non-empty and end within 1.5 m of the candidate, or the
                // landing is not reachable.
                if (!Pathfinding.instance.GetPath(transform.position, candidate, routing,
                    Pathfinding.AgentType.Humanoid, true, false, false)
                    || routing.Count == 0 || Vector3.Distance(routing[routing.Count - 1], candidate) > 1.5f) continue;
                float length = 0f;
                Vector3 previous = transform.position;
                // Length is summed from the current position through each node; a route over 80 m
                // is rejected.
                foreach (Vector3 node in routing) { length += Vector3.Distance(previous, node); previous = node; }
                if (length > 80f) continue;
                _waterLanding = candidate;
                // The candidate itself is appended after the path nodes, so the final corner is
                // exactly the validated floor.
                _waterRoute.Clear(); _waterRoute.AddRange(routing); _waterRoute.Add(candidate);
                _waterCorner = 0;
                RoleplayNPCPlugin.DebugLog("[Water] " + _npc.DisplayName + ": landing route "
                    + length.ToString("F1") + "m.");
                return;
            }
        }

        bool TryWaterRescue(out Vector3 point)
        {
            // The anchors are tried in order: last recorded dry point (current position if none),
            // home, then workplace (home again when there is none).
            point = transform.position;
            ZDO zdo = _npc.View.GetZDO();
            Vector3[] anchors = new[] {
                zdo.GetBool(HasDryPointKey, false) ? zdo.GetVec3(LastDryPointKey, transform.position) : transform.position,
                _npc.HomePosition,
                _npc.HasWorkplace ? _npc.WorkPosition : _npc.HomePosition
            };
            foreach (Vector3 anchor in anchors)
            {
                for (int i = 0; i < 9; i++)
                {
                    // Each anchor is probed at its centre first, then at eight points 2 m away at
                    // 45° steps, searching 2 m of floor from 1 m above.
                    Vector3 raw = anchor + (i == 0 ? Vector3.zero
                        : Quaternion.AngleAxis((i - 1) * 45f, Vector3.up) * Vector3.forward
                            * 2f);
                    if (NpcSafePlacement.TryFloor(raw + Vector3.up, 2f, out point, true)
                        && !NpcFuelSupply.IsProtected(point)) return true;
                }
            }
            return false;
        }

        internal bool CanOfferAmbientRemark
        {
            get
            {
                // Every condition must hold; the state test accepts Idle, or being at a work point
                // of interest, because && binds tighter than ||.
                return _npc != null && !_npc.IsSpeechActive && !NpcArrivalSpeech.IsPending(_npc)
                    && _npc.AutonomousEnabled && !HasHomeServing && !HasSkaldActivity
                    && !_worldReactionActive && !IsRecoveringFromWater && !_harlotService
                    && Social.Target == null && ConversationInviter == null
                    && !NpcProfessionProtocol.HasActiveTradeCustomer(_npc)
                    && !IsDangerEventAt(transform.position)
                    && (_state == ResidentState.Idle || _state == ResidentState.AtPointOfInterest && _pointOfInterestType == "work");
            }
        }

        bool RequiresCounterDwell()
        {
            return _npc.Profession == NpcProfession.Trader
                || _npc.Profession == NpcProfession.Tavernkeeper;
        }

        /// <summary>
        /// A pending counter dwell holds traders and tavernkeepers at the counter unless they are
        /// sheltering from rain or trying alternate work.
        /// </summary>
        bool CounterDwellBlocksWork()
        {
            return RequiresCounterDwell() && _counterDwellRemaining > 0f
                && !_rainShelter && !_tryingAlternateWork;
        }

        void TickCounterDwell(float dt)
        {
            if (_npc == null || !RequiresCounterDwell()) return;
            if (!WorkAuthority() || HasWorkActivity || HasWorkSocial) return;
            // The dwell counts down only while standing at the work point within 2 m of the work
            // position, and it stops at zero.
            if (_state == ResidentState.AtPointOfInterest && _pointOfInterestType == "work"
                && Vector3.Distance(transform.position, _npc.WorkPosition) <= 2f)
            {
                _counterDwellRemaining = Mathf.Max(0f, _counterDwellRemaining - dt);
            }
        }

        void BeginCounterDwell()
        {
            if (_npc != null && _pointOfInterestType == "work" && RequiresCounterDwell())
            {
                // The dwell length is picked uniformly between the casual sit minimum and 25 s.
                _counterDwellRemaining = UnityEngine.Random.Range(CasualSitMinSeconds, 25f);
            }
        }

        /// <summary>
        /// Returns 0 for a fixture not in the recent list, otherwise its index plus one, so
        /// unvisited fixtures sort ahead of recent ones.
        /// </summary>
        int FixtureRecency(Component fixture)
        {
            int index = _recentWorkFixtures.IndexOf(fixture);
            return index < 0 ? 0 : index + 1;
        }

        void PreferUnvisitedFixtures(List<Piece> pieces)
        {
            // List.Sort is not stable, so ties fall back to the original order; with recent list
            // [B, C] and pieces [C, A, B], the ranks are 2, 0, 1 and the result is A, B, C.
            List<Piece> original = new List<Piece>(pieces);
            pieces.Sort((Piece a, Piece b) =>
            {
                int result = FixtureRecency(a).CompareTo(FixtureRecency(b));
                return result == 0 ? original.IndexOf(a).CompareTo(original.IndexOf(b)) : result;
            });
        }

        internal bool HasWorkActivity { get { return _workActivity != null; } }

        bool WorkAuthority()
        {
            // Work may only run on the owning server for an autonomous NPC with a workplace that
            // its profession protocol says to stay at, and never while resting, on home fallback
            // or during a world reaction.
            if (IsRestingInBed) return false;
            return _npc != null && _npc.View != null && _npc.View.IsValid() && _npc.View.IsOwner()
                && ZNet.instance != null && ZNet.instance.IsServer() && _npc.AutonomousEnabled
                && _npc.HasWorkplace && NpcProfessionProtocol.ShouldRemainAtWork(_npc)
                && !WorkHomeFallbackActive && !_worldReactionActive;
        }

        bool InWorkRadius(Vector3 position)
        {
            // The test is horizontal distance against the work radius, plus a 12 m vertical band
            // so floors far above or below are excluded.
            return Utils.DistanceXZ(position, _npc.WorkPosition) <= _npc.WorkRadius
                && Mathf.Abs(position.y - _npc.WorkPosition.y) <= 12f;
        }

        bool WorkCustomerNearby()
        {
            return NpcProfessionProtocol.HasActiveTradeCustomer(_npc);
        }

        bool TryBeginWorkActivity(bool discoveryAdmitted = false)
        {
            string denied;
            if (!CanAdmitResidentActivity(out denied)) return false;
            // The deferred flag is cleared here and checked after each chore attempt below; a
            // chore that defers its route ends the scan for this call.
            _workRouteDeferred = false;
            if (Time.time < _workScanRetry) return false;
            // The first call schedules the first full scan 8 s to the casual sit minimum ahead,
            // except while trying alternate work.
            if (_nextWorkActivity == 0f
                && !_tryingAlternateWork)
                _nextWorkActivity = Time.time + UnityEngine.Random.Range(8f, CasualSitMinSeconds);
            if (HasWorkActivity || HasHomeServing || !WorkAuthority()) return false;
            if (TryBeginTavernServing()) return true;
            if (_pendingTavernServing != null || _workRouteDeferred) return false;
            if (CounterDwellBlocksWork()) return false;
            // Between full scans only a cached task is attempted.
            if (Time.time < _nextWorkActivity) return TryCachedWorkTask();
            // Full scans share a background token unless the caller already holds one; without it
            // the scan retries in 50 to 150 ms.
            if (!discoveryAdmitted && !NpcBackgroundScans.TryAcquire())
            { _workScanRetry = Time.time + UnityEngine.Random.Range(0.05f, 0.15f); return false; }
            // The next full scan is booked before scanning so a failure below cannot cause a tight
            // retry loop; blacksmiths recheck cached tasks every 2 s.
            _nextWorkActivity = Time.time + UnityEngine.Random.Range(90f, 150f);
            _nextCachedWorkTask = Time.time + (_npc.Profession == NpcProfession.Blacksmith
                ? 2f : CasualSitMinSeconds);
            // An active trade customer postpones the scan 10 s.
            if (WorkCustomerNearby()) { _workLastResult = "serving a customer"; _nextWorkActivity = Time.time + 10f; return false; }
            _workPathProbeBudget = 48;
            List<Piece> workFixtures = new List<Piece>();
            Piece.GetAllPiecesInRadius(_npc.WorkPosition, _npc.WorkRadius, workFixtures);
            List<Piece> trustedWork = new List<Piece>();
            // At most 512 pieces are inspected per call, starting at a rotating cursor; with 10
            // pieces and cursor 7 the order is 7, 8, 9, 0, and the cursor is saved after each one
            // so the next call resumes where this left off.
            int scanned = Mathf.Min(512, workFixtures.Count);
            int intakeStart = workFixtures.Count == 0 ? 0 : _workCandidateCursor % workFixtures.Count;
            for (int i = 0; i < scanned && trustedWork.Count < WorkCandidateLimit; i++)
            {
                Piece fixture = workFixtures[(intakeStart + i) % workFixtures.Count];
                // A piece qualifies by profession-specific name with "(Clone)" stripped, by
                // holding a container or fireplace, or by a cooking station for harlots or a
                // smelter for blacksmiths.
                if (fixture != null && InWorkRadius(fixture.transform.position)
                    && (NpcWorkActivityPolicy.MatchesFixture(_npc.Profession,
                            fixture.name.Replace("(Clone)", ""))
                        || fixture.GetComponentInChildren<Container>() != null
                        || fixture.GetComponentInChildren<Fireplace>() != null
                        || (_npc.Profession == NpcProfession.Harlot
                            && fixture.GetComponentInChildren<CookingStation>() != null)
                        || (_npc.Profession == NpcProfession.Blacksmith
                            && fixture.GetComponentInChildren<Smelter>() != null))) trustedWork.Add(fixture);
                _workCandidateCursor = (intakeStart + i + 1) % Mathf.Max(1, workFixtures.Count);
            }
            workFixtures = trustedWork;
            if (workFixtures.Count == 0)
            {
                ReportWorkResult("no supported fixtures or stores in the inspected workplace page");
                return false;
            }
            // Default failure reason, reported at the end unless a later step replaces it.
            _workLastResult = "no eligible fixture in this bounded scan window (ownership, ward, profession or range)";
            int pageStart = 0;
            int candidateLimit = Mathf.Min(WorkCandidateLimit, workFixtures.Count);
            // Remembered stores are pruned of destroyed, out-of-range or unusable entries before
            // new ones are added.
            _workKnownStores.RemoveAll(delegate (Container store)
            {
                return store == null || !InWorkRadius(store.transform.position) || !NpcFuelSupply.CanUseStore(store);
            });
            for (int inspected = 0; inspected < candidateLimit; inspected++)
            {
                Piece source = workFixtures[(inspected + pageStart) % workFixtures.Count];
                if (source == null || !InWorkRadius(source.transform.position)) continue;
                // Merchants remember up to 32 matching fixtures, identified by their network
                // prefab; new entries go at the end and the oldest, at index 0, is dropped first.
                if (NpcProfessionUtility.IsMerchant(_npc.Profession))
                {
                    ZNetView sourceView = source.GetComponentInParent<
                        ZNetView>();
                    GameObject sourcePrefab = sourceView == null || !sourceView.IsValid()
                        ? null : ZNetScene.instance.GetPrefab(
                            sourceView.GetZDO().GetPrefab());
                    if (sourcePrefab != null && (NpcWorkActivityPolicy.MatchesFixture(_npc.Profession,
                        sourcePrefab.name)
                        || source.GetComponentInChildren<Fireplace>() != null
                        || (_npc.Profession == NpcProfession.Trader
                            && source.GetComponentInChildren<Container>() != null)))
                    {
                        if (!_workKnownFixtures.Contains(source))
                        {
                            if (_workKnownFixtures.Count >= 32) _workKnownFixtures.RemoveAt(0);
                            _workKnownFixtures.Add(source);
                        }
                    }
                }
                // Usable stores are added up to the candidate limit, again dropping the oldest
                // entry first.
                Container store = source.GetComponentInChildren<Container>();
                if (store != null && InWorkRadius(store.transform.position)
                    && NpcFuelSupply.CanUseStore(store) && !_workKnownStores.Contains(store))
                {
                    if (_workKnownStores.Count >= WorkCandidateLimit) _workKnownStores.RemoveAt(0);
                    _workKnownStores.Add(store);
                }
            }
            // Supply stores are tried nearest first.
            List<Container> supplyStores = new List<Container>(_workKnownStores);
            supplyStores.Sort(delegate (Container a, Container b)
            {
                return Vector3.Distance(transform.position, a.transform.position)
                    .CompareTo(Vector3.Distance(transform.position, b.transform.position));
            });
            if (TryBlacksmithChore(supplyStores, 32)) return true;
            if (_workRouteDeferred) return false;
            bool fuelEnabled = RoleplayNPCPlugin.Settings != null
                && RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value;
            // Recently visited fixtures are pushed back before the maintenance passes and the
            // fixture loop.
            PreferUnvisitedFixtures(workFixtures);
            if (TryTavernMaintenance(workFixtures, supplyStores)) return true;
            if (_workRouteDeferred) return false;
            if (TryBathMaintenance(workFixtures, supplyStores)) return true;
            if (_workRouteDeferred) return false;
            // At most four chores are examined per scan; each ++checks > 0 is always true and only
            // counts an attempted chore.
            for (int checks = 0, i = 0; i < candidateLimit && checks < 4; i++)
            {
                Piece fixture = workFixtures[(i + pageStart) % workFixtures.Count];
                if (FixtureCoolingDown(fixture) || fixture == null || !InWorkRadius(fixture.transform.position)) continue;
                ZNetView view = fixture.GetComponentInParent<ZNetView>();
                if (view == null || !view.IsValid() || !CanObserveWorkFixture(fixture)) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab());
                string prefabName = prefab == null ? "" : prefab.name;
                Fireplace fire = fuelEnabled ? fixture.GetComponentInChildren<Fireplace>() : null;
                CookingStation oven = fuelEnabled ? fixture.GetComponentInChildren<CookingStation>() : null;
                // For each fixture the order is oven fuel, fire fuel, lighting, the profession's
                // own fixture, then a usable trader store.
                if (oven != null && NpcOvenFuel.NeedsFuel(oven)
                    && ++checks > 0 && TryBeginWorkSupply(oven, oven.m_fuelItem.gameObject.name, false, supplyStores)) return true;
                if (_workRouteDeferred) return false;
                if (fire != null && NpcFuelSupply.NeedsFuel(fire)
                    && ++checks > 0 && TryBeginWorkSupply(fire, fire.m_fuelItem.gameObject.name, false, supplyStores)) return true;
                if (_workRouteDeferred) return false;
                if (fire != null && NpcCandleLighting.NeedsLighting(fire) && ++checks > 0
                    && StartWorkActivity(new NpcWorkActivity { Worker = this, Target = fire, LightOnly = true })) return true;
                if (_workRouteDeferred) return false;
                // Traders work their fixture through its container when it has one, otherwise the
                // piece itself.
                Container fixtureStore = _npc.Profession == NpcProfession.Trader
                    ? fixture.GetComponentInChildren<Container>() : null;
                if (NpcWorkActivityPolicy.MatchesFixture(_npc.Profession, prefabName)
                    && ++checks > 0) { if (StartWorkActivity(
                        new NpcWorkActivity { Worker = this, Target = fixtureStore == null
                            ? (Component)fixture : fixtureStore })) return true; }
                else if (fixtureStore != null && NpcFuelSupply.CanUseStore(fixtureStore) && ++checks > 0
                    && StartWorkActivity(new NpcWorkActivity { Worker = this, Target = fixtureStore })) return true;
                if (_workRouteDeferred) return false;
            }
            // Nothing started, so the next full scan is pushed 20 to 30 s out and the reason is
            // reported.
            _nextWorkActivity = Time.time + UnityEngine.Random.Range(20f, 30f);
            ReportWorkResult(_workLastResult);
            return false;
        }
    }
}
