/*
 * Lets a recruit offer a better diplomatic state to a negotiable foreign faction whose regiment
 * stands on a neighbouring cell. CanPerform finds that neighbour and checks the current relation
 * and the grudges on both sides. GetCommand wraps a passing check in a NegotiateCommand, and that
 * command runs CanPerform again when it executes. On execution, the command turns the grudges and
 * a trait-adjusted dissimilarity score into a success chance and a gold cost. It then pays the
 * gold as a gift, lowers the other side's grudge, and rolls to see whether the new state is
 * signed.
 */
using Aoiti.Parties;
using Aoiti.Maps;
using System.Linq;
using UnityEngine;
using PrivaDex;
using Aoiti.UI;
using Aoiti.Factions;
using System.Threading.Tasks;
using Aoiti.Traits;
using Aoiti.Diplomacy;

[CreateAssetMenu(menuName = "GameCore/Abilities/Diplomat related/new Diplomatic Negotiation Aa.")]
public class NegotiateActionAbility : ActionAbility
{
    [Header("The diplomatic state that is being offered")]
    public DiplomaticRelation newDiplomaticState;

    [Header("min Grudges for the self and the opponent to accept the offer")]
    public int maxSelfGrudge;
    public int maxOpponentGrudge;

    [Header("Trait required in the opponent regiment")]
    public Trait requiresOpponentWithTrait;

    [Header("Dissimilarity Score:\nThe settings to be used to calculate the dissimilarity")]
    public DiscriminationSettings discriminationSettings;
    [Header("Traits of the recruit that boosts the score")]
    public SerializableDictionary<Trait, float> bonusTable;

    [Header("Base gold cost. Usually higher")]
    public int baseGoldCost;

    [Header("Probability penalty upon lack of gold")]
    [Range(0,1)]
    public float lackOfGoldPenalty;

    [Header("Max grudge decrease upon gifting")]
    [Range(0,100)]
    public int grudgeImpactUponGift;



    /// <summary>
    /// The requirement description only shows the base cost, because the real cost depends on
    /// grudges and dissimilarity and is only known at execution.
    /// </summary>
    public override ActionAbility.Requirements GetRequirementDesc()
    {
        return new ActionAbility.Requirements(null, baseGoldCost);
    }

