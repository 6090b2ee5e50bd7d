/*
 * Carries a request from one faction to change its diplomatic relation with another and settles it
 * against both factions' relation records. Send leaves at most one pending diplomatic proposal
 * from the sender in the receiver's queue, and may accept at once. Accept writes the new relation
 * to both sides together, then prunes queued proposals in both directions. Refuse and the Remove
 * helpers only take entries out of the queues. The relation enum is compared by its ordering
 * throughout.
 */
using Aoiti.Parties;
using System.Collections.Generic;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using System;
using Debug = UnityEngine.Debug;
using System.Linq;

[System.Serializable]
public struct DiplomaticProposal : IProposal
{
    public Faction from;
    public Faction to;
    public DiplomaticRelation newRelation;
    public bool checkSpontaneity;

    public DiplomaticProposal(Faction from, Faction to, DiplomaticRelation newRelation, bool checkSpontaneity = false)
    {
        this.from = from;
        this.to = to;
        this.newRelation = newRelation;
        this.checkSpontaneity = checkSpontaneity;
    }

    /// <summary>
    /// The proposal is rebuilt with checkSpontaneity false, so removal depends on the queue's
    /// equality check matching a value built that way.
    /// </summary>
    public static void RemoveProposal(Faction from, Faction to, DiplomaticRelation newRelation)
    {
        if (to.relations.Contains(from))
        {
            to.relations[from].awaitingProposals.Remove(new DiplomaticProposal(from, to, newRelation));
        }
    }
    public static void RemoveProposal(DiplomaticProposal dp)
    {
        if (dp.to.relations.Contains(dp.from))
        {
            dp.to.relations[dp.from].awaitingProposals.Remove(dp);
        }
    }
    public void RemoveProposal()
    {
        if (to.relations.Contains(from))
        {
            to.relations[from].awaitingProposals.Remove(this);
        }
    }
    public void Send()
    {
        // This creates a Neutral entry on the receiver's side only, so later indexing of
        // to.relations[from] cannot miss.
        if (!to.relations.Contains(from))
            to.relations[from] = new(to, from, DiplomaticRelation.Neutral);

        // Every earlier diplomatic proposal from this sender is dropped first, so a new one
        // replaces rather than joins them.
        to.relations[from].awaitingProposals.RemoveAll(x => x is DiplomaticProposal);

        // With checkSpontaneity set, a request for a lower relation value than the sender
        // currently holds is accepted on the spot instead of queued.
        if (checkSpontaneity && isSpontaneouslyAccepted)
            Accept();
        else
            to.relations[from].awaitingProposals.Add(this);
    }
    public bool isSpontaneouslyAccepted =>
        newRelation < from.relations[to].diplomatic;
    /// <summary>
    /// A relation at or below the sender's threshold needs no embassy; anything above it requires
    /// the sender's side to have one.
    /// </summary>
    public bool isAcceptable =>
        newRelation <= from.MIN_DIPRELATION_WITHOUT_AMBASSADOR ||
        from.relations[to].HasEmbassy;
    public bool Accept()
    {
        var oldRelation = from.relations[to].diplomatic;
        if (isAcceptable)
        {
            // Both sides are set together so the relation stays symmetric, and war also removes
            // embassies on both sides.
            from.relations[to].diplomatic = to.relations[from].diplomatic = newRelation;
            if (newRelation == DiplomaticRelation.AtWar)
                from.relations[to].HasEmbassy = to.relations[from].HasEmbassy = false;

            // If the relation value dropped, queued proposals with a higher value are purged; if
            // it rose, those with a lower value go. For example, moving from 3 to 1 clears queued
            // proposals of 2 or 3 in both directions.
            RemoveOpposite(oldRelation > newRelation, oldRelation < newRelation);
            Remove(oldRelation > newRelation, oldRelation < newRelation);
            return true;
        }
        else
        {
            Remove();
            return false;
        }
    }
    /// <summary>
    /// Refusing drops this proposal and the mirrored one from the receiver to the sender with the
    /// same relation, without touching any relation.
    /// </summary>
    public void Refuse()
    {
        Remove();
        RemoveOpposite();
    }
    /// <summary>
    /// Every queued item is cast to DiplomaticProposal, so the receiver's queue is assumed to hold
    /// only that type when this runs.
    /// </summary>
    public void Remove(bool better = false, bool worse = false)
    {
        to.relations[from].awaitingProposals.Remove(this);
        var thisRelation = newRelation;
        to.relations[from].awaitingProposals.RemoveAll(x =>
        {
            var diplomaticRelation = ((DiplomaticProposal)x).newRelation;
            return (better && diplomaticRelation > thisRelation) || (worse && diplomaticRelation < thisRelation);
        });
    }
    public void RemoveOpposite(bool better = false, bool worse = false)
    {
        from.relations[to].awaitingProposals.Remove(new DiplomaticProposal(to, from, newRelation));
        var thisRelation = newRelation;
        from.relations[to].awaitingProposals.RemoveAll(x =>
        {
            var diplomaticRelation = ((DiplomaticProposal)x).newRelation;
            return (better && diplomaticRelation > thisRelation) || (worse && diplomaticRelation < thisRelation);
        });
    }
}
