/*
 * Detects a resident stuck on a table after repeated route failures and moves it to a nearby floor
 * point when no character can see the move. RecordFailedRoute counts qualifying failures at one
 * spot. TickStuckRecovery checks every ten seconds whether the count, time span and position
 * justify a rescue, and RescueTo performs the move and resets the stranded and retry state.
 * CanRescue gathers the ownership and activity conditions a resident must meet before it may be
 * moved.
 */
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI
    {
        private void RecordFailedRoute(string reason)
        {
            // Only failures whose reason mentions a missing complete route or no movement progress
            // count, and at most one per ten seconds.
            if (string.IsNullOrEmpty(reason) || (!reason.Contains("no complete route") && !reason.Contains("made no movement progress")) ||
                Time.time - _strandedLast < 10f) { return; }
            // A new streak starts when none is recorded, when the resident is more than 0.5 units
            // from where the streak began, or when the previous failure is over 90 seconds old.
            // The count caps at 10.
            if (_strandedFailures == 0 || Vector3.Distance(transform.position, _strandedOrigin) > 0.5f ||
                Time.time - _strandedLast > 90f) { _strandedFailures = 0; _strandedSince = Time.time; _strandedOrigin = transform.position; }
            _strandedLast = Time.time;
            _strandedFailures = Mathf.Min(10, _strandedFailures + 1);
        }
        internal bool CanRescue(out string reason, bool allowRoutineMovement = false)
        {
            reason = "resident must be server-owned and free of danger, seating, sleep, meals and active interactions";
            // States other than Idle pass only when allowRoutineMovement is set and the resident
            // is not reserving, consuming or eating food.
            if (_npc == null || ZNet.instance == null || !ZNet.instance.IsServer() || _npc.View == null ||
                !_npc.View.IsValid() || !_npc.View.IsOwner() || m_character == null || m_character.IsDead() || _departing ||
                (_state != ResidentState.Idle && !(allowRoutineMovement && _state != ResidentState.ReservingFood &&
                 _state != ResidentState.ConsumingFood && _state != ResidentState.Eating))) { return false; }
            if (_harlotService || _worldReactionActive || _isSeated || _isSleeping || ConversationInviter != null ||
                HasWorkActivity || HasHomeServing || HasWorkSocial || IsDangerEventAt(transform.position) ||
                NpcProfessionProtocol.HasActiveTradeCustomer(_npc)) { return false; }
            return !NpcStockRequestProtocol.HasUnsettledQuote(_npc);
        }

        internal void RescueTo(Vector3 destination, string reason)
        {
            EnterIdle();
            ClearPoseExitRecovery();
            ClearBathExit();
            // The position is written to the rigidbody, the transform and the network object so
            // all three agree on the new spot.
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
            {
                // Velocities are only written on non-kinematic bodies.
                if (!body.isKinematic) { body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
                body.position = destination;
            }
            transform.position = destination;
            _npc.View.GetZDO().SetPosition(destination);
            _strandedFailures = 0;
            // Blocks another automatic rescue for 600 seconds and clears the navigation,
            // profession and bed retry state so routines start fresh.
            _recoveryAfter = Time.time + 600f;
            _navigationPreparationSource = null;
            _professionRetryAfter = 0f;
            _bedRetryTimer = 0f;
            RoleplayNPCPlugin.Log.LogInfo("[Recovery] " + _npc.DisplayName + ": " + reason + "; existing resident moved to " + destination);
        }

        private void TickStuckRecovery()
        {
            if (HasSkaldActivity) { return; }
            if (Time.time < _recoveryCheck) { return; }
            _recoveryCheck = Time.time + 10f;
            // Example: five failures recorded from t=100 to t=170 at the same spot pass at t=170,
            // because the count is at least 5, the span of 70 s is at least 60 s, and the last
            // failure is recent.
            if (_strandedFailures < 5 || Time.time - _strandedSince < 60f || Time.time - _strandedLast > 90f ||
                Time.time < _recoveryAfter || Vector3.Distance(transform.position, _strandedOrigin) > 0.5f ||
                !_npc.AutonomousEnabled || !CanRescue(out _)) { return; }
            if (!RecoverySpotUnobserved(transform.position)) { return; }
            int mask = LayerMask.GetMask("piece", "static_solid", "Default", "terrain");
            // Rescue applies only when a short downward ray lands on a piece whose name contains
            // "table" and that has no attached rigidbody.
            if (!Physics.Raycast(transform.position + Vector3.up * TerritoryPathEpsilon, Vector3.down, out RaycastHit hit, 0.5f, mask, QueryTriggerInteraction.Ignore)) { return; }
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            if (piece == null || !piece.name.ToLowerInvariant().Contains("table") || hit.collider.attachedRigidbody != null) { return; }
            // Once the table check passes, further attempts wait 60 seconds even if none of the
            // probes below succeeds.
            _recoveryAfter = Time.time + 60f;
            for (int attempt = 0; attempt < 16; attempt++)
            {
                // Attempts 0–7 probe eight directions 45° apart at 2 units, and attempts 8–15
                // repeat them at 3 units. For example, attempt 10 is 90° at distance 3.
                Vector3 direction = Quaternion.AngleAxis(attempt % 8 * 45f, Vector3.up) * Vector3.forward;
                // The resident moves to the floor point itself. The TryNearPlayer result only has
                // to exist and allow movement, and the line from body to point must be clear.
                if (NpcSafePlacement.TryFloor(transform.position + direction * (attempt < 8 ? 2f : 3f), 2f, out Vector3 point) &&
                    AllowsMovementPoint(point) && NpcSafePlacement.TryNearPlayer(point, direction, out Vector3 rescue) &&
                    AllowsMovementPoint(rescue) &&
                    !Physics.Linecast(transform.position + Vector3.up * 0.5f, point + Vector3.up * 1.5f, mask, QueryTriggerInteraction.Ignore) &&
                    RecoverySpotUnobserved(point))
                { RescueTo(point, "automatic recovery after repeated route failures on furniture"); return; }
            }
        }

        private bool RecoverySpotUnobserved(Vector3 point)
        {
            int observers = 0;
            foreach (ZDO observer in ZNet.instance.GetAllCharacterZDOS()) {
                // With 33 or more character objects the spot counts as observed, so no rescue
                // happens in that case.
                if (++observers > 32 || !RecoveryHiddenFrom(observer.GetPosition(), point)) { return false; }
            }
            return Player.m_localPlayer == null || RecoveryHiddenFrom(Player.m_localPlayer.transform.position, point);
        }

        private static bool RecoveryHiddenFrom(Vector3 observer, Vector3 point)
        {
            float distance = Vector3.Distance(observer, point);
            // At 64 units or more the point counts as hidden, and under 10 units as seen. In
            // between, every eye point must have its feet, waist and head sight lines blocked.
            if (distance >= 64f) { return true; }
            if (distance < 10f) { return false; }
            int mask = LayerMask.GetMask("piece", "static_solid", "Default", "terrain");
            for (int eye = 0; eye < 5; eye++)
            {
                Vector3 eyePoint = observer + Vector3.up * ConversationDistance;
                // Eye 0 sits directly above the observer, and eyes 1–4 are offset 4 units at 0°,
                // 90°, 180° and 270°.
                if (eye > 0) { eyePoint += Quaternion.AngleAxis((eye - 1) * 90f, Vector3.up) * Vector3.forward * 4f; }
                bool feet = Physics.Linecast(eyePoint, point + Vector3.up * 0.2f, mask, QueryTriggerInteraction.Ignore);
                bool middle = Physics.Linecast(eyePoint, point + Vector3.up * 0.8f, mask, QueryTriggerInteraction.Ignore);
                bool head = Physics.Linecast(eyePoint, point + Vector3.up * ConversationDistance, mask, QueryTriggerInteraction.Ignore);
                if (!feet || !middle || !head) { return false; }
            }
            return true;
        }
    }
}
