/*
 * Runs a resident's fisherman work and a few related diagnostics. TickFisherman drives a session
 * step by step: FishingWindReady gates on calm wind, TryFishingSite picks a shoreline floor and a
 * water cast point, the NPC walks there, gets a cloned rod and equips it, and TickFishingCast
 * plays timed draw and release phases until the session ends. CancelFishing and
 * MaintainRetiringFishingRod remove the rod, with a short delay while a cast is still playing. The
 * dry-route checks probe walking support along path segments and keep the last rejection for the
 * debug text, and BeginDeparture and DescribeExitRecovery serve departure and pose-exit recovery.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Newtonsoft.Json;

namespace RoleplayNPCs {
    public sealed partial class RoleplayNpcAI : BaseAI {

        internal bool BeginDeparture(long requester, out string reason) {
            // The reason starts as the "already departing" text. When _departing is set, CanDepart
            // is never called and that text is returned; otherwise CanDepart overwrites it.
            reason = "a departure is already in progress"; if (_departing || !CanDepart(out reason)) return false;
            // _departing is set before the coroutine starts, so a second request during the wait
            // is refused by the check above.
            EnterIdle(); StopSocialGesture(); _departing = true; NpcSummoningRitual.SummoningEffect(transform.position); StartCoroutine(WaitThenDepart(ZNetScene.instance, requester)); return true;
        }
        /// <summary>
        /// Adds geometry only when the last recorded rejection actually probed a sample point.
        /// </summary>
        private void AppendDryRouteGeometry(List<string> lines) {
            if (_hasDryRouteSample) NpcDryRouteInspection.Append(lines,_lastDryRoutePoint,base.transform.position,m_character); }

        private string DescribeDryRouteFailure()
        {
            return _lastDryRouteFailure==null ? "[DRY ROUTE] No rejection captured by this AI since load." : "[DRY ROUTE] Last rejected attempt, age="+NpcDryRoute.Number(Time.time-_lastDryRouteFailureAt)+"s; "+_lastDryRouteFailure;
        }

        /// <summary>
        /// Passes the segment to NpcDryRoute.Segment with ProbeDryWalkingSupport as the per-sample
        /// probe. On failure it records a one-line description unless diagnostics are suppressed.
        /// The result is returned either way.
        /// </summary>
        private bool CheckDrySegment(Vector3 start, Vector3 end, Vector3 target, string context, ref int budget, out string reason)
        {
            // budget is shared by reference, so several segments of one route draw on a single
            // probe allowance.
            NpcDryRoute.Failure failure; bool ok = NpcDryRoute.Segment(start,end,ProbeDryWalkingSupport,ref budget,out reason,out failure);
            if(!ok && !_dryRouteDiagnosticsSuppressed)
            {
                string probe="not probed";
                // The hit and reason come from the fields that the latest ProbeDryWalkingSupport
                // call wrote, so they describe the probe that ran last before the segment failed.
                if(failure.Sample>=0){var c=_drySupportHit.collider; probe="collider="+(c==null?"none":c.name)+"; hit="+(c==null?"none":NpcDryRoute.Position(_drySupportHit.point))+"; normalY="+(c==null?"unknown":NpcDryRoute.Number(_drySupportHit.normal.y))+"; stationaryFloor="+(c!=null&&NpcSafePlacement.IsFloor(c))+"; probe="+_drySupportReason;}
                _lastDryRouteFailure="context="+context+"; target="+NpcDryRoute.Position(target)+"; "+failure.Describe()+"; "+probe;
                _lastDryRouteFailureAt=Time.time; _lastDryRoutePoint=failure.Point; _hasDryRouteSample=failure.Sample>=0;
            } return ok;
        }

        /// <summary>
        /// Reports the support surface height and the liquid level at the hit point so the segment
        /// check can judge each sample.
        /// </summary>
        private bool ProbeDryWalkingSupport(Vector3 point, out float height, out float water)
        {
            height=water=0f; RaycastHit hit; string reason; bool ok=NpcSafePlacement.TrySupport(point,0.6f,1.2f,m_character,out hit,out reason);
            RaycastHit seamHit; string seamReason;
            // Falls back to seam support only when nothing was hit and the reason is exactly this
            // text. Other failures keep the first probe's result.
            if(!ok && hit.collider==null && reason=="no support at the requested level")
            {
                if(NpcWalkingSeamSupport.TrySupport(point,m_character,out seamHit,out seamReason)){ok=true;hit=seamHit;reason=seamReason;}
                else reason=reason+"; "+seamReason;
            }
            // Caches the hit and reason for CheckDrySegment's diagnostics. A failed probe is still
            // accepted as a sample when NpcWalkingSupportSlope.Allows accepts the hit.
            _drySupportHit=hit; _drySupportReason=reason; if(!ok && !NpcWalkingSupportSlope.Allows(hit)) return false;
            height=hit.point.y; water=Floating.GetLiquidLevel(hit.point,1f,LiquidType.All); return true;
        }

        private bool HasDryCandidateRoute(Vector3 start, Vector3 end, out string reason)
        {
            // Checks start to the first waypoint, then each waypoint to the next, then the last
            // one to end, all against one 512-probe budget. An empty _candidatePath gives a single
            // start-to-end segment.
            int budget=512; Vector3 from=start; foreach(var to in _candidatePath){if(!CheckDrySegment(from,to,end,"candidate route",ref budget,out reason))return false;from=to;}
            return CheckDrySegment(from,end,end,"candidate route",ref budget,out reason);
        }
        private bool CanTakeDryWalkingStep(Vector3 direction, out string reason)
        {
            // Looks 0.6 units ahead with a small budget of 8. A zero direction normalizes to zero,
            // which gives a zero-length segment at the current position.
            int budget=8; var point=transform.position+direction.normalized*0.6f;
            return CheckDrySegment(transform.position,point,point,"walking lookahead",ref budget,out reason);
        }

        internal string DescribeExitRecovery() {
            // Bails out before GetZDO when the view is missing or invalid.
            if (_npc == null || _npc.View == null || !_npc.View.IsValid()) return "[EXIT] resident view unavailable";
            var z = _npc.View.GetZDO();
            return "[EXIT] server=" + (ZNet.instance != null && ZNet.instance.IsServer()) + "; owner=" + z.GetOwner() + "; local=" + ZNet.GetUID() +
                "; pending=" + z.GetBool(PoseExitPending) + "; legacy=" + z.GetBool(PoseExitLegacy) + "; building=" + z.GetBool(PoseExitBuilding, true) +
                "; attach=" + z.GetVec3(PoseAttachPoint, transform.position).ToString("F3") + "; exit=" + z.GetVec3(PoseExitPoint, transform.position).ToString("F3") +
                "; fixture=" + z.GetZDOID(PoseExitFixture) + "; localVerifiedFixture=" + _poseExitSourceFixture + "; localHold=" + PoseExitHolding +
                "; localPose=" + (_recoveryPoseAnimation ?? "none") + "; savedExitFailure=" + (_savedPoseExitFailure ?? "not probed here") +
                "; lastProbeFailure=" + (_poseExitFailure ?? "not probed here") + "\n" + DescribeBathExitRecovery();
        }
        /// <summary>
        /// The checks run in priority order and the first matching state wins. For example, an NPC
        /// that is sheltering reports that even while fishing flags are set.
        /// </summary>
        private string FishingStatus() {
            if (_rainShelter) return _shelterWalking ? "walking to rain shelter" : "sheltering from rain; checking covered upkeep";
            if (_routineRest) return "resting in a workplace chair while wind settles; checking upkeep";
            if (_fishingPose) return "fishing; session remaining " + Mathf.Max(0f, _fishingUntil - Time.time).ToString("F0") + "s";
            if (_fishingTravel) return "walking to the fishing spot";
            if(!WorkAuthority()) return "off duty or workplace unavailable"; if(WorkCustomerNearby()) return "serving a nearby customer"; if(_workActivity!=null)return "completing a maintenance errand";
            // With no EnvMan the wind is NaN, which prints as NaN in the texts below.
            float current = EnvMan.instance == null ? float.NaN : EnvMan.instance.GetWindIntensity();
            if(NpcFishingPolicy.UnsafeWind(current)) return "waiting for safer wind (current "+current.ToString("F2")+")";
            if(_fishingCalmSince<0f) return (_fishingWindStopped?"waiting for calm wind after a storm":"waiting for safe wind")+" (current "+current.ToString("F2")+")";
            // Mirrors the 20-second calm requirement in FishingWindReady.
            if(Time.time-_fishingCalmSince<20f) return "waiting for 20 continuous seconds of calm wind";
            // Shows the time until the next search attempt, clamped at zero once _fishingNext has
            // passed.
            return "shoreline search/retry in "+Mathf.Max(0f,_fishingNext-Time.time).ToString("F0")+"s; requires reachable dry ground beside water";
        }

        /// <summary>
        /// point is always set to the cached cast, even when the result is false.
        /// </summary>
        internal bool FishingWaterReady(out Vector3 point) { point=_fishingCast; return _hasFishingSite&&InWorkRadius(_fishingFloor); }
        /// <summary>
        /// Returns false when fishing does not take control of this tick, and true when it consumed
        /// the tick, including waiting, searching and pausing.
        /// </summary>
        private bool TickFisherman(float dt) {
            string admission; if (!CanAdmitResidentActivity(out admission)) { CancelFishing(); return false; }
            // Any blocking condition ends a session and resets the weather-wait timer, so the
            // weather remark delay restarts later.
            if (_npc.Profession!=NpcProfession.Fisherman||!WorkAuthority()||IsRecoveringFromWater||Social.Target!=null||ConversationInviter!=null||_isSleeping||_isSeated||_worldReactionActive) { _fishingWeatherSince=-1f; CancelFishing(); return false; }
            if(WorkCustomerNearby()) { PauseFishingForCustomer(dt); return true; }
            // A new session may only start from Idle or from the work point of interest. Other
            // states are left to other behaviours.
            if(!_fishingPose && !_fishingTravel && _state!=ResidentState.Idle && (_state!=ResidentState.AtPointOfInterest || _pointOfInterestType!="work")) return false;
            float wind=EnvMan.instance==null?float.NaN:EnvMan.instance.GetWindIntensity();
            bool weatherReady=FishingWindReady(wind);
            if(NpcFishingPolicy.UnsafeWind(wind) && (_fishingPose || _fishingTravel))
            {
                EnterIdle();
                RoleplayNPCPlugin.DebugLog("[Fishing] "+_npc.DisplayName+": wind unsafe; fishing stopped.");
            }
            if(!_fishingPose && !_fishingTravel)
            {
                // While the wind is not ready, the NPC tries a weather errand and otherwise stands
                // still. In both cases it keeps control of the tick.
                if(!weatherReady){if(TryFishingWeatherErrand(wind))return true;StopWalking();return true;} _fishingWeatherSince=-1f;
                if(Time.time>=_nextCachedWorkTask && TryBeginWorkActivity(false))return true;
                if(HasPendingWorkRoutes){StopWalking();return true;}
                if(Time.time<_fishingNext){StopWalking();return true;}
                // Site searches share a global scan slot. Without one, the NPC retries in 0.05 to
                // 0.15 s. With one, 15 s is the default, and a failed page below overrides it to a
                // quick retry.
                if(!NpcBackgroundScans.TryAcquire()){_fishingNext=Time.time+UnityEngine.Random.Range(0.05f,0.15f);return true;} _fishingNext=Time.time+15f;
                // Each failed call has searched one page, so the next page follows in about 0.15
                // s. The log is rate-limited to once every 30 s.
                Vector3 floor,cast; if(!TryFishingSite(out floor,out cast)){_fishingNext=Time.time+UnityEngine.Random.Range(0.12f,0.18f);if(Time.time>=_fishingSearchLog){_fishingSearchLog=Time.time+30f;RoleplayNPCPlugin.DebugLog("[Fishing] "+_npc.DisplayName+": searching the work area in small steps for a reachable shoreline.");}return true;}
                // _fishingUntil first acts as a 60-second travel deadline. Zeroing
                // _fishingFloorCheck forces a floor check on this tick.
                _fishingFloor=floor; _fishingCast=cast; _hasFishingSite=true; EnterMovementState(ResidentState.MovingToPointOfInterest,floor,60f);
                _pointOfInterestType="work"; _fishingTravel=true; _fishingUntil=Time.time+60f; _fishingFloorCheck=0f;
                RoleplayNPCPlugin.DebugLog("[Fishing] "+_npc.DisplayName+": approaching shore at "+floor);
            }
            // Wind can fall out of readiness mid-session, for example after gusting to unsafe. The
            // session then ends and searching waits 20 s.
            if(!weatherReady){EnterIdle();_fishingNext=Time.time+20f;return true;}
            if(Time.time>=_fishingFloorCheck)
            {
                _fishingFloorCheck=Time.time+0.5f; Vector3 f;
                // Every 0.5 s, the floor must still be found and any liquid must lie more than 0.3
                // below it. For example, with the floor at y 10, water at 9.8 is above 9.7 and
                // aborts.
                if(!NpcSafePlacement.TryFloor(_fishingFloor,0.5f,out f,true,m_character) || Floating.GetLiquidLevel(_fishingFloor,1f,LiquidType.All)>_fishingFloor.y-0.3f){EnterIdle();_fishingNext=Time.time+20f;return true;}
            }
            if (_fishingTravel) {
                if(Time.time>_fishingUntil){EnterIdle();return true;}
                // Waits until the NPC arrives within 0.35. It also stops when moving has cleared
                // _fishingTravel.
                if(!MoveWalking(dt,_fishingFloor,0.35f)||!_fishingTravel)return true;
                var humanoid=m_character as Humanoid;var prefab=ObjectDB.instance==null?null:ObjectDB.instance.GetItemPrefab("FishingRod");
                var bundled=prefab==null?null:prefab.GetComponent<ItemDrop>();
                if(humanoid==null||prefab==null||bundled==null){EnterIdle();return true;}
                // The rod is a fresh clone of the prefab's item data with a stack of 1.
                // m_dropPrefab is set so EnsureFishingRod can hash the prefab name for the hand
                // visual.
                var rod=bundled.m_itemData.Clone();rod.m_dropPrefab=prefab;rod.m_stack=1;
                if(!humanoid.GetInventory().AddItem(rod)){EnterIdle();return true;} _fishingRod=rod;
                if(!humanoid.EquipItem(_fishingRod,false)){EnterIdle();return true;}
                _fishingRodMissingSince=-1f;
                _nextFishingRodCheck=0f;
                _fishingTravel=false;_fishingPose=true;_state=ResidentState.AtPointOfInterest;_hasDestination=false;
                // Fishing lasts 35 to 55 s. A zero gesture time lets the first cast begin as soon
                // as TickFishingCast's other conditions pass.
                _fishingUntil=Time.time+UnityEngine.Random.Range(35f,55f);_fishingGesture=0f;
            }
            // Being pushed more than 0.85 from the fishing floor interrupts the work.
            if(Vector3.Distance(transform.position,_fishingFloor)>0.85f){InterruptPushedWork();return true;}
            StopWalking();LookAt(_fishingCast);
            TickFishingCast();
            // The cast tick can end the session, so completion is only credited while the pose is
            // still active.
            if(!_fishingPose)return true;
            if(Time.time>=_fishingUntil){NpcFisherStock.CompleteSession(_npc,_fishingCast);NpcWellbeing.Record(_npc,NpcWellbeingEvent.Work);EnterIdle();_fishingNext=Time.time+UnityEngine.Random.Range(2f,4f);}
            return true;
        }

        private bool FishingWindReady(float wind) {
            // Unsafe wind marks a storm stop and clears the calm clock. Wind that may start begins
            // the clock only once. Other wind resets the clock only when no session is active, so
            // a running session keeps its count.
            if(NpcFishingPolicy.UnsafeWind(wind)){_fishingWindStopped=true;_fishingCalmSince=-1f;}
            else if(NpcFishingPolicy.MayStart(wind,_fishingWindStopped)){if(_fishingCalmSince<0f)_fishingCalmSince=Time.time;}
            else if(!_fishingPose&&!_fishingTravel){_fishingCalmSince=-1f;}
            // For example, calm since t=100 is not ready at t=115 but is ready at t=120, which
            // also clears the storm flag.
            bool ready=_fishingCalmSince>=0f&&Time.time-_fishingCalmSince>=20f;
            if(ready)_fishingWindStopped=false;
            return ready;
        }

        private void CancelFishing() {
            if (_fishingRod != null) {
                // Any earlier retiring rod is removed first, so at most one is held.
                MaintainRetiringFishingRod(true);
                var humanoid = m_character as Humanoid;
                // A rod that is mid-cast or inside the release window is kept briefly so the
                // animation can finish.
                if(humanoid!=null && humanoid.IsItemEquiped(_fishingRod) && (_fishingCastPhase!=0 || Time.time<_fishingReleaseUntil)) {
                    _retiringFishingRod=_fishingRod;
                    // The delay is the remaining release time clamped to 3 s, or 0.6 s when only a
                    // cast phase is active. For example, 2.5 s left keeps the rod 2.5 s, and 5 s
                    // left keeps it 3 s.
                    _retiringFishingRodUntil=Time.time+(Time.time<_fishingReleaseUntil?Mathf.Clamp(_fishingReleaseUntil-Time.time,0f,3f):0.6f);
                } else {
                    if(humanoid!=null){humanoid.UnequipItem(_fishingRod,false);humanoid.GetInventory().RemoveItem(_fishingRod);}
                }
                _fishingRod=null;
            }
            StopFishingCast(); _fishingTravel=false;_fishingPose=false;
        }

        private void MaintainRetiringFishingRod(bool immediate){
            if(_retiringFishingRod==null) return;
            var humanoid=m_character as Humanoid;
            // Without immediate, the rod stays until its window ends or it is no longer equipped.
            if(!immediate && Time.time<_retiringFishingRodUntil && humanoid!=null && humanoid.IsItemEquiped(_retiringFishingRod)) return;
            if(humanoid!=null){humanoid.UnequipItem(_retiringFishingRod,false);humanoid.GetInventory().RemoveItem(_retiringFishingRod);}
            _retiringFishingRod=null;_retiringFishingRodUntil=0f;
        }

        /// <summary>
        /// _fishingCastPhase runs 0 for idle, 1 for drawing and 2 for released, with
        /// _fishingCastUntil timing each phase.
        /// </summary>
        private void TickFishingCast() {
            var humanoid=m_character as Humanoid;
            if (humanoid==null || _fishingRod==null) { EnterIdle(); return; }
            if (!EnsureFishingRod(humanoid)) return;
            // Turning away from the water cancels a draw. A release in progress (phase 2) is
            // allowed to finish.
            if (_fishingCastPhase != 2 && !FacingFishingWater()) { StopFishingCast(); return; }
            var animator=m_character.GetZAnim(); var attack=_fishingRod.m_shared.m_attack;
            // If the animator lacks the rod's attack trigger, the tick does nothing and no phase
            // advances.
            if (animator == null || attack == null || string.IsNullOrEmpty(attack.m_attackAnimation) || !animator.HasParameter(attack.m_attackAnimation, AnimatorControllerParameterType.Trigger)) return;
            if (_fishingCastPhase == 2) { if(Time.time>=_fishingCastUntil)StopFishingCast(); return; }
            // After the 1-second draw, the draw bool is cleared and the attack fires. The release
            // phase and the release window both last 3 s.
            if (_fishingCastPhase == 1) { if(Time.time<_fishingCastUntil)return; if(!string.IsNullOrEmpty(_fishingDrawState))ClearFishingDrawAnimation(animator,_fishingDrawState);animator.SetTrigger(attack.m_attackAnimation);_fishingCastPhase=2;_fishingCastUntil=Time.time+3f;_fishingReleaseUntil=_fishingCastUntil;return; }
            // Casts are spaced 12 to 18 s apart, none start in the last 5 s of a session, and none
            // start during an attack.
            if(Time.time<_fishingGesture || _fishingUntil-Time.time<5f || humanoid.InAttack())return;
            _fishingGesture=Time.time+UnityEngine.Random.Range(12f,18f); _fishingDrawState=attack.m_drawAnimationState;
            // Rods with a draw bool get a half-charged 1-second draw first. Without one, the
            // attack fires directly.
            if (!string.IsNullOrEmpty(_fishingDrawState) && animator.HasParameter(_fishingDrawState,AnimatorControllerParameterType.Bool)) { animator.SetBool(_fishingDrawState,true); if(animator.HasParameter("drawpercent",AnimatorControllerParameterType.Float))animator.SetFloat("drawpercent",.5f); _fishingCastPhase=1; _fishingCastUntil=Time.time+1f; }
            else { _fishingDrawState=null; animator.SetTrigger(attack.m_attackAnimation); _fishingCastPhase=2; _fishingCastUntil=Time.time+3f; _fishingReleaseUntil=_fishingCastUntil; }
        }
        private void StopFishingCast() {
            // Interrupting a draw still holds the release window at least 0.6 s ahead, which
            // CancelFishing uses to delay rod removal.
            if(_fishingCastPhase==1)_fishingReleaseUntil=Mathf.Max(_fishingReleaseUntil,Time.time+.6f);
            var animator=m_character==null?null:m_character.GetZAnim();
            // Only the view owner clears animator parameters. The rod's charge bool is always
            // cleared, and the recorded draw state too when it differs.
            if(animator!=null&&_npc!=null&&_npc.View!=null&&_npc.View.IsValid()&&_npc.View.IsOwner()){ClearFishingDrawAnimation(animator,"fishingrod_charge");if(!string.IsNullOrEmpty(_fishingDrawState)&&_fishingDrawState!="fishingrod_charge")ClearFishingDrawAnimation(animator,_fishingDrawState);if(animator.HasParameter("drawpercent",AnimatorControllerParameterType.Float))animator.SetFloat("drawpercent",0f);}
            _fishingDrawState=null;_fishingCastPhase=0;_fishingCastUntil=0f;
        }
        /// <summary>
        /// Clears the bool locally and also zeroes the replicated ZDO value, writing only when it
        /// is nonzero.
        /// </summary>
        private void ClearFishingDrawAnimation(ZSyncAnimation animator, string animation) {
            if(!animator.HasParameter(animation,AnimatorControllerParameterType.Bool)) return;
            animator.SetBool(animation,false); var z=_npc.View.GetZDO();
            if(z==null) return;
            // The ZDO key is ZSyncBoolBaseHash plus the hash of the animation name.
            var hash=ZSyncBoolBaseHash+ZSyncAnimation.GetHash(animation);
            if(z.GetInt(hash,0)==0) return;
            z.AddSessionHash(hash);
            z.Set(hash,0,false);
        }

        /// <summary>
        /// Only the horizontal direction counts. The cast point must be more than 0.1 away and
        /// within 10 degrees of forward.
        /// </summary>
        private bool FacingFishingWater() { var toward=_fishingCast-transform.position; toward.y=0f; return toward.sqrMagnitude>.01f&&Vector3.Angle(transform.forward,toward)<=10f; }

        private bool TryFishingSite(out Vector3 floor, out Vector3 cast) {
            floor=cast=Vector3.zero;
            if(TryReuseFishingSite(out floor,out cast))return true;
            int layers=LayerMask.GetMask("terrain","piece","static_solid","Default");
            int pages=NpcFishingSearch.Count(_npc.WorkRadius);
            // Only one page is searched per call, so the search spreads over many ticks. The page
            // index wraps modulo the page count.
            for(int batch=0;batch<1;batch++)
            {
                _fishingSearchPage%=pages;
                Vector3 offset=NpcFishingSearch.Offset(_fishingSearchPage++,_npc.WorkRadius);
                // Offsets outside the work radius are skipped for this call.
                if(offset.sqrMagnitude>_npc.WorkRadius*_npc.WorkRadius)continue;
                Vector3 search=_npc.WorkPosition+offset+Vector3.up*12f;
                // Probes from 12 above the offset down 24. The floor must lie in the work radius
                // and outside fuel-protected areas.
                if(!NpcSafePlacement.TryFloor(search,24f,out floor,true,m_character) || !InWorkRadius(floor) || NpcFuelSupply.IsProtected(floor))continue;
                for(int a=0;a<DestinationAttempts;a++)
                {
                    // Headings step 30 degrees around the floor, and each cast point sits 5 units
                    // out.
                    Vector3 heading=Quaternion.AngleAxis(a*30f,Vector3.up)*Vector3.forward; cast=floor+heading*5f;
                    float water=Floating.GetLiquidLevel(cast,1f,LiquidType.Water);
                    // The water must lie 0.5 to 4 below the floor, so a floor at y 10 needs water
                    // between 6 and 9.5. Nothing solid may be within 0.9 below its surface.
                    if(NpcPersistence.IsFinite(water) && water>=floor.y-4f && water<=floor.y-0.5f && !Physics.Raycast(new Vector3(cast.x,water+.1f,cast.z),Vector3.down,out RaycastHit surface,.9f,layers,QueryTriggerInteraction.Ignore))
                    {
                        cast.y=water;
                        // The sightline from 1.4 above the floor to just above the water must be
                        // clear. If it is blocked, the next heading is tried.
                        if(Physics.Linecast(floor+Vector3.up*1.4f,cast+Vector3.up*0.2f,layers,QueryTriggerInteraction.Ignore))continue;
                        // The route flag is saved and restored so nested work-route checks see
                        // their original value.
                        bool checking=_checkingWorkRoute; _checkingWorkRoute=true;
                        try{
                            // The approach must end within 0.5 of the floor with a route of at
                            // most 60.
                            if(TryValidateApproach(floor,_npc.WorkPosition,_npc.WorkRadius,null,null,out Vector3 approach,out float routeLength,out string _)&&Vector3.Distance(approach,floor)<0.5f&&routeLength<=60f){floor=approach; return true;}
                        }finally{_checkingWorkRoute=checking;}
                        // The first heading with usable water decides this page. A failed route
                        // does not try further headings.
                        break;
                    }
                }
            }
            return false;
        }
        private void PauseFishingForCustomer(float dt) {
            // Extending _fishingUntil by dt means time spent serving a customer is not taken from
            // the session.
            StopFishingCast();StopWalking();if(_fishingPose||_fishingTravel)_fishingUntil+=dt;
            if(_fishingPose && _fishingRod!=null)EnsureFishingRod(m_character as Humanoid);
        }
        private bool EnsureFishingRod(Humanoid humanoid) {
            if(humanoid==null || _fishingRod==null)return false;
            if(!humanoid.IsItemEquiped(_fishingRod)){
                // Records when the rod went missing and cancels any cast before restoring it.
                if(_fishingRodMissingSince<0f){_fishingRodMissingSince=Time.time;StopFishingCast();
                    RoleplayNPCPlugin.DebugLog("[Fishing] "+_npc.DisplayName+": rod unequipped; restoring before another cast.");}
                if(humanoid.InAttack()||humanoid.InDodge()||!humanoid.EquipItem(_fishingRod,false)){
                    // Restoration is retried each tick. After 2 s of failure, the session ends.
                    if(Time.time-_fishingRodMissingSince>=2f){
                        RoleplayNPCPlugin.DebugLog("[Fishing] "+_npc.DisplayName+": rod restoration failed for 2s; session cancelled.");
                        EnterIdle();
                    }
                    return false;
                }
            }
            _fishingRodMissingSince=-1f;
            // Every 0.5 s, the owner compares the replicated right-hand item with the stable hash
            // of the rod prefab's name and resets the visual if they differ.
            if(Time.time>=_nextFishingRodCheck){
                _nextFishingRodCheck=Time.time+.5f;
                var z=_npc.View==null||!_npc.View.IsValid()?null:_npc.View.GetZDO();
                if(z!=null && _npc.View.IsOwner() && _fishingRod.m_dropPrefab!=null){
                    int item=_fishingRod.m_dropPrefab.name.GetStableHashCode();
                    if(z.GetInt(ZDOVars.s_rightItem,0)!=item){
                        var visual=_npc.GetComponent<VisEquipment>();if(visual!=null){visual.SetRightItemVisual(item,_fishingRod.m_quality);
                            RoleplayNPCPlugin.DebugLog("[Fishing] "+_npc.DisplayName+": restored replicated rod hand visual.");}}
                }
            }
            return true;
        }

        /// <summary>
        /// Re-runs the search's checks on the cached site so a still-valid shore avoids a new page
        /// scan.
        /// </summary>
        private bool TryReuseFishingSite(out Vector3 floor, out Vector3 cast) {
            floor=_fishingFloor;cast=_fishingCast;
            if(!_hasFishingSite || !InWorkRadius(floor) || NpcFuelSupply.IsProtected(floor))return false;
            // The re-found floor must be within 0.3 of the cached one.
            Vector3 check;if(!NpcSafePlacement.TryFloor(floor,.5f,out check,true,m_character)||Vector3.Distance(check,floor)>.3f)return false;
            float water=Floating.GetLiquidLevel(cast,1f,LiquidType.Water);
            if(!NpcPersistence.IsFinite(water)||water<floor.y-4f||water>floor.y-.5f)return false;
            cast.y=water;
            int layers=LayerMask.GetMask("terrain","piece","static_solid","Default");
            if(Physics.Raycast(cast+Vector3.up*.1f,Vector3.down,out RaycastHit surface,.9f,layers,QueryTriggerInteraction.Ignore)||
                Physics.Linecast(floor+Vector3.up*1.4f,cast+Vector3.up*.2f,layers,QueryTriggerInteraction.Ignore))return false;
            bool checking=_checkingWorkRoute;_checkingWorkRoute=true;
            try{
                if(!TryValidateApproach(floor,_npc.WorkPosition,_npc.WorkRadius,null,null,out Vector3 approach,out float routeLength,out string _)||Vector3.Distance(approach,floor)>=.5f||routeLength>60f)return false;
                floor=approach;return true;
            }finally{_checkingWorkRoute=checking;}
        }

        /// <summary>
        /// Returns true only when a work activity or seat was started. False makes TickFisherman
        /// stand the NPC still.
        /// </summary>
        private bool TryFishingWeatherErrand(float wind) {
            if(_fishingWeatherSince<0f){_fishingWeatherSince=Time.time;_nextFishingWeatherErrand=Time.time;}
            string weatherLine=NpcFishingWeatherPolicy.Line(wind,_fishingWindStopped);
            // A weather remark comes after 5 s of waiting, at most once per 180 s, and only when
            // no exchange, world reaction or customer is active.
            if(weatherLine!=null && Time.time-_fishingWeatherSince>=5f && Time.time>=_nextFishingWeatherRemark && !Social.HasExchange && !_worldReactionActive && !WorkCustomerNearby()){_nextFishingWeatherRemark=Time.time+180f;_npc.Say(weatherLine,6f);}
            if(Time.time<_nextFishingWeatherErrand){
                if(HasWorkRoutePlans && Time.time>=_nextCachedWorkTask && TryBeginWorkActivity(false))return true;
                // Between errand attempts, a pending seat is tried once, and only with a
                // background scan slot.
                if(_fishingSeatPending && !HasWorkRoutePlans && !_routineRest && NpcBackgroundScans.TryAcquire()){ _fishingSeatPending=false;return TryRoutineSeat(false);}
                return false;
            }
            _nextFishingWeatherErrand=Time.time+UnityEngine.Random.Range(5f,8f);
            // Errand attempts come every 5 to 8 s. The cached-task time is pulled forward so this
            // attempt is not held back by it.
            _nextCachedWorkTask=Mathf.Min(_nextCachedWorkTask,Time.time);
            if(TryBeginWorkActivity(false)){_fishingSeatPending=false;return true;}
            if(_routineRest) return false;
            // A seat is queued for later only when there are no route plans.
            _fishingSeatPending=!HasWorkRoutePlans; return false;
        }
        /// <summary>
        /// Delays the next fuel stock check by 60 s and forgets the last observed shortage.
        /// </summary>
        internal void ResetFuelStockObservation() { _nextFuelStockCheck=Time.time+60f;_observedFuelShortage=null; }
    }
}
