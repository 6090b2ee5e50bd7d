/*
 * Inspector buttons for trying AI helper methods against the local player's faction, its perceived
 * map and the regiment or town currently selected through TestMoveArmy, with results written to
 * the Unity console. The private accessor properties chain null checks, so a missing GameManager
 * or TestMoveArmy gives null instead of an exception. Each test reads what it needs through them
 * and returns with a warning when a required input is null. Tests are independent and keep nothing
 * between clicks except the serialized parameters below.
 */
using System;
using System.Linq;
using UnityEngine;
using EasyButtons;
using Aoiti.AI;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;

/// <summary>
/// Simple test utility for strategy / AI helper methods.
/// Attach to an empty GameObject in the main scene and press the buttons in the inspector.
/// </summary>
public class TestStrategy : MonoBehaviour
{
    /// <summary>
    /// Read only by Test_RegimentsWithTrait, which warns and stops while this is unassigned.
    /// </summary>
    [Header("Optional test data")]
    [Tooltip("Trait to use when testing Faction.GetRegimentsWithTrait()")]
    public Trait testTrait;

    /// <summary>
    /// Passed as the radius to GetRegimentRiskScores by both risk tests.
    /// </summary>
    [Header("Risk evaluation test")]
    [Tooltip("Hex radius around each regiment used when evaluating local threats.")]
    public int riskScanRadius = 3;

    /// <summary>
    /// Range around the pivot cell in TestRegimentHelpers.
    /// </summary>
    [Header("General test params")]
    public int regimentsInRangeRadius = 3;
    /// <summary>
    /// Caps how many frontier cells TestMapHelpers logs; 0 logs an empty sample, and a value above
    /// the number of cells logs them all.
    /// </summary>
    public int frontierSampleCount = 20;
    /// <summary>
    /// Minimum town population handed to SetRecruitmentSomewhere.
    /// </summary>
    public int testRecruitMinTownPop = 5;

    /// <summary>
    /// Recruit type that TestSetRecruitmentSomewhere requests and then looks for among the towns'
    /// queued recruitments.
    /// </summary>
    [Header("SetRecruitmentSomewhere test")]
    public RecruitType testRecruitType;

    /// <summary>
    /// Null while GameManager.main is not set, and every test that needs a faction checks for it.
    /// </summary>
    private Faction LocalFaction
        => GameManager.main != null ? GameManager.main.localPlayer : null;

    /// <summary>
    /// Null whenever LocalFaction is null, so callers only need this one check.
    /// </summary>
    private MapPerception LocalPerception
        => LocalFaction != null ? LocalFaction.perceptedMap : null;

    // Selection is kept in TestMoveArmy
    private Regiment SelectedRegiment
        => TestMoveArmy.main != null ? TestMoveArmy.main.selectedRegiment : null;

    /// <summary>
    /// Shares TestMoveArmy's selection, so whatever town is picked there is the one the town tests
    /// use.
    /// </summary>
    private Town SelectedTown
        => TestMoveArmy.main != null ? TestMoveArmy.main.selectedTown : null;

    // ------------------------------------------------------------------
    // Regiments with trait
    // ------------------------------------------------------------------
    [Button]
    public void Test_RegimentsWithTrait()
    {
        if (LocalFaction == null)
        {
            Debug.LogWarning("[TestStrategy] LocalPlayer is null.");
            return;
        }

        if (testTrait == null)
        {
            Debug.LogWarning("[TestStrategy] testTrait is not assigned in the inspector.");
            return;
        }

        // Materialized once so that Count and indexing work on the same snapshot.
        var regiments = LocalFaction.GetRegimentsWithTrait(testTrait).ToList();
        Debug.Log($"[TestStrategy] Regiments of local player with trait '{testTrait.name}': {regiments.Count}");

        for (int i = 0; i < regiments.Count; i++)
        {
            var r = regiments[i];
            // Null entries are skipped but still use up an index, so the logged numbers can have
            // gaps.
            if (r == null) continue;

            Debug.Log($"  #{i}: Regiment '{r.name}' at {r.locatedCell}, AP={r.availableMinActionPoints}, destroyed={r.IsDestroyed()}");
        }
    }

