namespace RoleplayNPCs
{
    /// <summary>
    ///Constructs trader offers with the native game's complete purchase schema.
    /// </summary>
    internal static class NpcTradeOfferFactory
    {
        internal static Trader.TradeItem Create(ItemDrop drop, int stack, int price, string name)
        {
            return new Trader.TradeItem { m_prefab = drop, m_stack = stack, m_price = price, m_requiredGlobalKey = string.Empty, m_buyKey = string.Empty, m_incrementKey = string.Empty, m_buyPlayerEffects = new EffectList(), m_name = name ?? string.Empty, m_tooltip = string.Empty };
        }
    }
}
