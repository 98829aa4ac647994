/*
 * Runs a tavernkeeper's free daily meal service and the keeper's room behaviour.
 * TryBeginTavernServing scans a bounded, rotating page of seats for a seated player or resident
 * not yet served today and finds a table surface in front of the seat. It holds that candidate as
 * pending for up to 20 seconds while an approach route resolves, then starts a work activity, maps
 * it in _tavernServings and claims the guest in ServingGuests. CommitTavernServing rechecks
 * everything, marks the guest-day, spawns one meal as a placed piece, and either rolls the marker
 * back or keeps it when a failure leaves the outcome unclear; ReleaseTavernServing drops the
 * claims. The rest holds diagnostic audit text, oven refuelling, across-the-room conversation
 * starts, and the detour and yield logic used when players or residents block the keeper's walk.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI
    {
        /// <summary>
        /// Decides whether food already occupies the table by sweeping a sphere around the table
        /// collider's bounds centre, or around the placement point when the table has no collider.
        /// The radius is the bounds' extents length plus 0.5, clamped to 1.5–6 m: a table with
        /// extents length 1.2 gives 1.7 m, and a large structure with extents length 7 gives 6 m. A
        /// collider counts when it belongs to a valid feast, a loose genuine food drop with a
        /// positive stack, or an item stand that yields an eating source, and when it sits at the
        /// point or on this table.
        /// </summary>
        private bool ServingFoodPresent(TavernServing serving)
        {
            Collider surface = serving.Surface == null ? null : serving.Surface.GetComponentInChildren<Collider>();
            Vector3 center = surface == null ? serving.Point : surface.bounds.center;
            float radius = surface == null ? 1.5f : Mathf.Clamp(surface.bounds.extents.magnitude + 0.5f, 1.5f, 6f);
            // All layers (~0) are queried and trigger colliders are included, so food whose only
            // collider is a trigger is still found. The hits fill the reused _servingFood buffer.
            int count = Physics.OverlapSphereNonAlloc(center, radius, _servingFood, ~0, QueryTriggerInteraction.Collide);
            // A full buffer means the query may have dropped some colliders. Treating that as
            // occupied means serving is skipped rather than risking a second meal on the same
            // table.
            if (count >= _servingFood.Length) return true;
            for (int i = 0; i < count; i++)
            {
                Collider candidate = _servingFood[i];
                if (candidate == null) continue;
                Feast feast = candidate.GetComponentInParent<Feast>();
                ItemDrop item = candidate.GetComponentInParent<ItemDrop>();
                ItemStand stand = candidate.GetComponentInParent<ItemStand>();
                NpcEatingSource source;
                int amount;
                float energy;
                // The out values are discarded here because only the yes/no answer matters. The |=
                // chain marks the collider as food as soon as any one of the three component kinds
                // qualifies.
                bool occupied = feast != null && NpcEatingProtocol.TryCreateFeastSource(feast, out source, out amount, out energy);
                occupied |= item != null && ServingEdible(item) && item.m_itemData.m_stack > 0;
                occupied |= stand != null && NpcEatingProtocol.TryCreateItemStandSource(stand, out source, out amount, out energy);
                if (!occupied) continue;
                // The feast position is preferred, then the item, then the stand. The stand branch
                // is reached only when feast and item are null, and occupied being true then
                // guarantees the stand exists.
                Vector3 foodPoint = feast != null ? feast.transform.position
                    : item != null ? item.transform.position
                    : stand.transform.position;
                // This is a direct hit on the placement point: within 0.85 m horizontally and less
                // than 0.8 m vertically. For example, food 0.5 m to the side and 0.3 m higher
                // counts.
                if (Utils.DistanceXZ(foodPoint, serving.Point) <= 0.85f
                    && Mathf.Abs(foodPoint.y - serving.Point.y) < 0.8f)
                    return true;
                RaycastHit hit;
                // Otherwise the code casts down from 2 cm above the food for up to 0.8 m against
                // piece layers. If the hit belongs to the same table piece, food anywhere on a
                // shared table still blocks serving.
                if (Physics.Raycast(foodPoint + Vector3.up * 0.02f, Vector3.down, out hit, 0.8f,
                        LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore)
                    && hit.collider.GetComponentInParent<Piece>() == serving.Surface)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps a serving alive only while every condition from the scan still holds. These are
        /// the same world instance, this activity still owning the guest claim, the same day, no
        /// ledger entry for the guest, the guest still seated and needing a meal, and a readable
        /// surface. The placement is then re-derived and must match the original, and for tavern
        /// meals the shop stock must still match the revision captured at scan time.
        /// </summary>
        private bool CanContinueServing(NpcWorkActivity activity, TavernServing serving)
        {
            NpcWorkActivity owner;
            if (!ReferenceEquals(serving.World, ZoneSystem.instance)
                || !ServingGuests.TryGetValue(serving.Guest, out owner)
                || !ReferenceEquals(owner, activity)
                || serving.Day != NpcRelationships.Day
                || ServingAlreadyServed(serving)
                || !ServingGuestStillSeated(serving)
                || !ServingGuestNeedsMeal(serving)
                || serving.Surface == null
                || !CanReadServingFixture(serving.Surface, serving.Home))
                return false;
            // Re-find the placement and require the same table and point
            // before spawning anything.
            Piece table = serving.Surface;
            // These copies are taken first because FindServingSurface overwrites serving.Surface
            // and serving.Point in place.
            Vector3 point = serving.Point;
            // The re-found placement must be on the same table piece and within 0.1 m of the
            // original point. For example, a table nudged 0.2 m aside ends the serving. A table
            // that is now occupied also ends it.
            if (!FindServingSurface(serving)
                || serving.Surface != table
                || Vector3.Distance(point, serving.Point) > 0.1f
                || ServingFoodPresent(serving))
                return false;
            // Home meals are checked against the household food state instead of the shop stock.
            if (serving.Home)
                return HomeServingFoodCurrent(serving);
            // The stock is read without restocking or decrementing it. A restock between scan and
            // commit changes the revision and cancels the serving.
            string stock = _npc.View.GetZDO().GetString(NpcPersistence.TraderStock, "");
            int amount;
            // The revision must be unchanged and the chosen prefab must still have a positive
            // count. A prefab missing from the parsed stock also fails.
            return NpcTraderStock.Revision(stock) == serving.Revision
                && NpcTraderStock.Parse(stock).TryGetValue(serving.Prefab, out amount)
                && amount > 0;
        }

        /// <summary>
        /// Delivers the meal in a fixed order: revalidate the serving, check the keeper's distance
        /// and line to the table, validate the prefab, reserve the guest-day, spawn, revalidate
        /// after spawning, then turn the drop into a placed piece. Any failure after the
        /// reservation is routed through the catch block. That block releases the guest-day only
        /// when the spawned object is known to be gone, so an unclear outcome never allows a second
        /// meal.
        /// </summary>
        private bool CommitTavernServing(NpcWorkActivity activity, TavernServing serving)
        {
            if (!CanContinueServing(activity, serving))
            {
                ReportTavernServingResult(
                    "serving stopped: guest, world, table or menu changed");
                return false;
            }
            // The keeper's current position must be within 2.75 m of the placement point, which is
            // the same limit TryBeginTavernServing applies to the approach point.
            if (Vector3.Distance(transform.position, serving.Point) > 2.75f)
            {
                ReportTavernServingResult(
                    "serving stopped: chair approach is too far from the meal placement point");
                return false;
            }
            if (!HasClearFixtureLine(serving.Surface.transform, transform.position))
            {
                ReportTavernServingResult(
                    "serving stopped: an obstacle blocks the table interaction");
                return false;
            }
            // When ObjectDB is not available, item stays null and the prefab checks below reject
            // it.
            GameObject item = ObjectDB.instance == null
                ? null : ObjectDB.instance.GetItemPrefab(serving.Prefab);
            // The conditional operator selects one rule set. Home meals must satisfy
            // CraftedEarlyMeal, while tavern meals must be a prefab with Piece, WearNTear and
            // genuine food data. The long || chain belongs only to the tavern branch. A rejection
            // returns false without a status message.
            if (serving.Home
                    ? !NpcServingFoodPolicy.CraftedEarlyMeal(item)
                    : item == null
                    || item.GetComponent<Piece>() == null
                    || item.GetComponent<WearNTear>() == null
                    || !ServingEdible(item.GetComponent<ItemDrop>()))
                return false;
            // Reserve the guest-day immediately before spawning. If spawning
            // throws after the object has been instantiated, a retry would
            // otherwise duplicate the meal.
            if (!MarkServing(serving))
                return false;
            // Together, food and spawnAttempted let the catch block tell three cases apart: an
            // object exists, Instantiate was tried but returned nothing, or nothing was tried.
            GameObject food = null;
            bool spawnAttempted = false;
            try
            {
                // The flag is set before Instantiate, so an exception thrown by Instantiate itself
                // is treated as an unconfirmed spawn and the guest-day marker stays.
                spawnAttempted = true;
                // The meal is created at the placement point with the rotation of the seat's
                // attach point.
                food = UnityEngine.Object.Instantiate<GameObject>(
                    item, serving.Point, serving.Seat.m_attachPoint.rotation);
                ItemDrop drop = food.GetComponent<ItemDrop>();
                ZNetView view = food.GetComponent<ZNetView>();
                // The meal is finished only by the owner of a valid network view. Any other result
                // throws and enters cleanup.
                if (drop == null || view == null || !view.IsValid() || !view.IsOwner())
                    throw new InvalidOperationException(
                        "served food has no authoritative network view");
                // Instantiate can run other callbacks. Recheck the live
                // activity, guest and home before finishing the placement.
                if (!ServingActivityCurrent(activity, serving.Home)
                    || !activity.Active
                    || !NpcWorkReservations.Owns(activity)
                    || !ServingAuthority(serving.Home)
                    || !ReferenceEquals(serving.World, ZoneSystem.instance)
                    || serving.Day != NpcRelationships.Day
                    || !ServingGuestStillSeated(serving)
                    || !ServingGuestNeedsMeal(serving)
                    || (serving.Home
                        && (_npc.HomePosition != serving.HomePosition
                            || _npc.HomeRadius != serving.HomeRadius
                            || !ServingInArea(serving.Point, true)
                            || !CanReadServingFixture(serving.Surface, true))))
                    throw new InvalidOperationException(
                        "serving guest, world, home or authority changed");
                // The stack is forced to one portion, whatever the prefab's default stack is.
                drop.SetStack(1);
                drop.MakePiece(true);
                // Register the placed meal as a food source so residents can
                // find it.
                NpcEatingProtocol.EnsureRegistered(drop);
                // The piece flag in the network data is the confirmation that MakePiece took
                // effect. If it is missing, the cleanup path destroys the object and rolls the
                // marker back.
                if (!view.GetZDO().GetBool(ZDOVars.s_piece, false))
                    throw new InvalidOperationException(
                        "served food did not become a placed meal");
                // Only resident guests are notified. Player guests leave Resident null, so this
                // lookup yields null for them.
                RoleplayNpcAI resident = serving.Resident == null ? null
                    : serving.Resident.GetComponent<RoleplayNpcAI>();
                if (resident != null)
                    resident.NotifyServedSeatMeal(serving.Seat);
                ReportTavernServingResult(
                    "served one " + serving.Prefab + " to " + serving.Guest +
                    (serving.Home ? "; free spouse gift, daily gift used" : "; free daily meal, shop stock unchanged"));
                return true;
            }
            catch (Exception ex)
            {
                // Instantiate may have failed without returning its object.
                // Keep the guest-day marker rather than risk a second meal.
                if (food == null && spawnAttempted)
                {
                    ReportTavernServingResult(
                        "serving spawn outcome unconfirmed; daily marker retained: " + ex.Message);
                    return false;
                }
                // An object exists, so it must be destroyed before the guest-day can be released.
                // Every step whose success cannot be confirmed returns early and keeps the marker.
                if (food != null)
                {
                    // Without a network scene there is no way to destroy the object through the
                    // scene.
                    if (ZNetScene.instance == null)
                    {
                        ReportTavernServingResult("serving cleanup unavailable; daily marker retained");
                        return false;
                    }
                    ZNetView foodView = food.GetComponent<ZNetView>();
                    // If another peer owns the object, this keeper does not destroy it and keeps
                    // the marker instead.
                    if (foodView != null && foodView.IsValid() && !foodView.IsOwner())
                    {
                        ReportTavernServingResult("serving cleanup lost ownership; daily marker retained");
                        return false;
                    }
                    // Whether the view was valid is recorded before Destroy, so the check after
                    // Destroy can tell if it was invalidated.
                    bool wasValid = foodView != null && foodView.IsValid();
                    try
                    {
                        ZNetScene.instance.Destroy(food);
                    }
                    catch (Exception)
                    {
                        ReportTavernServingResult("serving cleanup failed; daily marker retained");
                        return false;
                    }
                    // Destruction counts as confirmed when food now reads as null, or when its
                    // view was valid before and is invalid now. Any other state keeps the marker.
                    if (food != null && (!wasValid || foodView.IsValid()))
                    {
                        ReportTavernServingResult("serving cleanup unconfirmed; daily marker retained");
                        return false;
                    }
                }
                // This is reached only when a spawned object was created and its destruction was
                // confirmed, so the guest-day can safely be freed for a later retry.
                RollbackServing(serving);
                ReportTavernServingResult("serving failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the reason to the tavern status, mirrors it to the home status while a household
        /// meal activity exists, and forwards it to the general work result.
        /// </summary>
        private void ReportTavernServingResult(string reason)
        {
            _tavernServingStatus = reason;
            // Keep the household meal diagnostic aligned when a home meal is
            // running.
            if (_homeServingActivity != null) _homeServingStatus = reason;
            ReportWorkResult(reason);
        }

        /// <summary>
        /// Releases a serving's shared state when its activity ends.
        /// </summary>
        private void ReleaseTavernServing(NpcWorkActivity activity)
        {
            TavernServing serving;
            NpcWorkActivity owner;
            // The guest claim is removed only when it points at this same activity, so a claim
            // held by another activity for the same guest is left intact.
            if (_tavernServings.TryGetValue(activity, out serving)
                    && ServingGuests.TryGetValue(serving.Guest, out owner)
                    && ReferenceEquals(owner, activity))
                ServingGuests.Remove(serving.Guest);
            _tavernServings.Remove(activity);
            // A completed activity keeps its final message. An interrupted one replaces a leftover
            // "approaching" status, so the audit shows the interruption instead.
            if (!activity.Completed && _tavernServingStatus != null
                    && _tavernServingStatus.StartsWith(
                        "approaching seated guest", StringComparison.Ordinal))
                // Do not let the pre-arrival approach text masquerade as the
                // diagnostic for the current interruption.
                _tavernServingStatus = "serving interrupted before placement; guest, table or work conditions changed";
        }

        /// <summary>
        /// Builds one bounded page of candidate chairs. First it visits up to 8 players from a
        /// rotating cursor and adds the chairs they are attached to and posed on, inside the work
        /// radius. Then it inspects up to 512 cached chairs from a second rotating cursor and
        /// collects usable local chairs, up to DestinationAttempts of them. Player-occupied chairs
        /// come first in the result and local candidates follow, with no duplicates.
        /// </summary>
        private List<Chair> ServingSeatPage()
        {
            List<Player> players = new List<Player>();
            List<Chair> result = new List<Chair>();
            List<Chair> localCandidates = new List<Chair>();
            List<Player> all = Player.GetAllPlayers();
            // The modulo keeps the cursor valid as the player count changes, and an empty list
            // gives 0 with no loop. For example, with 10 players and a cursor of 3, players 3 to 9
            // and then 0 are visited, and the cursor ends at 11, so the next call starts at player
            // 1.
            int playerStart = all.Count == 0 ? 0 : _servingPlayerCursor % all.Count;
            for (int offset = 0; offset < Math.Min(8, all.Count); offset++)
            {
                Player player = all[(playerStart + offset) % all.Count];
                // The cursor advances for each visited player, including skipped ones, so dead or
                // distant players do not stall the rotation.
                _servingPlayerCursor = playerStart + offset + 1;
                if (player == null || player.IsDead()
                    || !InWorkRadius(player.transform.position)) continue;
                players.Add(player);
                Transform attached = player.GetAttachPoint();
                Chair occupied = attached == null ? null : attached.GetComponentInParent<Chair>();
                if (occupied != null && InWorkRadius(occupied.transform.position)
                    && PlayerAtServingSeat(player, occupied)
                    && !result.Contains(occupied))
                    result.Add(occupied);
            }

            Chair[] chairs = NpcSeatDiscovery.Snapshot(false);
            int seatStart = chairs.Length == 0 ? 0 : _servingSeatCursor % chairs.Length;
            // The counters are reset on each scan and read only by the audit text.
            _servingInspectedSeats = _servingLocalSeats = 0;
            _lastServingSeatScan = Time.time;
            for (int offset = 0; offset < Math.Min(512, chairs.Length); offset++)
            {
                Chair chair = chairs[(seatStart + offset) % chairs.Length];
                _servingInspectedSeats++;
                // Advance the round-robin cursor only while local candidates
                // are still being collected.
                if (localCandidates.Count < DestinationAttempts)
                    _servingSeatCursor = seatStart + offset + 1;
                // Unusable chairs and chairs outside the work radius are not counted as local and
                // never become candidates.
                if (!NpcSeatingProtocol.IsUsable(chair)
                    || !InWorkRadius(chair.transform.position)) continue;
                _servingLocalSeats++;
                if (localCandidates.Count < DestinationAttempts)
                    localCandidates.Add(chair);
                // This catches a posed player within 0.35 m of a chair's attach point even when
                // their attach point did not resolve to a Chair in the player pass. Player-chair
                // results are capped at 8.
                foreach (Player player in players)
                    if (result.Count < 8
                        && Vector3.Distance(
                            player.transform.position, chair.m_attachPoint.position) <= 0.35f
                        && PlayerAtServingSeat(player, chair)
                        && !result.Contains(chair))
                        result.Add(chair);
            }
            // Local candidates are appended after the player chairs, so seated players are tried
            // first.
            foreach (Chair candidate in localCandidates)
                if (!result.Contains(candidate)) result.Add(candidate);
            return result;
        }

        /// <summary>
        /// Writes the serving diagnostics: the last status with its dispatch state and time until
        /// the next scan, seat scan statistics, and a per-guest verdict. Verdicts cover up to 8
        /// players and 8 other residents within 32 m of the keeper.
        /// </summary>
        private void AppendTavernServingAudit(List<string> lines)
        {
            string dispatch = ServingDispatchAudit();
            lines.Add("[SERVING] Last serving scan/activity: " + _tavernServingStatus +
                "; " + dispatch + "; scan due in " + Mathf.Max(
                    0f, _nextServingScan - Time.time).ToString("F0") + "s.");
            lines.Add("[SERVING] Last seat scan: " + (
                _lastServingSeatScan < 0f ? "not yet run" :
                (Time.time - _lastServingSeatScan).ToString("F0") + "s ago; inspected=" +
                    _servingInspectedSeats + "; local=" + _servingLocalSeats) +
                "; player chairs take priority.");
            Chair[] chairs = NpcSeatDiscovery.Snapshot(false);
            int evaluated = 0;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || Vector3.Distance(
                        player.transform.position, transform.position) > 32f)
                    continue;
                lines.Add("[SERVING PLAYER] " + player.GetPlayerName() + ": " +
                    ServingPlayerAudit(player, chairs));
                if (++evaluated >= 8) break;
            }
            evaluated = 0;
            foreach (RoleplayNpc resident in RoleplayNpc.GetLoadedSnapshot())
            {
                if (resident == null || resident == _npc || Vector3.Distance(
                        resident.transform.position, transform.position) > 32f)
                    continue;
                lines.Add("[SERVING RESIDENT] " + resident.DisplayName + ": " +
                    ServingResidentAudit(resident));
                if (++evaluated >= 8) break;
            }
        }

        /// <summary>
        /// Names the first condition that keeps the keeper from a new serving scan, checked in a
        /// fixed priority order, so only the highest-priority cause appears. When
        /// InspectResidentActivity returns false, its own reason is returned instead.
        /// </summary>
        private string ServingDispatchAudit()
        {
            string inspectionReason;
            if (InspectResidentActivity(out inspectionReason))
            {
                if (_workActivity != null)
                    return "finishing committed work: " + (_workActivity.Target == null
                        ? "target unavailable" : _workActivity.Target.name) +
                        (_workActivity.Animating ? " (interacting)" : " (approaching)");
                if (WorkCustomerNearby()) return "active trade interaction";
                if (HasHomeServing) return "finishing household meal delivery";
                if (ConversationInviter != null)
                    return "listening to " + ConversationInviter._npc.DisplayName + "; remaining " +
                        Mathf.Max(0f, ConversationInviter.Social.Deadline - Time.time).ToString("F0") + "s";
                if (_state == ResidentState.Conversing
                    || _state == ResidentState.MovingToConversation || HasWorkSocial)
                    return "conversation with " + (Social.TargetName ?? "another resident/player") +
                        "; state=" + _state + "; remaining " +
                        Mathf.Max(0f, Social.Deadline - Time.time).ToString("F0") + "s";
                if (!WorkAuthority()) return "keeper is off duty or unavailable";
                if (_pendingTavernServing != null)
                    return "preparing serving route to " + _pendingTavernServing.Guest +
                        "; route deadline in " + Mathf.Max(
                            0f, _pendingServingUntil - Time.time).ToString("F0") + "s";
                if (HasPendingWorkRoutes || _workRouteDeferred)
                    return "preparing a fixture approach route";
                if (Time.time < _workScanRetry)
                    return "waiting for background scan budget";
                if (_counterReturnPending)
                    return "counter return pending: " + _counterReturnReason +
                        "; next attempt in " + Mathf.Max(
                            0f, _nextCounterReturnTry - Time.time).ToString("F1") + "s";
                // The idle timer is reported separately from the profession retry, because only
                // the profession retry leads to work dispatch.
                if (_state == ResidentState.Idle)
                    return "idle; awaiting profession dispatch; profession route retry in " + Mathf.Max(
                        0f, _professionRetryAfter - Time.time).ToString("F0") +
                        "s (the idle wait timer does not drive work)";
                return "ready for the next bounded scan";
            }
            return inspectionReason;
        }

        /// <summary>
        /// Walks the same gates the scan applies to a resident guest and returns the first one that
        /// fails. The menu is read with inspectOnly set, so the stock is never restocked by a
        /// diagnostic.
        /// </summary>
        private string ServingResidentAudit(RoleplayNpc resident)
        {
            RoleplayNpcAI ai = resident.GetComponent<RoleplayNpcAI>();
            if (ai == null) return "resident AI unavailable";
            if (ai._seatTarget == null || ai._seatTarget.Chair == null)
                return "no reserved dining chair; state=" + ai._state;
            Chair chair = ai._seatTarget.Chair;
            if (!ai.ServingNpcSeatCurrent(chair))
                return "chair lease, attachment, autonomy or resident authority is unavailable; state=" + ai._state;
            if (!InWorkRadius(chair.transform.position)) return "seated outside this keeper's work area";
            if (!CanReadServingFixture(chair)) return "chair access or keeper authority is unavailable";
            // A resident who has already eaten today is reported before the ledger is consulted.
            if (NpcEatingProtocol.GetLastEatDay(resident) >= NpcRelationships.Day)
                return "already ate today's daily meal";
            if (!ai.ServingNpcNeedsMeal())
                return "not currently eligible for a daily meal; state=" + ai._state +
                    "; danger=" + ai._worldReactionActive + "; service=" + ai._harlotService +
                    "; sleep due=" + ai.ShouldWaitForScheduledSleep();
            string guest = NpcRelationships.NpcId(resident);
            if (!NpcTavernServingLedger.Ready) return "world serving ledger is not ready";
            if (NpcTavernServingLedger.Served(guest, NpcRelationships.Day))
                return "already served today";
            if (ServingGuests.ContainsKey(guest)) return "a keeper is already serving this resident";
            string item;
            if (ServingMenuItem(out item, true) == null)
                return "no available placeable solid meal in today's menu";
            // This is a throwaway candidate. FindServingSurface fills in its Surface and Point so
            // that the later checks can use them.
            TavernServing candidate = new TavernServing { Seat = chair, Resident = resident, Guest = guest, Day = NpcRelationships.Day };
            string unavailable;
            if (!FindServingSurface(candidate, out unavailable))
                return unavailable;
            if (!ServingGuestNeedsMeal(candidate))
                return "table or meal is outside this resident's allowed dining area";
            if (ServingFoodPresent(candidate))
                return "food or a feast already occupies this table (shared table included)";
            return "eligible seated resident; waiting for keeper availability and route admission";
        }

        /// <summary>
        /// Builds the player's diagnostic verdict. When the player is not attached to a Chair, it
        /// searches the cached chairs: the first usable chair within 0.75 m with a confirmed pose
        /// wins at once. Otherwise the closest usable chair under 0.75 m is kept as a fallback, so
        /// that its pose failure can be described. For example, unposed chairs at 0.6 m and 0.4 m
        /// leave the 0.4 m chair as the fallback.
        /// </summary>
        private string ServingPlayerAudit(Player player, Chair[] seats)
        {
            if (player.IsDead()) return "player is dead";
            if (player.GetPlayerID() == 0) return "persistent player ID is not ready";
            Transform attached = player.GetAttachPoint();
            Chair chair = attached == null ? null : attached.GetComponentInParent<Chair>();
            float bestScore = 0.75f;
            if (chair == null)
            {
                Chair fallback = null;
                foreach (Chair candidate in seats)
                {
                    if (!NpcSeatingProtocol.IsUsable(candidate)) continue;
                    float distance = Vector3.Distance(player.transform.position, candidate.m_attachPoint.position);
                    if (distance < 0.75f && PlayerAtServingSeat(player, candidate)) { chair = candidate; break; }
                    if (distance < bestScore) { bestScore = distance; fallback = candidate; }
                }
                if (chair == null) chair = fallback;
            }
            if (chair == null) return "no chair attachment or nearby cached chair; ground sitting is not table service";
            // Each factor of the seat pose test is reported separately: attachment, animation
            // name, whether that parameter exists, whether it is active, offset and facing angle.
            if (!PlayerAtServingSeat(player, chair))
            {
                ZSyncAnimation zanim = player.GetZAnim();
                Animator animator = player.GetComponentInChildren<Animator>();
                bool hasParameter = zanim != null && !string.IsNullOrEmpty(chair.m_attachAnimation) &&
                    zanim.HasParameter(chair.m_attachAnimation, AnimatorControllerParameterType.Bool);
                return "chair pose not confirmed; attached=" + player.IsAttached() + "; animation=" +
                    chair.m_attachAnimation + "; parameter=" + hasParameter + "; active=" +
                    (hasParameter && animator != null && animator.GetBool(chair.m_attachAnimation)) +
                    "; offset=" + Vector3.Distance(player.transform.position, chair.m_attachPoint.position).ToString("F2") +
                    "m; facing=" + Vector3.Angle(player.transform.forward, chair.m_attachPoint.forward).ToString("F0") + " degrees";
            }
            if (!InWorkRadius(chair.transform.position)) return "seated outside this keeper's work area";
            if (!CanReadServingFixture(chair)) return "chair access or keeper authority is unavailable";
            string id = NpcRelationships.PlayerId(player);
            if (!NpcTavernServingLedger.Ready) return "world serving ledger is not ready";
            if (NpcTavernServingLedger.Served(id, NpcRelationships.Day)) return "already served today";
            if (ServingGuests.ContainsKey(id)) return "a keeper is already serving this player";
            string item;
            if (ServingMenuItem(out item, true) == null)
                return "no available placeable solid meal in today's menu";
            // The same order of gates as the scan follows, using a temporary candidate whose
            // surface is filled in by FindServingSurface.
            TavernServing serving = new TavernServing { Seat = chair, Player = player, Guest = id, Day = NpcRelationships.Day };
            string unavailable;
            if (!FindServingSurface(serving, out unavailable)) return unavailable;
            if (ServingFoodPresent(serving)) return "food or a feast already occupies this table";
            return "eligible seated guest; waiting for keeper availability and route admission";
        }

        /// <summary>
        /// A serving activity gets a serving host that wraps the base host, and any other activity
        /// gets the base host alone. The choice depends only on whether the activity has an entry
        /// in _tavernServings.
        /// </summary>
        private INpcWorkActivityHost CreateWorkActivityHost(NpcWorkActivity activity)
        {
            INpcWorkActivityHost baseHost = new WorkActivityHost(this, activity);
            TavernServing serving;
            return _tavernServings.TryGetValue(activity, out serving)
                ? new TavernServingHost(this, baseHost, serving)
                : baseHost;
        }

        /// <summary>
        /// This overload is used for tavern work, which passes false for the home flag.
        /// </summary>
        private bool CanReadServingFixture(Component fixture)
        {
            return CanReadServingFixture(fixture, false);
        }

        /// <summary>
        /// Food counts only when the drop has item data and its shared data passes the genuine-food
        /// test.
        /// </summary>
        private static bool ServingEdible(ItemDrop item)
        {
            return item != null && item.m_itemData != null && NpcEatingProtocol.IsGenuineFood(item.m_itemData.m_shared);
        }

        // Today's menu is the keeper's day-versioned shop stock. Returns its
        // revision and the first stocked, placeable solid meal that a work-area
        // station can prepare, or null. Inspection reads the stock unchanged.
        private string ServingMenuItem(out string item, bool inspectOnly)
        {
            // item stays null unless a menu entry qualifies.
            item = null;
            // Inspection reads the stored stock string as it is. A real scan goes through
            // EnsureRestocked, which may refresh the stock for the day first.
            string stock = inspectOnly
                ? _npc.View.GetZDO().GetString(NpcPersistence.TraderStock, "")
                : NpcTraderStock.EnsureRestocked(_npc);
            Predicate<string> prepared = NpcTavernMenu.AvailableFoods(_npc);
            foreach (KeyValuePair<string, int> entry in NpcTraderStock.Parse(stock))
            {
                GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(entry.Key);
                // An entry qualifies when its count is positive, a work-area station can prepare
                // it, and its prefab is a solid placeable piece with WearNTear and genuine food
                // data. Entries are tried in the order the parsed stock yields them.
                if (entry.Value <= 0 || !prepared(entry.Key) || prefab == null
                    || prefab.GetComponent<Piece>() == null || prefab.GetComponent<WearNTear>() == null
                    || !ServingEdible(prefab.GetComponent<ItemDrop>()))
                    continue;
                item = entry.Key;
                // The revision of the whole stock string is returned, and CanContinueServing later
                // compares it to detect any stock change.
                return NpcTraderStock.Revision(stock);
            }
            return null;
        }

        // A player counts as seated only while the chair's own pose is active
        // on the synchronised animator, at the attach point and facing its way.
        private bool PlayerAtServingSeat(Player player, Chair chair)
        {
            // The limits are 0.35 m from the attach point and at most 45° between the player's
            // forward and the seat's forward. For example, a posed player 0.3 m off and turned 40°
            // passes, while one turned 50° fails.
            ZSyncAnimation zanim = player.GetZAnim();
            Animator animator = player.GetComponentInChildren<Animator>();
            return chair != null && chair.m_attachPoint != null && !player.IsDead()
                && zanim != null && animator != null && !string.IsNullOrEmpty(chair.m_attachAnimation)
                && zanim.HasParameter(chair.m_attachAnimation, AnimatorControllerParameterType.Bool)
                && animator.GetBool(chair.m_attachAnimation)
                && Vector3.Distance(player.transform.position, chair.m_attachPoint.position) <= 0.35f
                && Vector3.Angle(player.transform.forward, chair.m_attachPoint.forward) <= 45f;
        }

        /// <summary>
        /// Identifies who sits on the candidate's seat. Players are checked before residents, so a
        /// posed player wins the seat. Players whose ID is still 0 are skipped because they have no
        /// persistent guest id. The guest id and either Player or Resident are written into the
        /// serving.
        /// </summary>
        private bool FindServingGuest(TavernServing meal)
        {
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.GetPlayerID() == 0 || !PlayerAtServingSeat(player, meal.Seat))
                    continue;
                meal.Player = player;
                meal.Guest = NpcRelationships.PlayerId(player);
                return true;
            }
            foreach (RoleplayNpc resident in RoleplayNpc.GetLoadedSnapshot())
            {
                RoleplayNpcAI ai = resident == null || resident == _npc ? null : resident.GetComponent<RoleplayNpcAI>();
                if (ai == null || !ai.ServingNpcSeatCurrent(meal.Seat)) continue;
                meal.Resident = resident;
                meal.Guest = NpcRelationships.NpcId(resident);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A player guest is checked by pose. A resident guest is checked through its own AI's seat
        /// lease, and a resident without an AI counts as not seated.
        /// </summary>
        private bool ServingGuestStillSeated(TavernServing serving)
        {
            if (serving.Seat == null) return false;
            if (serving.Player != null)
                return PlayerAtServingSeat(serving.Player, serving.Seat);
            RoleplayNpcAI resident = serving.Resident == null ? null : serving.Resident.GetComponent<RoleplayNpcAI>();
            return resident != null && resident.ServingNpcSeatCurrent(serving.Seat);
        }

        private bool FindServingSurface(TavernServing serving)
        {
            string unavailable;
            return FindServingSurface(serving, out unavailable);
        }

        // The meal goes on the first raised desktop straight ahead of the seat.
        private bool FindServingSurface(TavernServing serving, out string unavailable)
        {
            // This default reason stays unless a probe reaches a more specific rejection, and the
            // last rejection wins.
            unavailable = "no table surface in front of the seat";
            // The seat's facing is flattened to the ground plane. A facing whose horizontal part
            // is under 0.1 long gives no usable direction, so the search fails.
            Transform seat = serving.Seat.m_attachPoint;
            Vector3 forward = seat.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f) return false;
            Piece chairPiece = serving.Seat.GetComponentInParent<Piece>();
            // Three probes are cast at 0.5, 0.8 and 1.1 m ahead of the seat. Each starts 1 m above
            // that spot and reaches 1.6 m down, so surfaces from 1 m above to 0.6 m below the
            // attach point can be hit.
            for (int step = 0; step < 3; step++)
            {
                RaycastHit top;
                Vector3 probe = seat.position + forward.normalized * (0.5f + step * 0.3f) + Vector3.up;
                if (!Physics.Raycast(probe, Vector3.down, out top, 1.6f, LayerMask.GetMask("piece"),
                        QueryTriggerInteraction.Ignore))
                    continue;
                Piece surface = top.collider.GetComponentInParent<Piece>();
                // A hit on the chair's own piece is ignored, so a bench or a chair with arms is
                // not taken for the table.
                if (surface == null || surface == chairPiece) continue;
                string reason;
                if (!NpcDiningSurface.RaisedDesktop(surface, top, serving.Seat, out reason))
                {
                    unavailable = reason;
                    continue;
                }
                if (!ServingInArea(top.point, serving.Home) || !CanReadServingFixture(surface, serving.Home))
                {
                    unavailable = "table is outside the serving area or its access is unavailable";
                    continue;
                }
                // The first accepted probe writes both the table and the exact hit point into the
                // serving, and later checks compare against these values.
                serving.Surface = surface;
                serving.Point = top.point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs in two phases. Without a pending candidate, a throttled scan picks the first
        /// eligible seat from ServingSeatPage and sets a 20 second route deadline. On every call
        /// with a pending candidate, the candidate is revalidated and an approach route is
        /// requested. When the route succeeds, the activity starts and the guest is claimed.
        /// Returns true only when an activity was started.
        /// </summary>
        private bool TryBeginTavernServing()
        {
            if (_npc.Profession != NpcProfession.Tavernkeeper) return false;
            if (_pendingTavernServing == null)
            {
                if (Time.time < _nextServingScan) return false;
                if (!NpcBackgroundScans.TryAcquire())
                {
                    // When the background scan budget is unavailable, the scan is retried after 1
                    // second instead of the full interval.
                    _nextServingScan = Time.time + 1f;
                    return false;
                }
                // The 10 second interval is set before the ledger and menu checks, so those
                // failures also wait for the full interval.
                _nextServingScan = Time.time + 10f;
                if (!NpcTavernServingLedger.Ready)
                {
                    _tavernServingStatus = "world serving ledger is not ready";
                    return false;
                }
                string prefab;
                string revision = ServingMenuItem(out prefab, false);
                if (revision == null)
                {
                    _tavernServingStatus = "no available placeable solid meal in today's menu";
                    return false;
                }
                // The meal prefab is used to test whether a player guest has a free food slot for
                // it.
                GameObject meal = ObjectDB.instance.GetItemPrefab(prefab);
                foreach (Chair chair in ServingSeatPage())
                {
                    if (!InWorkRadius(chair.transform.position) || !CanReadServingFixture(chair)) continue;
                    TavernServing candidate = new TavernServing
                    {
                        Seat = chair, Prefab = prefab, Revision = revision,
                        Day = NpcRelationships.Day, World = ZoneSystem.instance
                    };
                    // A player guest needs a free food slot for this meal.
                    if (!FindServingGuest(candidate) || ServingGuests.ContainsKey(candidate.Guest)
                        || ServingAlreadyServed(candidate) || !ServingGuestNeedsMeal(candidate)
                        || (candidate.Player != null && !NpcServingPlayerFood.CanUseMeal(candidate.Player, meal))
                        || !FindServingSurface(candidate) || !ServingGuestNeedsMeal(candidate)
                        || ServingFoodPresent(candidate))
                        continue;
                    // The first chair that passes every gate becomes the pending candidate, with
                    // 20 seconds to obtain a route before it is abandoned.
                    _pendingTavernServing = candidate;
                    _pendingServingUntil = Time.time + 20f;
                    break;
                }
                if (_pendingTavernServing == null)
                {
                    _tavernServingStatus = "no seated guest in this scan is eligible for a free daily meal";
                    return false;
                }
            }
            TavernServing serving = _pendingTavernServing;
            // A pending candidate is revalidated on every call, so a guest who stands up, a claim
            // taken by another keeper, or a change of day drops it before any route is built.
            if (Time.time >= _pendingServingUntil || !ReferenceEquals(serving.World, ZoneSystem.instance)
                || serving.Day != NpcRelationships.Day || ServingGuests.ContainsKey(serving.Guest)
                || ServingAlreadyServed(serving) || !ServingGuestStillSeated(serving)
                || !ServingGuestNeedsMeal(serving) || !CanReadServingFixture(serving.Surface))
            {
                _pendingTavernServing = null;
                ReportTavernServingResult("serving route abandoned: guest, table, day or route deadline changed");
                return false;
            }
            Vector3 approach;
            float length;
            string reason;
            // While route building is deferred, the candidate stays pending for the next call. Any
            // other failure drops the candidate and reports the reason.
            if (!TryWorkFixtureApproach(serving.Seat.transform, out approach, out length, out reason))
            {
                if (_workRouteDeferred) return false;
                _pendingTavernServing = null;
                ReportTavernServingResult("serving route failed: " + reason);
                return false;
            }
            _pendingTavernServing = null;
            // The 2.75 m limit matches the distance check in CommitTavernServing, so a route that
            // could never reach the placement is rejected here.
            if (Vector3.Distance(approach, serving.Point) > 2.75f)
            {
                ReportTavernServingResult(
                    "serving stopped: chair approach is too far from the meal placement point");
                return false;
            }
            NpcWorkActivity activity = new NpcWorkActivity
            {
                Worker = this, Target = serving.Seat, Prefab = serving.Prefab
            };
            // The mapping is added before StartWorkActivity and removed again if the start fails,
            // so it remains only for activities that actually started.
            _tavernServings.Add(activity, serving);
            if (!StartWorkActivity(activity))
            {
                _tavernServings.Remove(activity);
                ReportTavernServingResult("serving could not start: " + _workLastResult);
                return false;
            }
            // The guest is claimed only after the activity has started, and ReleaseTavernServing
            // removes the claim when the activity ends.
            ServingGuests.Add(serving.Guest, activity);
            ReportTavernServingResult(
                "approaching seated guest " + serving.Guest + " with one free " + serving.Prefab);
            return true;
        }

        // Keeps the ovens of the tavern kitchen fuelled before cosmetic
        // fixture visits, as TryBathMaintenance does for baths.
        private bool TryTavernMaintenance(List<Piece> pieces, List<Container> stores)
        {
            if (_npc.Profession != NpcProfession.Tavernkeeper || RoleplayNPCPlugin.Settings == null
                || !RoleplayNPCPlugin.Settings.HouseholdRefuelling.Value)
                return false;
            int inspected = 0;
            foreach (Piece piece in pieces)
            {
                if (inspected >= 2 || _workPathProbeBudget <= 0) break;
                CookingStation oven = piece == null ? null : piece.GetComponentInChildren<CookingStation>();
                if (oven == null || !InWorkRadius(piece.transform.position) || FixtureCoolingDown(piece)
                    || !CanObserveWorkFixture(piece) || !NpcOvenFuel.NeedsFuel(oven))
                    continue;
                inspected++;
                // The oven's own fuel item name is what the supply run looks for in the given
                // stores.
                if (TryBeginWorkSupply(oven, oven.m_fuelItem.gameObject.name, false, stores)) return true;
                if (_workRouteDeferred) return false;
                DeferFailedFixture(piece);
            }
            return false;
        }

        // The keeper stays at the counter and speaks across the room: a
        // resident within conversation range, or a player within call range.
        private bool TryTavernRoomContact()
        {
            // Contact attempts are spaced by a random 30 to 50 seconds and need both the
            // conversation cooldown clear and TavernContactAvailable.
            if (Time.time < _nextTavernContact || _conversationCooldownTimer > 0f || !TavernContactAvailable())
                return false;
            _nextTavernContact = Time.time + UnityEngine.Random.Range(30f, 50f);
            // Expired or destroyed targets are collected first and removed afterwards, because the
            // dictionary cannot be changed while it is being enumerated.
            List<Transform> expired = new List<Transform>();
            foreach (KeyValuePair<Transform, float> entry in _tavernContactUntil)
                if (entry.Key == null || Time.time >= entry.Value) expired.Add(entry.Key);
            foreach (Transform key in expired) _tavernContactUntil.Remove(key);
            Transform target = null;
            RoleplayNpcAI partner = null;
            float nearest = float.MaxValue;
            foreach (RoleplayNpc other in RoleplayNpc.GetLoadedSnapshot())
            {
                RoleplayNpcAI ai = other == null || other == _npc ? null : other.GetComponent<RoleplayNpcAI>();
                // A missing AI gives a distance of float.MaxValue, which fails the range test, and
                // short-circuit evaluation then keeps ai from being used while null.
                float distance = ai == null ? float.MaxValue
                    : Vector3.Distance(transform.position, other.transform.position);
                // A resident must be within TavernConversationRange, nearer than the current best,
                // free of recent contact and other commitments, inside the social work area, and
                // in clear line of sight.
                if (distance > TavernConversationRange || distance >= nearest
                    || _tavernContactUntil.ContainsKey(other.transform) || ai.HasCommittedInteraction
                    || !ai.WorkSocialAvailable() || ai.HasWorkSocial || ai.ConversationInviter != null
                    || ai._conversationCooldownTimer > 0f || !InsideSocialWork(other.transform.position)
                    || !HasClearConversationLine(other.transform))
                    continue;
                target = other.transform;
                partner = ai;
                nearest = distance;
            }
            foreach (Player player in Player.GetAllPlayers())
            {
                float distance = player == null ? float.MaxValue
                    : Vector3.Distance(transform.position, player.transform.position);
                // Players use the separate TavernCallRange and must be nearly still: a squared
                // velocity over 0.16 means moving faster than 0.4 m/s. A nearer player replaces a
                // resident target and clears the partner.
                if (distance > TavernCallRange || distance >= nearest || player.IsDead() || player.IsTeleporting()
                    || player.GetVelocity().sqrMagnitude > 0.16f || _tavernContactUntil.ContainsKey(player.transform)
                    || !InsideSocialWork(player.transform.position) || !HasClearConversationLine(player.transform))
                    continue;
                target = player.transform;
                partner = null;
                nearest = distance;
            }
            if (target == null) return false;
            string name = partner != null ? partner._npc.DisplayName : target.GetComponent<Player>().GetPlayerName();
            // The conversation is given a 65 second deadline. For a resident partner, that
            // partner's social state is passed so that both sides join the exchange.
            if (!Social.Begin(target, name, partner == null ? null : partner.Social, true, Time.time + 65f))
                return false;
            _tavernRoomConversation = true;
            _tavernRoomAnchor = transform.position;
            // The same target is not approached again for 180 seconds, and both participants start
            // the conversation cooldown.
            _tavernContactUntil[target] = Time.time + 180f;
            _conversationCooldownTimer = ConversationCooldownSeconds;
            if (partner != null) partner._conversationCooldownTimer = ConversationCooldownSeconds;
            BeginConversationSpeech();
            return true;
        }

        // A keeper at work keeps a tavern-room exchange friendly: the ordinary
        // exchange lines, never a tension exchange.
        private NpcConversationPlan TavernRoomExchange(RoleplayNpc listener)
        {
            // The plan pairs the normal exchange lines with a supportive intent stamped with the
            // current day.
            return new NpcConversationPlan(NpcDialogue.CreateExchange(_npc, listener),
                NpcConversationIntent.Supportive(NpcRelationships.Day,
                    "tavern room exchange with the keeper at work"));
        }

        /// <summary>
        /// Steers along a two-leg detour: first to the side point, then to the stored rejoin point.
        /// On reaching the side point (within 0.2 m) with a rejoin pending, the target switches,
        /// that leg is validated, and a new 6 second deadline starts. The detour ends on arrival,
        /// on timeout, on a failed leg check, or on failed body clearance, and true means the
        /// detour is steering this frame.
        /// </summary>
        private bool FollowTrafficDetour()
        {
            if (!_trafficDetour) return false;
            Vector3 step = _trafficDetourPoint - transform.position;
            step.y = 0f;
            if (step.magnitude <= 0.2f
                    && _trafficHasRejoin)
            {
                // The side route has reached its stored return point. Start a
                // second bounded route back towards the original destination.
                _trafficHasRejoin = false;
                if (!TrafficLegClear(transform.position, _trafficRejoinPoint))
                {
                    _trafficDetour = false;
                    return false;
                }
                _nextTrafficLegCheck = Time.time + 0.25f;
                _trafficDetourPoint = _trafficRejoinPoint;
                _trafficDetourUntil = Time.time + 6f;
                step = _trafficDetourPoint - transform.position;
                step.y = 0f;
            }
            // The leg is re-validated at most every 0.25 s and only when scan budget is available.
            // Between checks movement is assumed allowed, but body clearance is still tested on
            // every call.
            bool movementAllowed = true;
            if (Time.time >= _nextTrafficLegCheck
                    && NpcBackgroundScans.TryAcquire())
            {
                _nextTrafficLegCheck = Time.time + 0.25f;
                movementAllowed = TrafficLegClear(transform.position, _trafficDetourPoint);
            }
            if (step.magnitude <= 0.2f
                || Time.time >= _trafficDetourUntil
                || !movementAllowed
                || !TrafficBodyClear(transform.position, _trafficDetourPoint))
            {
                _trafficDetour = false;
                return false;
            }
            LookTowards(step.normalized);
            m_character.SetMoveDir(step.normalized);
            _locomotionMode = "WALK (traffic detour)";
            return true;
        }

        /// <summary>
        /// Searches for a sideways detour around a blocker, trying at most two of eight candidate
        /// points per call. Even candidates lie 1.5 m to one side and odd ones 1.5 m to the other.
        /// The distance along the heading is 1.2 m for candidates 0–1, 2.4 m for 2–3, 0 for 4–5,
        /// and -1.2 m for 6–7. For example, candidate 3 is 1.5 m to the second side and 2.4 m
        /// ahead.
        /// </summary>
        private bool TryTrafficDetour(Vector3 heading)
        {
            if (Time.time < _nextTrafficDetour) return false;
            if (!NpcBackgroundScans.TryAcquire())
            {
                // Retry shortly once the background scan budget is available
                // again.
                _nextTrafficDetour = Time.time + 0.1f;
                return false;
            }
            // The 3 second delay applies after an acquired scan, and is shortened below when the
            // candidates are not yet exhausted.
            _nextTrafficDetour = Time.time + 3f;
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            Vector3 target = _hasDestination ? _destination : transform.position + heading * 3f;
            // The rejoin point is the destination itself when it lies within 2.4 m. Otherwise it
            // is a point 2.4 m along the heading, or the fallback target 3 m ahead when there is
            // no destination.
            Vector3 rejoin = Vector3.Distance(transform.position, target) <= 2.4f
                ? target : transform.position + heading * 2.4f;
            int last = Mathf.Min(8, _trafficDetourProbe + 2);
            for (int candidate = _trafficDetourProbe; candidate < last; candidate++)
            {
                _trafficDetourProbe = candidate + 1;
                float along = candidate < 2 ? 1.2f : candidate < 4 ? 2.4f
                    : candidate < 6 ? 0f : -1.2f;
                Vector3 candidatePoint = transform.position + side *
                    (candidate % 2 == 0 ? 1.5f : -1.5f) + heading * along;
                // A candidate must not be reported as visited by the history, must allow a safe
                // direct walk, and must have clear legs both from here and on to the rejoin point.
                if (_trafficDetourHistory.WasVisited(candidatePoint, Time.time)
                    || !HasSafeDirectWalk(candidatePoint)
                    || !TrafficLegClear(transform.position, candidatePoint)
                    || !TrafficLegClear(candidatePoint, rejoin)) continue;
                // The starting position is recorded in the history and the probe index is reset,
                // so the next search starts from candidate 0.
                _trafficDetourHistory.Remember(transform.position, Time.time);
                _trafficDetourProbe = 0;
                _trafficDetourPoint = candidatePoint;
                _trafficRejoinPoint = rejoin;
                _trafficHasRejoin = true;
                _nextTrafficLegCheck = Time.time + 0.25f;
                _trafficDetourUntil = Time.time + 6f;
                _trafficDetour = true;
                _hasTrafficStep = false;
                ResetProgressGuard();
                RoleplayNPCPlugin.DebugLog("[Traffic] " + _npc.DisplayName +
                    ": trying a wider detour at " + candidatePoint.ToString("F1"));
                return FollowTrafficDetour();
            }
            // Spread the candidate evaluation across frames. Only a completed
            // scan keeps the longer retry delay.
            if (_trafficDetourProbe < 8)
                _nextTrafficDetour = Time.time + 0.1f;
            else
                _trafficDetourProbe = 0;
            return false;
        }

        /// <summary>
        /// A leg is clear only when both ends allow movement and the traversal validator accepts
        /// the path between them. Its reason text is discarded.
        /// </summary>
        private bool TrafficLegClear(Vector3 start, Vector3 end)
        {
            if (!AllowsMovementPoint(start) || !AllowsMovementPoint(end)) return false;
            string ignored;
            NpcExitTraversal traversal = new NpcExitTraversal(
                new NpcExitTraversalPhysics(m_character, transform, ZDOID.None, false));
            return traversal.TryValidate(start, end, out ignored);
        }

        private bool TrafficBodyClear(Vector3 start, Vector3 end)
        {
            string ignored;
            return new NpcExitTraversalPhysics(m_character, transform, ZDOID.None, false)
                .HasBodyClearance(start, end, out ignored);
        }

        /// <summary>
        /// Tracks blocked episodes and returns true only on the first blocked call of an episode.
        /// For example, blocked at t=10 returns true, and blocked again at 10.5 returns false. A
        /// clear call at 11.2 with resetWhenClear ends the episode, because at least 1 s has passed
        /// since the last block.
        /// </summary>
        private bool UpdateTrafficEpisode(bool blocked, bool resetWhenClear)
        {
            if (!blocked)
            {
                if (resetWhenClear && Time.time - _trafficLastBlocked >= 1f)
                {
                    _trafficSince = -1f;
                    _hasTrafficStep = false;
                }
                return false;
            }
            _trafficLastBlocked = Time.time;
            if (_trafficSince >= 0f) return false;
            _trafficSince = Time.time;
            return true;
        }

        /// <summary>
        /// The request is spoken only after 1.5 s of a blocked episode, at most once every 30 s. It
        /// is not spoken when the blocker is seated, while the keeper is already speaking or in a
        /// social exchange, or during a world reaction.
        /// </summary>
        private void RequestTrafficSpace(bool seated = false)
        {
            if (seated || _npc == null || _trafficSince < 0f ||
                Time.time - _trafficSince < 1.5f ||
                Time.time < _nextTrafficRequest ||
                _npc.IsSpeechActive || Social.HasExchange || _worldReactionActive) return;
            _nextTrafficRequest = Time.time + 30f;
            _npc.Say("Could you move, please? I need to get through.", 4f, -1, false);
        }

        /// <summary>
        /// Once blocked for 1.5 s, a detour is tried first. Otherwise the keeper stops, resets the
        /// progress guard and asks for space. Any non-null player yields true, because the keeper
        /// either detours or waits.
        /// </summary>
        private bool YieldToPlayer(Player player, Vector3 heading)
        {
            if (player == null) return false;
            _hasTrafficStep = false;
            if (Time.time - _trafficSince >= 1.5f && TryTrafficDetour(heading)) return true;
            StopWalking();
            ResetProgressGuard();
            RequestTrafficSpace(player.IsAttached() || player.IsSitting());
            _locomotionMode = "YIELD (checking a route around player)";
            return true;
        }

        /// <summary>
        /// Finds the nearest resident or player that blocks the heading within reach, comparing
        /// squared distances. The offset to each character is split into forward, sideways and
        /// vertical parts for NpcTrafficPolicy.
        /// </summary>
        private Component TrafficBlocker(Vector3 heading, float reach)
        {
            Component blocker = null;
            float nearest = float.MaxValue;
            Vector3 side = Vector3.Cross(Vector3.up, heading);
            // The loaded resident snapshot is fetched at most once per frame and reused by later
            // calls in the same frame.
            if (_trafficSnapshotFrame != Time.frameCount || _trafficResidents == null)
            {
                _trafficResidents = RoleplayNpc.GetLoadedSnapshot();
                _trafficSnapshotFrame = Time.frameCount;
            }
            foreach (RoleplayNpc npc in _trafficResidents)
            {
                if (npc == null || npc == _npc || !npc.gameObject.activeInHierarchy) continue;
                RoleplayNpcAI ai = npc.GetComponent<RoleplayNpcAI>();
                // Residents with a seated collision exclusion are ignored, so seated diners never
                // count as blockers.
                if (ai != null && ai.HasSeatedCollisionExclusion) continue;
                Vector3 delta = npc.transform.position - transform.position;
                if (!NpcTrafficPolicy.Blocks(Vector3.Dot(delta, heading),
                        Vector3.Dot(delta, side), delta.y, reach) || delta.sqrMagnitude >= nearest) continue;
                blocker = npc;
                nearest = delta.sqrMagnitude;
            }
            // Players are checked after residents and replace the result only when they are
            // nearer, and dead or inactive players are skipped.
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead() || !player.gameObject.activeInHierarchy) continue;
                Vector3 delta = player.transform.position - transform.position;
                if (!NpcTrafficPolicy.Blocks(Vector3.Dot(delta, heading),
                        Vector3.Dot(delta, side), delta.y, reach) || delta.sqrMagnitude >= nearest) continue;
                blocker = player;
                nearest = delta.sqrMagnitude;
            }
            return blocker;
        }
    }
}