    // ------------------------------------------------------------------
    // Selection logging
    // ------------------------------------------------------------------
    [Button]
    public void LogCurrentSelection()
    {
        // No guards here; each missing part simply prints as "null".
        var faction = LocalFaction;
        var regiment = SelectedRegiment;
        var town = SelectedTown;

        Debug.Log(
            "[TestStrategy] Current selection:\n" +
            $"- Faction: {(faction != null ? faction.name : "null")}\n" +
            $"- SelectedRegiment: {(regiment != null ? regiment.name : "null")}\n" +
            $"- SelectedTown: {(town != null ? town.name : "null")}"
        );
    }

    // ------------------------------------------------------------------
    // Map helpers
    // ------------------------------------------------------------------
    [Button]
    public void TestMapHelpers()
    {
        var perception = LocalPerception;
        if (perception == null)
        {
            Debug.LogWarning("[TestStrategy] LocalPerception is null.");
            return;
        }

        // Take comes before ToList, so at most frontierSampleCount cells are collected and the
        // logged count reflects the sample, not the whole frontier.
        var frontierCells = perception.GetKnownFrontierCells(1f)
            .Take(frontierSampleCount)
            .ToList();

        // Each cell is printed with its own ToString, separated by commas.
        string frontierSample = string.Join(", ", frontierCells.Select(v => v.ToString()).ToArray());

        Debug.Log(
            "[TestStrategy] Map helpers:\n" +
            $"- Known frontier sample ({frontierCells.Count}): {frontierSample}\n"
        );
    }

    // ------------------------------------------------------------------
    // Regiment helpers
    // ------------------------------------------------------------------
    [Button]
    public void TestRegimentHelpers()
    {
        var faction = LocalFaction;
        var perception = LocalPerception;
        var regiment = SelectedRegiment;

        if (faction == null)
        {
            Debug.LogWarning("[TestStrategy] LocalFaction is null.");
            return;
        }

        if (regiment == null)
        {
            Debug.LogWarning("[TestStrategy] SelectedRegiment is null.");
            return;
        }

        // --- Test GetRegimentsWithTrait using a trait the regiment actually has
        Trait selectedRegimentTrait = null;
        // Takes the first trait of the first living recruit that has any traits, so the Contains
        // check below tests a trait the selected regiment is known to carry.
        foreach (var recruit in regiment.recruits)
        {
            // Null, dead and traitless recruits are passed over; if every recruit is skipped, the
            // trait test only warns.
            if (recruit == null || recruit.died || recruit.allTraits == null ||
                recruit.allTraits.Count() <= 0)
                continue;

            selectedRegimentTrait = recruit.allTraits.First();
            break;
        }

        if (selectedRegimentTrait != null)
        {
            var sameTrait = faction.GetRegimentsWithTrait(selectedRegimentTrait).ToList();
            bool contains = sameTrait.Contains(regiment);
            Debug.Log(
                $"[TestStrategy] GetRegimentsWithTrait('{selectedRegimentTrait.name}') -> " +
                $"{sameTrait.Count} regiments, contains selected = {contains}");
        }
        else
        {
            Debug.LogWarning("[TestStrategy] SelectedRegiment has no trait to test GetRegimentsWithTrait.");
        }

        // --- Test GetIdleRegiments
        var idle = faction.GetIdleRegiments().ToList();
        // Logged next to the action points so the idle result can be compared with the remaining
        // AP.
        bool isIdle = idle.Contains(regiment);
        Debug.Log(
            $"[TestStrategy] GetIdleRegiments -> {idle.Count} idle regiments, " +
            $"selected idle = {isIdle}, AP = {regiment.availableMinActionPoints}");

        // --- Test GetRegimentsInRange from perception
        if (perception != null && perception.visitedMap != null && perception.visitedMap.Count > 0)
        {
            // use first visited cell as a pivot
            var pivotCell = perception.visitedMap.First();

            // The pivot is whatever visitedMap yields first, so it can change between runs if that
            // collection's order changes.
            var inRange = AIBehaviourExtensions
                .GetRegimentsInRange(pivotCell, regimentsInRangeRadius, perception)
                .ToList();

            Debug.Log(
                $"[TestStrategy] GetRegimentsInRange from pivot {pivotCell} (range {regimentsInRangeRadius}) -> " +
                $"{inRange.Count} regiments:\n" +
                string.Join("\n", inRange.Select(rg => "- " + rg.name))
            );
        }
        else
        {
            // Reached when perception is null or visitedMap is null or empty; the earlier trait
            // and idle results are still logged.
            Debug.LogWarning("[TestStrategy] Cannot test GetRegimentsInRange – visitedMap is empty/null.");
        }
    }

