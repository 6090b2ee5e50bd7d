/*
 * Configures how town population growth changes each turn and how a new citizen is produced from a
 * parent. ApplyContributionToPopGrowth first applies the change stored on the previous call to
 * town.popGrowth. It then computes and stores the next change from clamped per-citizen trait sums,
 * degradation and a cap that depends on population. CreateNewCitizen picks a child type from the
 * parent's type and, if the base transition succeeds on the parent, creates the child in the
 * parent's town or small regiment with configured and inherited traits.
 */
using System.Collections.Generic;
using System.Linq;
using Aoiti.Parties;
using Aoiti.Traits;
using GameCore;
using UnityEngine;
using AYellowpaper.SerializedCollections;
using Aoiti.Maps;


[CreateAssetMenu(menuName = "GameCore/new Population growth settings")]
public class PopGrowthSettings : ScriptableObject
{
    [SerializeField]
    public TraitTransition baseTransition;

    [Header("One of these are picked to generate the new recruit.")]
    public SerializableDictionary<RecruitType, RecruitType> recruitTypesToPickFrom;

    [Header("These traits are added to the child.")]
    public Trait[] traitsToAddToChild;

    [Header("Any of these traits found in parent will be copied to the child.")]
    public Trait[] traitsToCarryToChild;

    [Header("Pop growth contributing traits.")]
    public SerializableDictionary<Trait, float> traitsToPopGrowth;

    [Header("if the population is zero, pop growth can be zero.")]
    public bool zeroIfTownZeroPop;

    [Header("positive value decreases the pop growth by that amount per turn.")]
    public float degredationPerTurn;
    public bool onlyInTown = true;

    [Header("Limit the contribution of each citizen. Useful for too many negatives")]
    public MinMax limitContributionPerCitizen = new MinMax(0f, 99f);

    [Header("Population size where growth should start slowing down.")]
    [Tooltip("Towns at or below this population use the full growth cap. Growth begins falling after this population.")]
    public int sweetSpotPop = 5;

    [Header("Maximum growth cap before population falloff.")]
    [Tooltip("Upper limit used before the town passes the sweet spot. If this is too high, the sweet spot may shift upward because raw growth is not capped yet.")]
    public float maxGrowthCap = 35;

    [Header("How quickly growth cap falls after the sweet spot.")]
    [Tooltip("Higher values make large towns slow down faster after the sweet spot.")]
    public float falloffPerPop = 4;

    [Header("How much raw growth still helps after the cap.")]
    [Tooltip("0 means only the population cap matters. 0.1 means 10% of the raw growth is added back to the cap.")]
    public float growthLeak = 0.1f;


    public float ApplyContributionToPopGrowth(Town town)
    {
        // The change computed on the previous call is applied now, so each result only affects
        // popGrowth one call later.
        town.popGrowth += town.popGrowthChangeNextTurn;



        int citizens = 0;
        float growth = 0;
        foreach(var r in town.allRecruits)
        {
            citizens += 1;


            float citizen_contribution = 0;
            foreach(var t in r.allTraits)
            {
                citizen_contribution += this.traitsToPopGrowth.GetValueOrDefault(t, 0);
            }

            // Clamping limits each citizen separately: with the default 0..99 range, a citizen
            // whose traits sum to -5 contributes 0.
            citizen_contribution = Mathf.Clamp(citizen_contribution, limitContributionPerCitizen.min, limitContributionPerCitizen.max);

            growth += citizen_contribution;
        }

        if(citizens == 0)
        {
            // An empty town with popGrowth already at 0 stays still; otherwise it keeps losing
            // degredationPerTurn.
            town.popGrowthChangeNextTurn = town.popGrowth == 0? 0: -degredationPerTurn;
            return town.popGrowthChangeNextTurn;
        }


        growth -= this.degredationPerTurn;
        // With maxGrowthCap 35, sweetSpotPop 5 and falloffPerPop 4, six citizens give a cap of 35
        // - 1*4 = 31, and 21 citizens give 35 - 16^1.25*4 = 35 - 128 = -93.
        float cap = (citizens <= sweetSpotPop)
            ? maxGrowthCap
            : maxGrowthCap - Mathf.Pow(citizens - sweetSpotPop, 1.25f) * falloffPerPop;
        // The leak lets strong raw growth exceed the cap a little: growth 50 with cap 31 and leak
        // 0.1 gives min(50, 31 + 5) = 36.
        growth = Mathf.Min(growth, cap + growth * growthLeak);
        
        town.popGrowthChangeNextTurn = growth;
        return growth;
    }

    public bool CreateNewCitizen(Recruit parentCandidate, out Recruit newRecruit)
    {
        RecruitType childRecruitType;
        // On a miss TryGetValue leaves null, so a parent type with no entry never produces a
        // child.
        recruitTypesToPickFrom.TryGetValue(parentCandidate.type, out childRecruitType);

        if(childRecruitType == null)
        {
            newRecruit = null;
            return false;
        }


        // The town branch wins over the regiment branch, and the regiment branch only runs when
        // the regiment has fewer than 3 recruits.
        if(parentCandidate.town)
        {
            // The child is created only when the transition applies to the parent; otherwise the
            // method falls through and returns false.
            if(baseTransition.TryApply(parentCandidate))
            {
                newRecruit = Recruit.NewRecruit(childRecruitType, parentCandidate.town, false);
                newRecruit.traitManager.AddAll(traitsToAddToChild);
                // Only traits that are both on the parent and listed in traitsToCarryToChild are
                // inherited.
                newRecruit.traitManager.AddAll(parentCandidate.allTraits.Intersect(traitsToCarryToChild));

                return true;
            }
        }
        else if(parentCandidate.regiment && parentCandidate.regiment.recruits.Length < 3)
        {
            if(baseTransition.TryApply(parentCandidate))
            {
                newRecruit = Recruit.NewRecruit(childRecruitType, parentCandidate.regiment, true);
                newRecruit.traitManager.AddAll(traitsToAddToChild);
                newRecruit.traitManager.AddAll(parentCandidate.allTraits.Intersect(traitsToCarryToChild));

                return true;
            }
        }


        newRecruit = null;
        return false;
    }
}
