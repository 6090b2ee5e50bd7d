/*
 * Keeps one faction's one-way view of another: diplomatic stance, trade policy, embassy and
 * consulate flags, queued proposals and a grudge score, stored in thisNation.relations under
 * otherNation. Setting the diplomatic stance also writes it into the reverse relation, creating
 * that relation if it is missing, so both sides agree. Trade and grudge are per side: trade
 * changes wait in pendingTradePolicy until ApplyPendingChanges runs. Grudge changes gather per
 * reason in grudgeChanges and are only added to currentGrudge on the next
 * ApplyGrudgeChangesAndRecalculate call. A grudge that rises to the threshold declares war.
 */
using Aoiti.Siccity.SerializableCallback;
using Aoiti.UI;
using PrivaDex;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Diplomacy
{
    [Serializable]
    public class Relation
    {
        [field: SerializeReference] public Factions.Faction thisNation { get; private set; }
        [field: SerializeReference] public Factions.Faction otherNation { get; private set; }
        [SerializeField] DiplomaticRelation _diplomatic; public DiplomaticRelation diplomatic
        {
            get => _diplomatic;
            set //If setting this, will also set the inverse
            {
                // If either faction is not negotiable, any requested stance becomes Neutral, and
                // that is also what the reverse relation receives.
                if (!thisNation.isNegotiable || !otherNation.isNegotiable)
                {
                    value = DiplomaticRelation.Neutral;
                }

                // The reverse side's backing field is written directly, not through this setter,
                // so the two setters do not call each other in a loop.
                _diplomatic = value;

                //will set the inverse
                if (!otherNation.relations.ContainsKey(thisNation))
                    otherNation.relations[thisNation] = new Relation(otherNation, thisNation, value);
                else
                    otherNation.relations[thisNation]._diplomatic = value;

                // Going to war queues a boycott on both sides, but only as a pending policy; the
                // applied trade does not change until ApplyPendingChanges runs. This line reads
                // thisNation.relations[otherNation], so this relation must already be registered
                // there.
                if(value == DiplomaticRelation.AtWar)
                {
                    otherNation.relations[thisNation].pendingTradePolicy = TradeRelation.Boycott;
                    thisNation.relations[otherNation].pendingTradePolicy = TradeRelation.Boycott;
                }
            }
        }
        
        /// <summary>
        /// pendingTradePolicy holds the trade policy that ApplyPendingChanges will apply next.
        /// </summary>
        [SerializeField] TradeRelation _trade; [SerializeField] public TradeRelation pendingTradePolicy;
        [SerializeField] public bool HasEmbassy;
        [SerializeField] bool _hasTradeConsulate; public bool HasTradeConsulate { get => _hasTradeConsulate; set => _hasTradeConsulate = value; }

        [SerializeField] public TradeRelation trade
        {
            get => _trade;
            set
            {
                // Non-negotiable factions always trade as Regulated, whatever value is asked for.
                if (!thisNation.isNegotiable || !otherNation.isNegotiable)
                {
                    value = TradeRelation.Regulated;
                }
                _trade = value;
                // A direct assignment also overwrites the queued policy, so any earlier pending
                // change is dropped.
                if (pendingTradePolicy != value) 
                {
                    pendingTradePolicy = value;
                }
            }
        }

        /// <summary>
        /// These checks depend on the declared order of the enum values, not on exact matches.
        /// </summary>
        bool InAlliance => diplomatic >= DiplomaticRelation.Alliance;
        bool InDefensivePact => diplomatic >= DiplomaticRelation.DefensivePact;
        bool AtWar => diplomatic <= DiplomaticRelation.AtWar;
        bool AtPeace => diplomatic > DiplomaticRelation.Neutral;

        bool SentEmbassyTo => HasEmbassy;
        /// <summary>
        /// The Received checks read the other faction's relation back toward this one, and expect
        /// that entry to exist.
        /// </summary>
        bool ReceivedEmbassyFrom => otherNation.relations[thisNation].HasEmbassy;
        bool SentTradeConsulateTo => HasTradeConsulate;
        bool ReceivedTradeConsulateFrom => otherNation.relations[thisNation].HasTradeConsulate;
        bool Boycotting => trade >= TradeRelation.Boycott;
        bool BoycottedBy => otherNation.relations[thisNation].Boycotting;
        public static bool Boycoting(Factions.Faction thisFaction, Factions.Faction otherFaction)
        {
            // A faction is never treated as boycotting or at war with itself. It always counts as
            // its own ally and at peace with itself.
            if (thisFaction == otherFaction) return false;

            return thisFaction.relations[otherFaction].Boycotting;
        }
        public static bool AreDefensiveAllies(Factions.Faction faction1, Factions.Faction faction2)
        {
            if (faction1 == faction2) return true;

            return faction1.relations[faction2].InDefensivePact;
        }
        public static bool AreAtPeace(Factions.Faction faction1, Factions.Faction faction2)
        {
            if (faction1 == faction2) return true;


            return faction1.relations[faction2].AtPeace;
        }
        public static bool AreSameOrAllies(Factions.Faction faction1, Factions.Faction faction2)
        {
            if (faction1 == faction2) return true;

            return faction1.relations[faction2].InAlliance;
        }
        public static bool AreAtWar(Factions.Faction faction1, Factions.Faction faction2)
        {
            if (faction1 == faction2) return false;

            return faction1.relations[faction2].AtWar;
        }

        /// <summary>
        /// SerializeReference lets Unity store the IProposal instances by their concrete runtime
        /// types.
        /// </summary>
        [SerializeReference] public List<IProposal> _awaitingProposals = new List<IProposal>();

        public List<IProposal> awaitingProposals => _awaitingProposals;
        public SerializableDictionary<GrudgeChangeReason, float> grudgeChanges = new SerializableDictionary<GrudgeChangeReason, float>();

        public enum GrudgeChangeReason
        {
            Battles,
            CulturalDifferences,
            Trespassing,
            Monopoly,
            BorderDisputes,
            Expansion,
            Trade,
            TradePolicy,
            War,
            Raiding,
            Gifts
        }

        public const int GRUDGE_TRESHOLD_FOR_WAR = 50;
        [SerializeField] float _grudge; public float currentGrudge
        {
            get => _grudge;
            set
            {
                float oldGrudge = _grudge;
                // The grudge stays within 0 to 100, so a large negative sum stops at 0.
                value = Mathf.Clamp(value, 0f, 100f);
                _grudge = value;

                // War is declared only when the grudge crosses the threshold upward while the
                // stance is Neutral or better. For example, 45 plus 8 gives 53 and triggers war;
                // going from 53 to 60 does not trigger it again.
                if (oldGrudge < GRUDGE_TRESHOLD_FOR_WAR && value >= GRUDGE_TRESHOLD_FOR_WAR && diplomatic >= DiplomaticRelation.Neutral)
                {
                    diplomatic = DiplomaticRelation.AtWar;
                    EventReporter.ReportMessage(Color.red, GameManager.main.allFactions.ToArray(), (string)new SmartString($"War declared! {thisNation.naming.noun} declares war on {otherNation.naming.noun}.", null, true), false, true, "", "war", true);
                }
            }
        }
        public void ApplyGrudgeChangesAndRecalculate()
        {
            // Changes gathered since the last call are applied and cleared first, then new ones
            // are queued for the next call, so each entry takes effect one round late.
            float netGrudgeChange = grudgeChanges.Values.Sum();
            currentGrudge += netGrudgeChange;
            grudgeChanges.Clear();

            // Both operands are ints, so this is integer division. For example, 25 disputed cells
            // give 25/12 = 2.
            AddGrudgeChange(GrudgeChangeReason.BorderDisputes, CalculateBorderDisputes(out var disputedCells) / BORDERDISPUTEDIVIDER);


            if (diplomatic < DiplomaticRelation.Neutral)
            {
                // While the stance is below Neutral, the grudge pulls back toward a middle value.
                // At grudge 60 this adds (int)(-5+3) = -2; at grudge 24 it adds (int)(-2+3) = 1.
                AddGrudgeChange(GrudgeChangeReason.War, (int)(-currentGrudge / 12f + 3));
            }

            ApplyTradePolicyDependentGrudgeChange();
        }
        void ApplyTradePolicyDependentGrudgeChange()
        {
            // This uses the other faction's trade toward this one, so being boycotted adds 2 per
            // round. Any trade value not listed adds -5.
            if (otherNation.relations.TryGetValue(thisNation, out var otherRelations))
            {
                switch (otherRelations.trade)
                {
                    case TradeRelation.Boycott:
                        AddGrudgeChange(GrudgeChangeReason.TradePolicy, 2);
                        break;

                    case TradeRelation.HeavilyRegulated:
                        AddGrudgeChange(GrudgeChangeReason.TradePolicy, 1);
                        break;
                    case TradeRelation.Regulated:
                        AddGrudgeChange(GrudgeChangeReason.TradePolicy, 0);
                        break;
                    case TradeRelation.Unregulated:
                        AddGrudgeChange(GrudgeChangeReason.TradePolicy, -1);
                        break;
                    default:
                        AddGrudgeChange(GrudgeChangeReason.TradePolicy, -5);
                        break;
                }

            }
        }
        const int CULTURALDIFFERENCEDIVIDER = 1;
        const int BORDERDISPUTEDIVIDER = 12;
        public void AddGrudgeChange(GrudgeChangeReason reason, float amount)
        {
            // Amounts for the same reason add up until ApplyGrudgeChangesAndRecalculate sums and
            // clears them.
            grudgeChanges[reason] = grudgeChanges.GetValueOrDefault(reason, 0f) + amount;
        }
        /// <summary>
        /// The count is taken per pair of towns, so a cell near several town pairs adds to the
        /// count more than once. The output set holds each position only once.
        /// </summary>
        public int CalculateBorderDisputes(out HashSet<Vector3> conflictingCells)
        {
            int disputedCells = 0;
            conflictingCells = new HashSet<Vector3>();
            foreach (var thisNationTown in thisNation.towns)
            {
                foreach (var otherNationTown in otherNation.towns)
                {
                    var disputedCells2 = thisNationTown.cellsInVicinity.Keys.Intersect(otherNationTown.cellsInVicinity.Keys);
                    disputedCells += disputedCells2.Count();
                    conflictingCells.AddRange(disputedCells2.Select(cell => (Vector3)cell));
                }
            }
            return disputedCells;
        }

        public Relation(Factions.Faction thisNation, Factions.Faction otherNation, DiplomaticRelation starterRelation = DiplomaticRelation.Neutral, TradeRelation starterTrade = TradeRelation.Regulated, bool hasEmbassy = false, bool hasTradeConsulate = false, int grudge = 5)
        {
            this.thisNation = thisNation;
            this.otherNation = otherNation;

            // Registration comes before the diplomatic assignment, because that setter reads
            // thisNation.relations[otherNation]. A reverse relation built inside the setter then
            // finds this entry and just writes its _diplomatic.
            thisNation.relations[otherNation] = this;
            HasTradeConsulate = hasTradeConsulate;

            diplomatic = starterRelation;
            trade = starterTrade;
            HasEmbassy = hasEmbassy;
            // The starting grudge also goes through the threshold check, so a value of 50 or more
            // declares war right away.
            currentGrudge = grudge;

            // Aligns the queued policy with the applied one, so the new relation starts with
            // nothing pending.
            pendingTradePolicy = trade;
        }

        public void ApplyPendingChanges()
        {
            // This goes through the trade setter, so the non-negotiable rule is applied again
            // here.
            trade = pendingTradePolicy;
        }
    }

}