    /// <summary>
    /// Needs a faction, a perception and a selected regiment, and returns with a warning at the
    /// first one that is missing.
    /// </summary>
    [Button]
    public void TestRiskForSelectedRegiment()
    {
        var faction = LocalFaction;
        var perception = LocalPerception;
        var regiment = SelectedRegiment;

        if (faction == null)
        {
            Debug.LogWarning("[TestStrategy] LocalFaction is null, cannot test risk.");
            return;
        }

        if (perception == null)
        {
            Debug.LogWarning("[TestStrategy] LocalPerception is null, cannot test risk.");
            return;
        }

        if (regiment == null)
        {
            Debug.LogWarning("[TestStrategy] SelectedRegiment is null, cannot test risk for it.");
            return;
        }

        // Produce risk scores keyed by regiment
        var scores = faction.GetRegimentRiskScores(riskScanRadius);

        // A null or empty map ends the test before the selected regiment is looked up.
        if (scores == null || scores.Count == 0)
        {
            Debug.Log("[TestStrategy] GetRegimentRiskScores -> no scores returned.");
            return;
        }

        // Log the risk for the currently selected regiment (if present)
        if (scores.TryGetValue(regiment, out var selectedRisk))
        {
            Debug.Log(
                $"[TestStrategy] Risk score for selected regiment '{regiment.name}' at {regiment.locatedCell}: {selectedRisk:0.000}");
        }
        else
        {
            // The regiment exists but GetRegimentRiskScores produced no entry for it.
            Debug.LogWarning("[TestStrategy] SelectedRegiment is not present in the risk-score map.");
        }

        // Also log top N risky regiments from the generated map for context
        var orderedByRisk = scores.OrderByDescending(kv => kv.Value).ToList();

        // The header reports the real number listed, e.g. with 4 scores it says "Top 4".
        Debug.Log($"[TestStrategy] Top {Mathf.Min(10, orderedByRisk.Count)} highest-risk regiments (range={riskScanRadius}):");
        // The loop stops at 10 entries or at the end of the sorted list, whichever comes first.
        for (int i = 0; i < orderedByRisk.Count && i < 10; i++)
        {
            var kv = orderedByRisk[i];
            var key = kv.Key;
            var val = kv.Value;
            // A null key is skipped without renumbering, so ranks keep their sorted position and
            // fewer than 10 lines may appear.
            if (key == null) continue;

            // Falls back to "null" when the regiment has no party or the party has no faction.
            string factionName = (key.party != null && key.party.faction != null) ? key.party.faction.name : "null";
            // HP adds remainingHitpoints of living recruits only; for recruits with 5 and 4 plus a
            // dead one with 3, it shows 9.
            Debug.Log($"  #{i + 1}: Risk={val:0.000} | Regiment='{key.name}' | Faction='{factionName}' | Cell={key.locatedCell} | HP={key.recruits.Sum(x => x != null && !x.died ? x.remainingHitpoints : 0)}");
        }
    }

