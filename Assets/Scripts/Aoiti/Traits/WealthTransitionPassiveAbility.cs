/*
 * Moves town recruits up or down an ordered ladder of wealth traits. At each cycle end the
 * per-capita trade value of the town becomes a base score. Trait, town and type contributions are
 * added to it, and the absolute total is used as the chance to step one rung in the direction of
 * its sign. The ChangeWealth family moves a rung directly with no randomness. GetWealthLevel reads
 * the current rung.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using System.Linq;
using Aoiti.Maps;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/new Wealth Transition Pa.")]
    public class WealthTransitionPassiveAbility : Ability, ICycleEndAbility
    {
        [Header("if the age of the trait is below this, the change is not considered.")] 
        public int wealthTraitsMinAgeForChange = 3;
        [Header("market price sum of all sales")] 
        public AnimationCurve OutgoingSalesSumToWealthScore;
        [Header("this table indicates how existing traits of the citizen contribute to direction of wealth change.\nForexample, rich trait is negative bec he is already rich and riches are spent")] 
        public SerializableDictionary<Trait, float> SelfTraitToScoreContribution;
        [Header("this table indicates how existing traits of the other citizens in the town contribute to direction of wealth change.\nForexample, rich trait is negative bec rich makes living more expensive.")] 
        public SerializableDictionary<Trait, float> OthersTraitsToScoreContribution;
        [Header("higher educated units get more money")]
        public SerializableDictionary<RecruitType, float> recruitTypeToScoreContribution;
        public SerializableDictionary<Trait, float> traitToBaseScore;
        [Header("list of wealth traits in order of wealth")]
        public List<Trait> wealthTraits;

        public void IncreaseWealth(Recruit rec)
        {
            ChangeWealth(rec, 1, 2);
        }
        public void DecreaseWealth(Recruit rec)
        {
            ChangeWealth(rec, -1, 2);
        }
        public bool TryIncreaseWealth(Recruit rec)
        {
            return ChangeWealth(rec, 1, 2);
        }
        public bool TryDecreaseWealth(Recruit rec)
        {
            return ChangeWealth(rec, -1, 2);
        }

        /// <summary>
        /// If the recruit holds a ladder trait, it moves one rung in the given direction and
        /// returns false when that would leave the list. For example, with 4 traits, rung 3 and
        /// direction 1 gives index 4, so nothing changes. If the recruit holds no ladder trait, it
        /// is given wealthTraits[defaultTraitIdx + direction], which is index 3 with the defaults.
        /// </summary>
        public bool ChangeWealth(Recruit rec, int direction = 1, int defaultTraitIdx = 2)
        {
            if(wealthTraits.FirstOrNot(x => rec.traitManager.Contains(x), out var currTrait))
            {
                int nextTraitIdx = wealthTraits.IndexOf(currTrait) + direction;
                if(nextTraitIdx >= 0 && nextTraitIdx < wealthTraits.Count)
                {
                    rec.traitManager.Remove(currTrait);
                    rec.traitManager.Add(wealthTraits[nextTraitIdx]);
                    return true;
                }
            }
            else
            {
                var newTrait = wealthTraits[defaultTraitIdx + direction];
                rec.traitManager.Add(newTrait);
                return true;
            }
            return false;
        }

        public int GetWealthLevel(Recruit rec)
        {
            // Returns -1 when the recruit holds no ladder trait.
            return wealthTraits.FindIndex(x => rec.traitManager.Contains(x));
        }

        public void OnCycleEndAbility(Recruit thisRecruit, int traitAge)
        {
            if (thisRecruit.town)
            {
                var logisticsLevel = thisRecruit.town.logistics.level;
                var popCount = thisRecruit.town.population;
                // For each merchant on a chained route, this adds up the last turn's sell and buy
                // prices at this town, then maps the sum through the curve.
                var wealthScore = OutgoingSalesSumToWealthScore.Evaluate(thisRecruit.town.chainedTradeRouteMerchants
                    .Sum(x => 
                    {
                        if (GameManager.main.tradeManager.MerchantToChainedRoute.TryGetValue(x, out var cr))
                            return cr.tradeResultsLastTurn.TryGetValue(thisRecruit.town, out var res) ? res.sellPrice + res.buyPrice : 0;
                        return 0;
                    })
                    
                    );
                // Dividing by the population makes this a per-capita figure, so larger towns need
                // more trade for the same score.
                wealthScore /= popCount;

                var bucks = wealthTraits.Where(x => thisRecruit.traitManager.Contains(x));
                var currTrait = bucks.FirstOrDefault();
                if (!currTrait)
                {
                    // A recruit with no wealth trait gets the first ladder trait among its type's
                    // starter traits and skips the change this cycle. First throws if that type
                    // has none.
                    thisRecruit.AddTrait(thisRecruit.type.starterTraits.First(x => wealthTraits.Contains(x)));
                    return;
                }
                else if (bucks.Count() > 1)
                {
                    // Only the first match in ladder order is kept, which gives the invariant of
                    // one wealth trait per recruit.
                    thisRecruit.traitManager.RemoveAll(bucks.Skip(1));
                }
                // The indexer value is compared as the trait's age, so a recruit stays on a new
                // rung for at least this many cycles.
                if (thisRecruit.traitManager[currTrait] < wealthTraitsMinAgeForChange) return;


                var score = wealthScore + traitToBaseScore[currTrait];
                // The recruit itself is excluded. A trait held by several townspeople counts once
                // per holder, so 4 holders at -0.1 each add -0.4.
                var others = thisRecruit.town.allRecruits.SelectMany(x => x == thisRecruit ? new Trait[] { } : x.allTraits);
                var self = thisRecruit.allTraits;
                foreach (var trait in others)
                {
                    score += OthersTraitsToScoreContribution.GetValueOrDefault(trait, 0f);
                }
                foreach (var trait in self)
                {
                    score += SelfTraitToScoreContribution.GetValueOrDefault(trait, 0f);
                }
                score += recruitTypeToScoreContribution.GetValueOrDefault(thisRecruit.type, 0f);
                // The absolute score is the step chance. A score of 0.3 moves one rung toward
                // richer 30% of the time, a score of -1.5 always moves one rung toward poorer, and
                // 0 never moves.
                if (Random.Range(0f, 1f) < Mathf.Abs(score))
                {
                    var newWealthTraitIndex = wealthTraits.IndexOf(currTrait);
                    newWealthTraitIndex += (int)Mathf.Sign(score);
                    // At either end of the ladder the step is dropped, so the recruit stays on
                    // that rung.
                    if(newWealthTraitIndex >= 0 && newWealthTraitIndex < wealthTraits.Count)
                    {
                        thisRecruit.traitManager.Remove(currTrait);
                        thisRecruit.traitManager.Add(wealthTraits[newWealthTraitIndex]);
                    }
                }
            }
        }
    }
}
