/*
 * Carries a request to change the trade relation between two factions; it is always accepted
 * spontaneously, and refusing does nothing.
 */
using Aoiti.Parties;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Debug = UnityEngine.Debug;

public struct TradeProposal : IProposal
{
    Faction from;
    Faction to;
    TradeRelation newRelation;

    public TradeProposal(Faction from, Faction to, TradeRelation newTradeRelation)
    {
        this.from = from;
        this.to = to;
        newRelation = newTradeRelation;
    }
    public bool isSpontaneouslyAccepted => true;
    public bool isAcceptable =>
        from.relations[to].HasTradeConsulate || newRelation <= from.MIN_TRADERELATION_WITHOUT_CONSULATE;
    /// <summary>
    /// Only the sender's side of the relation is updated, unlike diplomatic proposals, which update
    /// both sides.
    /// </summary>
    public bool Accept()
    {
        if (isAcceptable)
        {
            from.relations[to].trade = newRelation;
            return true;
        }
        return false;
    }

    public void Refuse()
    {
    }
}
