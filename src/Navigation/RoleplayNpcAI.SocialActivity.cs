/*
 * Wraps this resident's social-activity helper and ranks the candidates for work-time
 * conversations. Social is created on first use with a host that points back to this AI.
 * ConversationPartner and ConversationInviter use that host to map the helper's partner and
 * reserver back to their AI instances. Starting and ticking speech goes through the helper, and
 * _stateTimer is kept at the time left until the helper's deadline, with a floor of one second.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoleplayNPCs
{
    public sealed partial class RoleplayNpcAI
    {
        private NpcSocialActivity Social => _social ?? (_social = new NpcSocialActivity(new SocialActivityHost(this)));
        private RoleplayNpcAI ConversationPartner => Social.Partner == null ? null :
            ((SocialActivityHost)Social.Partner.Host).Ai;
        private RoleplayNpcAI ConversationInviter => Social.ReservedBy == null ? null :
            ((SocialActivityHost)Social.ReservedBy.Host).Ai;
        private void BeginConversationSpeech() {
            Social.BeginSpeech();
            _stateTimer = Mathf.Max(1f, Social.Deadline - Time.time);
        }

        private bool TickConversationSpeech(float dt) {
            bool speaking = Social.TickSpeech(dt);
            if (!speaking) { _stateTimer = Mathf.Max(1f, Social.Deadline - Time.time); }
            return speaking;
        }

        /// <summary>
        /// Each candidate's rank is computed once, before sorting, so its random component stays
        /// fixed for the whole sort. Drawing a new random number on every comparison would give the
        /// sort an inconsistent comparer.
        /// </summary>
        private void OrderSocialCandidatesByBond()
        {
            NpcRelationshipBook book = NpcRelationships.Read(_npc);
            Dictionary<Transform, double> ranks = new Dictionary<Transform, double>();
            foreach (Transform candidate in _workSocialCandidates)
            {
                if (candidate == null) { continue; }
                RoleplayNpc npc = candidate.GetComponent<RoleplayNpc>();
                Player player = candidate.GetComponent<Player>();
                string id = npc != null ? NpcRelationships.NpcId(npc) :
                    (player != null ? NpcRelationships.PlayerId(player) : "");
                NpcRelationship relationship = NpcRelationships.Find(book, id);
                // A found relationship is first advanced to the current day, then its closeness is
                // read; a missing one counts as closeness 0.
                if (relationship != null) { NpcRelationshipPolicy.Advance(relationship, NpcRelationships.Day); }
                int closeness = relationship == null ? 0 : relationship.closeness;
                ranks[candidate] = NpcSocialAffinityPolicy.Rank(closeness,
                    _completedWorkConversations.Contains(candidate),
                    Random.Range(0.000001f, 1f));
            }
            // Sorts ascending by rank and puts null entries last. Equal ranks fall back to
            // distance, with the nearer candidate first, using squared magnitude to avoid a square
            // root.
            _workSocialCandidates.Sort((a, b) => {
                if (a == null) { return b == null ? 0 : 1; }
                if (b == null) { return -1; }
                int bondComparison = ranks[a].CompareTo(ranks[b]);
                if (bondComparison != 0) { return bondComparison; }
                return (a.position - transform.position).sqrMagnitude
                    .CompareTo((b.position - transform.position).sqrMagnitude);
            });
        }
    }
}