    /// <summary>
    /// Logs the risk score for all regiments of the local faction.
    /// </summary>
    [Button]
    public void TestRiskForAllLocalRegiments()
    {
        // Same inputs as the selected-regiment test, except that no selection is needed.
        var faction = LocalFaction;
        var perception = LocalPerception;

        if (faction == null)
        {
            Debug.LogWarning("[TestStrategy] LocalFaction is null, cannot test risk.");
            return;
        }

        if (perception == null)
        {
            Debug.LogWarning("[TestStrategy] LocalPerception is null, cannot test risk.");
            return;
        }

        // Produce risk scores keyed by regiment
        var scores = faction.GetRegimentRiskScores(riskScanRadius);

        if (scores == null || scores.Count == 0)
        {
            Debug.Log("[TestStrategy] GetRegimentRiskScores -> no scores returned.");
            return;
        }

        // Filter to only the regiments that belong to the local faction
        var localRegimentRisks = faction.parties
            .SelectMany(p => p.regiments)
            .ToList()
            .Where(r => r != null && scores.ContainsKey(r))
            .Select(r => (regiment: r, risk: scores[r]))
            .OrderByDescending(x => x.risk)
            .ToList();

        // The filter keeps only local regiments that have a score, so this can be empty even when
        // the map is not.
        if (localRegimentRisks.Count == 0)
        {
            Debug.Log("[TestStrategy] No local regiments found in the risk-score map.");
            return;
        }

        // Max, Min and Average throw on an empty sequence, which is why the empty case returns
        // first.
        float maxRisk = localRegimentRisks.Max(x => x.risk);
        float minRisk = localRegimentRisks.Min(x => x.risk);
        float avgRisk = localRegimentRisks.Average(x => x.risk);

        Debug.Log(
            $"[TestStrategy] Risk scores for local faction '{faction.name}' (range={riskScanRadius}): " +
            $"count={localRegimentRisks.Count}, min={minRisk:0.000}, max={maxRisk:0.000}, avg={avgRisk:0.000}"
        );

        // Entries come out already sorted from highest to lowest risk.
        foreach (var entry in localRegimentRisks)
        {
            var reg = entry.regiment;
            var r = entry.risk;

            Debug.Log(
                $"  Regiment='{reg.name}' at {reg.locatedCell}: " +
                $"Risk={r:0.000}"
            );
        }
    }

    // ------------------------------------------------------------------
    // Command helpers
    // ------------------------------------------------------------------
    [Button]
    public void TestCommandHelpers()
    {
        // Only the selected regiment is needed; faction and perception are not used here.
        var regiment = SelectedRegiment;
        if (regiment == null)
        {
            Debug.LogWarning("[TestStrategy] SelectedRegiment is null, cannot test GetAvailableCommandsForAI.");
            return;
        }

        var list = regiment.GetAvailableCommandsForAI();
        // A null list and an empty one are reported the same way.
        if (list == null || list.Count == 0)
        {
            Debug.Log("[TestStrategy] GetAvailableCommandsForAI -> no available commands.");
            return;
        }

        Debug.Log($"[TestStrategy] GetAvailableCommandsForAI -> {list.Count} commands:");
        foreach (var info in list)
        {
            // Missing parts print as "null", and the command is shown by its runtime type name.
            string abilityName = info.ability != null ? info.ability.name : "null";
            string recruitName = info.recruit != null ? info.recruit.name : "null";
            string cmdTypeName = info.command != null ? info.command.GetType().Name : "null";

            Debug.Log($"  - Ability: {abilityName}, Recruit: {recruitName}, " +
                      $"CmdType: {cmdTypeName}, Prob: {info.probability:0.000}");
        }
    }

