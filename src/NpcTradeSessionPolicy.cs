/*
 * Accepts a trade-open reply only when its nonzero id matches, the NPC is the same, the time has
 * not expired, the player is ready and no other shop is open.
 */
namespace RoleplayNPCs
{
    internal static class NpcTradeSessionPolicy
    {
        internal static bool AcceptOpenReply(long expected, long received, bool sameNpc, float now, float expires, bool playerReady, bool otherShopOpen)
        {
            return expected != 0 && received == expected && sameNpc &&
                now <= expires && playerReady && !otherShopOpen;
        }
    }
}
