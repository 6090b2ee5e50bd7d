/*
 * Adds one recruit to a faction per AI turn by chance. Initiate filters eligible towns, rolls a
 * chance scaled by town count, and stops if the faction already has too many base-trait regiments.
 * Otherwise it draws a weighted recruit type from the types the faction can recruit. A townsperson
 * from a random eligible town then seeds a new citizen, which is trained into that type. Every
 * path returns a completed task, so the work runs synchronously.
 */
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Factions;
using Aoiti.Maps;
using System.Threading.Tasks;
using Debug = UnityEngine.Debug;
using System.Collections.Generic;
using System.Linq;
using System;
using Random = UnityEngine.Random;
using Aoiti.Traits;
using Aoiti.AI;

[CreateAssetMenu(fileName = "RecruitmentCheaterAIBehaviour", menuName = "GameCore/AI/Recruitment Cheater AI Behaviour")]
public class RecruitmentCheaterAIBehaviour : AIBehaviour
{
    public float probabilityPerTurn = 1f;
    public int skipIfUnitsAbove = 10;
    public float probabilityBoostPerTown = 0.1f;
    public List<RecruitTypeChance> RecruitmentChances;

    public override Task Initiate(Faction faction)
    {
        // This is a lazy query, so Count and GetRandomItem both evaluate it again; the town
        // selected through TestMoveArmy is excluded.
        var availableTowns = faction.towns.Where(x => x.population > 0 && TestMoveArmy.main.selectedTown != x);
        if (!availableTowns.Any())
        {
            Debug.LogWarning($"[RecruitmentCheaterAI] Faction {faction.name} has no towns with population to recruit from.");
            return Task.CompletedTask;
        }

        // Check if AI should do anything this turn
        var randomValue = Random.value;
        // For example, probabilityPerTurn 0.3, boost 0.1 and 4 towns give 0.7, so a roll above 0.7
        // skips the turn. With the default of 1, no roll in the range 0 to 1 exceeds the
        // threshold.
        var threshold = probabilityPerTurn + probabilityBoostPerTown * availableTowns.Count();
        if (randomValue > threshold)
        {
            return Task.CompletedTask;
        }

        // Check if AI has too many units to consider adding more
        var countRegiments = faction.GetRegimentsWithTrait(GameManager.main.All.BaseUnitTrait).Count();
        // The test is strictly greater, so with the default of 10, exactly 10 regiments still
        // allows recruiting.
        if (countRegiments > skipIfUnitsAbove)
        {
            Debug.LogWarning($"[RecruitmentCheaterAI] Faction {faction.name} has more than {skipIfUnitsAbove} units. Skipping recruitment.");

            return Task.CompletedTask;
        }

        if (RecruitmentChances == null || !RecruitmentChances.Any())
        {
            Debug.LogWarning($"[RecruitmentCheaterAI] No recruitment chances defined for {name}");
            return Task.CompletedTask;
        }

        // Only the distinct output types of building, town and capital recruitments remain, which
        // limits the weighted pick to these types.
        var availableRecruits = faction.building_dependent_recruitments.SelectMany(x => x.Value)
                                   .Union(faction.townRecruitments.Union(faction.capitalRecruitments))
                                   .Select(p => p.outputRecruitType)
                                   .ToHashSet();
        var randomRecruitType = GetRandomRecruitType(availableRecruits);
        if (randomRecruitType == null)
        {
            return Task.CompletedTask;
        }
        Debug.Log($"[RecruitmentCheaterAI] Selected recruit: {randomRecruitType}");

        var randomTown = availableTowns.GetRandomItem();

        var availableToAddRecruit = randomTown.allRecruits
            .Where(x => x.type.isTownPop);

        var newRecruit = availableToAddRecruit
            .GetRandomItem();

        if (newRecruit == null)
        {
            return Task.CompletedTask;
        }

        // The converted recruit's type, not the rolled variable, is used for the starter trait
        // lookup.
        GameManager.main.growthSettings.CreateNewCitizen(newRecruit, out var citizen);

        var changedRecruit = citizen.ConvertTo(randomRecruitType, false, true, Recruit.ConvertMethod.Training);

        if (faction.recruitType_dependent_starter_traits.TryGetValue(changedRecruit.type, out var traits))
        {
            changedRecruit.traitManager.AddAll(traits);
        }

        Debug.Log($"[RecruitmentCheaterAI] {randomRecruitType} created in {randomTown.name}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The draw considers only weights whose type is available. With weights A=1 and B=3 the sum is
    /// 4: a roll up to 1 returns A, and a higher roll returns B. The method returns null when no
    /// entry is eligible.
    /// </summary>
    private RecruitType GetRandomRecruitType(HashSet<RecruitType> availableRecruits)
    {
        var sum = 0f;
        foreach (var chance in RecruitmentChances)
        {
            if (chance.recruitType != null && availableRecruits.Contains(chance.recruitType))
                sum += chance.chanceWeight;
        }

        var rand = Random.Range(0f, sum);
        var newSum = 0f;
        foreach (var chance in RecruitmentChances)
        {
            if (chance.recruitType == null || !availableRecruits.Contains(chance.recruitType))
                continue;
            newSum += chance.chanceWeight;
            if (rand <= newSum)
            {
                return chance.recruitType;
            }
        }
        return null;
    }

    [Serializable]
    public struct RecruitTypeChance
    {
        public RecruitType recruitType;
        /// <summary>
        /// This is a relative weight, compared only against the sum of eligible weights.
        /// </summary>
        public float chanceWeight;
    }
}