    // ------------------------------------------------------------------
    // Town helpers
    // ------------------------------------------------------------------
    [Button]
    public void TestTownHelpers()
    {
        // Border and largest town queries depend only on the faction.
        var faction = LocalFaction;
        if (faction == null)
        {
            Debug.LogWarning("[TestStrategy] LocalFaction is null, cannot test town helpers.");
            return;
        }

        // Materialized once so that the count and the joined names come from the same result.
        var borderTowns = faction.GetBorderTowns().ToList();
        var largest = faction.GetLargestTown();

        Debug.Log(
            "[TestStrategy] Town helpers:\n" +
            $"- Border towns ({borderTowns.Count}): " +
            string.Join(", ", borderTowns.Select(t => t.name).ToArray()) +
            $"\n- Largest town: {(largest != null ? largest.name : "null")}"
        );
    }

    // ------------------------------------------------------------------
    // Recruitment helper – single town, using a real selectedRegiment
    // ------------------------------------------------------------------
    [Button]
    public void TestRecruitmentHelper()
    {
        // Needs both a selected town and a selected regiment that can supply a living recruit.
        var town = SelectedTown;
        var regiment = SelectedRegiment;

        if (town == null)
        {
            Debug.LogWarning("[TestStrategy] SelectedTown is null, cannot test SetRecruitmentInTown.");
            return;
        }

        if (regiment == null)
        {
            Debug.LogWarning("[TestStrategy] SelectedRegiment is null, cannot choose targetRecruit.");
            return;
        }

        // choose a living recruit from the selected regiment
        Recruit targetRecruit = null;
        // The first non-null recruit that has not died is used, in the regiment's list order.
        foreach (var r in regiment.recruits)
        {
            if (r != null && !r.died)
            {
                targetRecruit = r;
                break;
            }
        }

        if (targetRecruit == null)
        {
            Debug.LogWarning("[TestStrategy] SelectedRegiment has no living recruits to use as targetRecruit.");
            return;
        }

        // The success flag and the town's queued recruitment afterwards are logged together, so
        // the result can be checked against what was actually queued.
        bool success = targetRecruit.SetRecruitmentInTown(town);
        string qrName = town.queuedRecruitment != null ? town.queuedRecruitment.name : "null";
        Debug.Log(
            $"[TestStrategy] SetRecruitmentInTown(targetRecruit='{targetRecruit.name}', town='{town.name}') -> " +
            $"success = {success}, town.queuedRecruitment = {qrName}");
    }

    /// <summary>
    /// Asks the faction to pick a town itself, then reports which town ended up with a matching
    /// recruitment.
    /// </summary>
    [Button]
    public void TestSetRecruitmentSomewhere()
    {
        var faction = LocalFaction;
        if (faction == null)
        {
            Debug.LogWarning("[TestStrategy] LocalFaction is null, cannot test SetRecruitmentSomewhere.");
            return;
        }

        // Without a recruit type there is nothing to request or search for, so the test stops.
        if (testRecruitType == null)
        {
            Debug.LogWarning(
                "[TestStrategy] testRecruitType is null. Assign a RecruitType in the inspector.");
            return;
        }

        bool success = faction.SetRecruitmentSomewhere(testRecruitType, testRecruitMinTownPop);

        // Find the town (if any) that now has a Recruitment with this outputRecruitType
        Town chosen = null;
        // Searches only after a successful call, reporting the first town whose queued recruitment
        // outputs the requested type; a town that already queued this type before the call would
        // also match.
        if (success)
        {
            foreach (var t in faction.towns)
            {
                if (t == null) continue;
                var rec = t.queuedRecruitment;
                if (rec != null && rec.outputRecruitType == testRecruitType)
                {
                    chosen = t;
                    break;
                }
            }
        }

        // "none" covers both a failed call and a success where no matching town was found.
        string chosenName = chosen != null ? chosen.name : "none";
        Debug.Log(
            $"[TestStrategy] SetRecruitmentSomewhere(outputRecruitType='{testRecruitType.name}', minTownPop={testRecruitMinTownPop}) " +
            $"result = {success}, chosen town = {chosenName}");
    }
}