    /// <summary>
    /// Gives a flat probability of 1 and empty requirements; the real chance and cost are worked
    /// out later in AsyncExecuter.
    /// </summary>
    public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason,
        out Requirements reqs, out float prob)
    {
        reqs = new Requirements();

        if (CanPerform(recruit, out failReason, out var others, out var otherFaction))
        {
            command = new NegotiateCommand(recruit, this);
            prob = 1;
            return true;
        }
        else
        {
            command = null;
            prob = 0;
            return false;
        }
    }

    /// <summary>
    /// Returns the first neighbouring regiment that qualifies, together with its faction, so the
    /// command can negotiate with exactly that target.
    /// </summary>
    public bool CanPerform(Recruit recruit, out SmartString failReason, out Recruit[] others,
        out Faction otherFaction)
    {
        var cell = recruit.cell;
        var faction = recruit.faction;
        others = null;
        otherFaction = null;
        
        // Regiments are looked up through the faction's perceptedMap, so only regiments this
        // faction perceives can be negotiated with; the loop stops at the first match.
        foreach (var neighboureCoord in cell.Neighbours())
        {
            var reg = Regiment.GetRegimentAt(neighboureCoord, faction.perceptedMap);
            if (!reg.IsDestroyed())
            {
                var recruits = reg.recruits;
                // The regiment's faction is taken from its first non-null recruit; First throws if
                // every slot is null.
                var faction_cur = recruits.First(x => x != null).faction;
                if (faction_cur == faction) continue;
                if (!faction_cur.isNegotiable) continue;
                if (requiresOpponentWithTrait)
                {
                    if (!recruits.Any(x => x != null && x.HasTrait(requiresOpponentWithTrait))) continue;
                }
                others = recruits;
                otherFaction = faction_cur;
                break;
            }
        }
        if (others == null)
        {
            failReason = ActionAbility.FailReason.NoAgentNearby;
            return false;
        }

        // Both directions are read because each faction keeps its own relation entry and grudge
        // towards the other.
        var relation_self = faction.relations[otherFaction];
        var relation_opponent = otherFaction.relations[faction];
        // Relies on the ordering of DiplomaticRelation values: the check fails when the current
        // state already equals or exceeds the offered one.
        if (relation_self.diplomatic >= newDiplomaticState)
        {
            failReason = new SmartString($"Already {newDiplomaticState} with {otherFaction.naming.noun.SKTranslateFromString()}");
            return false;
        }
        // Both grudges must be below 50; this limit is separate from the maxSelfGrudge and
        // maxOpponentGrudge fields.
        if (relation_self.currentGrudge >= 50f || relation_opponent.currentGrudge >= 50f)
        {
            failReason = new SmartString("Grudge is too high between factions");
            return false;
        }
        failReason = null;
        return true;
    }



    public class NegotiateCommand : Command, IExposesRecruitAbility
    {
        Recruit recruit;

        NegotiateActionAbility ability;

        public ActionAbility Ability => ability;
        public Recruit Recruit => recruit;

        public NegotiateCommand(Recruit recruit, NegotiateActionAbility ability)
        {
            this.recruit = recruit;

            this.ability = ability;
        }

        /// <summary>
        /// returns the peace probability and the gold cost
        /// </summary>
        private (float peaceOutcome, int goldCost) CalculatePeaceOutcomeExponential(
            float ourGrudge, 
            float theirGrudge, 
            float dissimilarity, 
            int baseGold)
        {
            float peaceOutcome = Mathf.Clamp01(1f - theirGrudge / 50f - ourGrudge / 200f - dissimilarity / 100f);
            float logGoldCost = theirGrudge / 50f + ourGrudge / 200f + dissimilarity / 100f;
            int goldCost = (int)(baseGold * Mathf.Exp(logGoldCost));

            return (peaceOutcome, Mathf.RoundToInt(goldCost));
        }

        protected override async Task<CommandState> AsyncExecuter()
        {
            // Checks again at execution, because the neighbours or relations may have changed
            // since the command was made; if the check fails, the command returns Failed without
            // spending any gold.
            if (ability.CanPerform(recruit, out _ , out var others, out var otherFaction))
            {
                if (ability.animation != RecruitAction.none)
                {
                    recruit.animationController.Animate(ability.animation , recruit.cell, ability.animationDelayRange.RandomInRange());
                }
                var faction = recruit.faction;

                var dissimilarity = ability.discriminationSettings.CalculateDiscriminationScore(recruit, others);
                // deduce bonuses
                foreach (var bonus in ability.bonusTable)
                {
                    if (recruit.HasTrait(bonus.Key))
                    {
                        // Each matching trait lowers the dissimilarity by its bonus, so the score
                        // can go negative. That raises the chance before the 0 to 1 clamp and
                        // brings the cost below the base.
                        dissimilarity -= bonus.Value;
                    }
                }
                var relation_self = faction.relations[otherFaction];
                var relation_other = otherFaction.relations[faction];

                var tie = CalculatePeaceOutcomeExponential(relation_self.currentGrudge, relation_other.currentGrudge, dissimilarity: dissimilarity, baseGold: ability.baseGoldCost);
                float factor = 1;
                // penalise if no enough gold
                if (tie.goldCost > faction.wealth)
                {
                    factor = faction.wealth / (float)tie.goldCost;
                    tie.peaceOutcome -= ability.lackOfGoldPenalty;
                    tie.goldCost = faction.wealth;
                }
                    
                // gift the other faction
                otherFaction.relations[faction].AddGrudgeChange( Relation.GrudgeChangeReason.Gifts,
                    (int)(-ability.grudgeImpactUponGift * factor));
                // The gold moves to the other faction before the roll, so both the gift and its
                // grudge reduction apply even if the negotiation fails.
                faction.AddDropWealth(Faction.WealthChangeReason.Negotiation, -tie.goldCost);
                otherFaction.AddDropWealth(Faction.WealthChangeReason.Negotiation, tie.goldCost);

                if (Random.value < tie.peaceOutcome)
                {
                    // Sets the new diplomatic state on the negotiating faction's own relation
                    // entry.
                    faction.relations[otherFaction].diplomatic = ability.newDiplomaticState;
                    EventReporter.ReportMessage(MoreColors.coral, new Faction[] { faction, otherFaction },
                        (string)new SmartString($"Peace is signed between {faction.naming.noun} and {otherFaction.naming.noun}."), audioTag: "diplomacy");
                    EventReporter.LogPersonalHistory(recruit,
                        (string)new SmartString($"Successly negotiated peace between {faction.naming.noun} and {otherFaction.naming.noun}."));
                    recruit.experience += ability.experienceOnSuccess;
                    return CommandState.Succesful;
                }
                else
                {
                    EventReporter.ReportMessage(MoreColors.coral, faction,
                        (string)new SmartString($"Peace negotiation failed between {faction.naming.noun} and {otherFaction.naming.noun}."), audioTag: "diplomacy");
                    return CommandState.Failed;
                }
            }
            return CommandState.Failed;
        }
    }
}
