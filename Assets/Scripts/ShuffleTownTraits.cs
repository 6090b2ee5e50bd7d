/*
 * Rerolls the traits of a town's living recruits from a fixed table of hand-written combinations,
 * for testing how recruits look with different trait mixes. Shuffle, run from the inspector, hands
 * the configured town to ApplyRandomCombo. That method builds a name-to-trait lookup from
 * GameManager.main.All.traits and picks one combo at random. It strips each selected recruit down
 * to its base trait and gives it one citizen entry of the combo. Religion and language pools, the
 * visible-trait count, seeds and names are then adjusted per recruit according to the serialized
 * flags. The outcome is stored in lastAppliedCombo and optionally logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using EasyButtons;
using UnityEngine;

public partial class ShuffleTownTraits : MonoBehaviour
{
    /// <summary>
    /// Town used by the inspector button. ApplyRandomCombo can also be called directly with any
    /// town.
    /// </summary>
    [SerializeField] private Town targetTown;
    /// <summary>
    /// When set, recruits whose type is not town population are filtered out before the count limit
    /// is applied.
    /// </summary>
    [SerializeField] private bool onlyTownPopulation = true;
    /// <summary>
    /// Upper bound on how many recruits are taken, counted in allRecruits order after filtering. A
    /// value of 0 or less selects none, so the method warns and returns.
    /// </summary>
    [SerializeField] private int citizensToAffect = 4;
    [SerializeField] private int minVisibleRecruitTraits = 4;
    [SerializeField] private int maxVisibleRecruitTraits = 6;
    [SerializeField] private bool shuffleNames = true;
    [SerializeField] private bool shuffleReligionAndCultureTraits = true;
    [SerializeField] private bool shuffleRecruitSeeds = true;
    [SerializeField] private bool logResult = true;
    /// <summary>
    /// Overwritten on every successful run with one line per recruit, so the inspector shows only
    /// the latest result.
    /// </summary>
    [SerializeField, TextArea(2, 4)] private string lastAppliedCombo;

    /// <summary>
    /// When shuffleReligionAndCultureTraits is on, this array is passed as the pool to
    /// ReplaceTraitFromPool after the combo traits are added.
    /// </summary>
    private static readonly string[] religionTraitNames = new[]
    {
        "Animist", "Catholic", "Coptic", "Fetishist", "Jewish", "Orthodox", "Protestant", "Shia", "Sunni"
    };

    /// <summary>
    /// Passed to ReplaceTraitFromPool right after the religion pool, under the same flag.
    /// </summary>
    private static readonly string[] languageTraitNames = new[]
    {
        "Abrahamic", "Berber", "Celtic", "Germanic", "Greek", "Latin", "MezoAmerican",
        "Nomadic", "North American", "Slavic", "Uralic"
    };

    private static readonly string[] fillerTraitNames = new[]
    {
        "Poor", "middleclass", "Rich", "Very Rich", "Greedy", "High Life Standards", "Low Life Standards",
        "Hungry", "Starving", "Sickly", "Recovering", "Poisoned", "Dissatisfied", "Depressed", "On Edge",
        "Protesting", "Rioting", "On Strike", "Traumatized", "Resistance", "Outlaw", "Bandit", "Convicted",
        "Murderer", "Discriminated", "Estranged", "Outcast", "Prejudice", "Bloodlust", "Immigrant",
        "Immigrating Refugee", "Former Peasant", "Former Slave", "Former Apprentice", "Former Artisan",
        "Former Master", "Former Nobility", "Parent", "Expected Parent", "Recent Parent", "Slave",
        "Massacre survivor", "Battle Fatique", "Bandit Tag", "OnSnow", "OnDesert", "OnSea", "SeaSick",
        "SunBurnt", "FrostBite"
    };

    /// <summary>
    /// Any combo entry whose name is in this set is skipped rather than added. A HashSet keeps that
    /// per-name lookup constant-time, and matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> agentSpecificTraitNames = new HashSet<string>
    {
        "Merchant", "Banker", "Entrepreneur", "Trade Counselor", "Quack", "ExplorerTrait", "Lokator",
        "Geologist", "Advanced Geologist", "Cartographer", "Astronomer", "Antiquarian (explorer)", "Professor",
        "Plague doctor", "Plague doctor (enabled)", "Patron of Arts", "Governor", "Gentleman",
        "Antiquarian (gentleman)", "ShadowMasterTrait", "Saboteur", "Privateer", "Manipulator", "Highwayman",
        "DisguisedShadowMaster", "CrimeLord", "Man of Religion", "Missionary", "Pastor Trait", "Imam",
        "Inquisitor", "Friar", "Physician", "Pilgrim", "Pilgrim Settler", "General", "Mass Management",
        "LenientRule", "DraconianRule", "Occupation Doctrine", "Fieldcraft", "Siegecraft", "Inspired",
        "Linguist", "Diplomat", "Herbalist", "Land Owner", "Land Granted Settler", "Survivor Settler",
        "Indentured Settler", "BuilderTrait", "Civil EngineerTrait", "ArchitectTrait", "Agrarian Engineer",
        "Military Engineer", "Master of Mines", "Roadworks", "Cultural Patronage", "BasicAgragianBuilderTrait",
        "BasicMineBuilderTrait", "BasicForesterBuilderTrait"
    };

    /// <summary>
    /// Indexed as [combo][citizen][trait name]. Every combo here lists four citizen entries with
    /// two or three names each. Names that are not in GameManager.main.All.traits only produce a
    /// warning when applied.
    /// </summary>
    private static readonly string[][][] traitCombos = new[]
    {
        Combo(
            Traits("Poor", "Hungry"),
            Traits("middleclass", "Catholic"),
            Traits("Poor", "Dissatisfied"),
            Traits("middleclass", "Latin")
        ),
        Combo(
            Traits("Merchant", "Rich", "Greedy"),
            Traits("middleclass", "High Life Standards"),
            Traits("Poor", "Immigrant"),
            Traits("Rich", "Catholic")
        ),
        Combo(
            Traits("Destitude", "Hungry", "Protesting"),
            Traits("Poor", "Starving", "Dissatisfied"),
            Traits("Poor", "Sickly", "On Edge"),
            Traits("middleclass", "Traumatized", "Protesting")
        ),
        Combo(
            Traits("Poor", "Plagued", "Hungry"),
            Traits("middleclass", "Sickly", "Dissatisfied"),
            Traits("Rich", "Recovering", "On Edge"),
            Traits("Poor", "Plagued", "Starving")
        ),
        Combo(
            Traits("Very Rich", "Greedy", "Catholic"),
            Traits("Rich", "Greedy", "Latin"),
            Traits("Poor", "Dissatisfied", "Protesting"),
            Traits("Destitude", "Outlaw", "Hungry")
        ),
        Combo(
            Traits("Latin", "Catholic", "middleclass"),
            Traits("Slavic", "Orthodox", "Poor"),
            Traits("Discriminated", "Poor", "Estranged"),
            Traits("Prejudice", "middleclass", "On Edge")
        ),
        Combo(
            Traits("Catholic", "Zealot", "middleclass"),
            Traits("Sunni", "Poor", "Discriminated"),
            Traits("Newly Convert", "Dissatisfied", "Latin"),
            Traits("Man of Religion", "Catholic", "Prejudice")
        ),
        Combo(
            Traits("Poor", "Outlaw", "Hungry"),
            Traits("Bandit", "Greedy", "On Edge"),
            Traits("middleclass", "Traumatized", "Dissatisfied"),
            Traits("Rich", "On Edge", "Latin")
        ),
        Combo(
            Traits("Immigrating Refugee", "Poor", "Traumatized"),
            Traits("Immigrant", "Hungry", "Orthodox"),
            Traits("Former Peasant", "Poor", "Slavic"),
            Traits("middleclass", "Catholic", "Dissatisfied")
        ),
        Combo(
            Traits("Catholic", "middleclass", "High Life Standards"),
            Traits("Catholic", "Rich", "Latin"),
            Traits("Catholic", "Poor"),
            Traits("Catholic", "middleclass")
        ),
        Combo(
            Traits("Rich", "Resistance", "Latin"),
            Traits("Discriminated", "Poor", "Resistance"),
            Traits("Outcast", "Hungry", "On Edge"),
            Traits("Traumatized", "Protesting", "Orthodox")
        ),
        Combo(
            Traits("Rich", "Dissatisfied", "Greedy"),
            Traits("middleclass", "Dissatisfied", "Depressed"),
            Traits("Poor", "Dissatisfied"),
            Traits("Rich", "On Edge")
        ),
        Combo(
            Traits("Slave", "Poor", "Hungry"),
            Traits("Former Slave", "Traumatized", "Outcast"),
            Traits("Rich", "Greedy"),
            Traits("Poor", "Dissatisfied")
        ),
        Combo(
            Traits("Destitude", "Outlaw", "Hungry"),
            Traits("Poor", "On Edge", "Protesting"),
            Traits("Convicted", "Poor", "Traumatized"),
            Traits("middleclass", "Dissatisfied", "Latin")
        ),
        Combo(
            Traits("Very Rich", "Greedy", "Merchant"),
            Traits("Rich", "Greedy", "Banker"),
            Traits("Outlaw", "Poor", "Hungry"),
            Traits("Bandit", "Greedy", "On Edge")
        ),
        Combo(
            Traits("Traumatized", "Resistance", "Poor"),
            Traits("Discriminated", "Orthodox", "Slavic"),
            Traits("Rich", "Resistance", "Catholic"),
            Traits("Hungry", "Protesting", "Former Peasant")
        ),
        Combo(
            Traits("OnSnow", "FrostBite", "Hungry"),
            Traits("Poor", "Sickly"),
            Traits("ExplorerTrait", "middleclass", "OnSnow"),
            Traits("Immigrant", "Poor", "Dissatisfied")
        ),
        Combo(
            Traits("OnDesert", "SunBurnt", "Hungry"),
            Traits("Poor", "Dissatisfied", "Animist"),
            Traits("Merchant", "middleclass", "Berber"),
            Traits("Starving", "On Edge")
        ),
        Combo(
            Traits("Merchant", "Rich", "SeaSick"),
            Traits("Privateer", "Greedy", "OnSea"),
            Traits("Poor", "Hungry", "OnSea"),
            Traits("Immigrant", "middleclass", "Catholic")
        ),
        Combo(
            Traits("Professor", "Rich", "Latin"),
            Traits("Antiquarian (gentleman)", "middleclass", "Catholic"),
            Traits("Poor", "Dissatisfied"),
            Traits("Patron of Arts", "Rich", "High Life Standards")
        ),
        Combo(
            Traits("Missionary", "Catholic", "Zealot"),
            Traits("Newly Convert", "Poor", "Dissatisfied"),
            Traits("Orthodox", "Discriminated", "On Edge"),
            Traits("Latin", "middleclass", "Catholic")
        ),
        Combo(
            Traits("Sunni", "middleclass", "Abrahamic"),
            Traits("Shia", "Poor", "Dissatisfied"),
            Traits("Jewish", "Rich", "Greedy"),
            Traits("Catholic", "Poor", "On Edge")
        ),
        Combo(
            Traits("Former Peasant", "Poor", "Recovering"),
            Traits("Traumatized", "middleclass", "Dissatisfied"),
            Traits("Rich", "On Edge", "Latin"),
            Traits("middleclass", "Catholic")
        ),
        Combo(
            Traits("Protesting", "Poor", "Hungry"),
            Traits("Rioting", "Destitude", "On Edge"),
            Traits("Dissatisfied", "middleclass", "Traumatized"),
            Traits("Rich", "Greedy", "On Edge")
        ),
        Combo(
            Traits("Convicted", "Poor", "Former Peasant"),
            Traits("Bandit Tag", "Poor", "Traumatized"),
            Traits("Governor", "middleclass", "Catholic"),
            Traits("middleclass", "High Life Standards")
        ),
        Combo(
            Traits("Merchant", "Very Rich", "Greedy"),
            Traits("Banker", "Rich", "High Life Standards"),
            Traits("middleclass", "Dissatisfied"),
            Traits("Poor", "Immigrant", "Hungry")
        ),
        Combo(
            Traits("Poor", "Catholic"),
            Traits("Agrarian Engineer", "middleclass", "Latin"),
            Traits("Land Owner", "Rich", "Greedy"),
            Traits("Poor", "High Life Standards")
        ),
        Combo(
            Traits("Master of Mines", "Rich", "Greedy"),
            Traits("Poor", "Hungry"),
            Traits("Convicted", "Poor", "On Strike"),
            Traits("middleclass", "Sickly")
        ),
        Combo(
            Traits("Linguist", "middleclass", "Latin"),
            Traits("Slavic", "Orthodox", "Poor"),
            Traits("Germanic", "Protestant", "middleclass"),
            Traits("Immigrant", "Catholic", "High Life Standards")
        ),
        Combo(
            Traits("Manipulator", "Greedy", "DisguisedShadowMaster"),
            Traits("Poor", "Protesting", "On Edge"),
            Traits("Rich", "Greedy", "Dissatisfied"),
            Traits("Outlaw", "Hungry", "Bandit")
        ),
        Combo(
            Traits("Traumatized", "Poor", "Resistance"),
            Traits("Discriminated", "Outcast", "Hungry"),
            Traits("Rich", "On Edge", "Resistance"),
            Traits("Former Slave", "Depressed", "Dissatisfied")
        ),
        Combo(
            Traits("Poor", "Recovering", "Catholic"),
            Traits("middleclass", "High Life Standards", "Latin"),
            Traits("Former Peasant", "Poor", "Hungry"),
            Traits("Rich", "LenientRule", "On Edge")
        ),
        Combo(
            Traits("Poor", "Hungry"),
            Traits("Land Granted Settler", "middleclass", "Catholic"),
            Traits("Survivor Settler", "Traumatized", "Recovering"),
            Traits("Indentured Settler", "Poor", "Dissatisfied")
        ),
        Combo(
            Traits("Herbalist", "middleclass", "Recovering"),
            Traits("Poor", "Catholic"),
            Traits("Hungry", "High Life Standards"),
            Traits("Merchant", "Rich", "Greedy")
        ),
        Combo(
            Traits("Very Rich", "High Life Standards", "Greedy"),
            Traits("Rich", "Dissatisfied", "Patron of Arts"),
            Traits("Very Rich", "Catholic"),
            Traits("Poor", "Outcast", "Protesting")
        ),
        Combo(
            Traits("Veteran", "middleclass", "Inspired"),
            Traits("Battle Fatique", "Traumatized", "Poor"),
            Traits("Sharpshooter", "Rich", "Catholic"),
            Traits("Hungry", "On Edge", "Former Peasant")
        ),
        Combo(
            Traits("Massacre survivor", "Traumatized", "Resistance"),
            Traits("Bloodlust", "On Edge", "Poor"),
            Traits("Discriminated", "Depressed", "Hungry"),
            Traits("Rich", "Traumatized", "Orthodox")
        ),
        Combo(
            Traits("Newly Convert", "Latin", "Poor"),
            Traits("Catholic", "middleclass", "High Life Standards"),
            Traits("Orthodox", "Discriminated", "Dissatisfied"),
            Traits("Linguist", "Rich", "Catholic")
        ),
        Combo(
            Traits("Sickly", "Poor", "Hungry"),
            Traits("On Strike", "middleclass", "Dissatisfied"),
            Traits("Convicted", "Poor", "Traumatized"),
            Traits("Rich", "Greedy")
        ),
        Combo(
            Traits("Destitude", "Hungry", "Protesting"),
            Traits("Discriminated", "Outcast", "Resistance"),
            Traits("Rich", "Greedy", "On Edge"),
            Traits("Bandit", "Traumatized", "Rioting")
        )
    };

    /// <summary>
    /// EasyButtons' Button and Unity's ContextMenu both expose this method in the editor, so it can
    /// be triggered without play-mode code.
    /// </summary>
    [Button("Shuffle Town Traits"), ContextMenu("Shuffle Town Traits")]
    public void Shuffle()
    {
        ApplyRandomCombo(targetTown);
    }

    /// <summary>
    /// Each guard below returns early with a warning and leaves every recruit untouched. No traits
    /// are removed unless a town, the global trait list and at least one matching recruit all
    /// exist.
    /// </summary>
    public void ApplyRandomCombo(Town town)
    {
        if (town == null)
        {
            Debug.LogWarning("ShuffleTownTraits has no target town.", this);
            return;
        }

        // The null-conditional also covers a missing All object, so a partly initialised
        // GameManager stops here instead of throwing.
        if (GameManager.main == null || GameManager.main.All?.traits == null)
        {
            Debug.LogWarning("ShuffleTownTraits requires GameManager.main.All.traits.", this);
            return;
        }

        // Dead and null recruits are dropped before Take. For example, with six recruits of which
        // two died and citizensToAffect 4, the four living ones in list order are chosen.
        var recruits = town.allRecruits
            .Where(r => r != null && !r.died && (!onlyTownPopulation || r.type.isTownPop))
            .Take(citizensToAffect)
            .ToArray();
        if (recruits.Length == 0)
        {
            Debug.LogWarning(town.name + " has no valid recruits to shuffle.", this);
            return;
        }

        // GroupBy keeps only the first trait for each name. ToDictionary would otherwise throw on
        // a duplicated asset name.
        var traitsByName = GameManager.main.All.traits
            .Where(t => t != null)
            .GroupBy(t => t.name)
            .ToDictionary(g => g.Key, g => g.First());

        // The integer Random.Range excludes its upper bound, so the index always falls inside the
        // table.
        var combo = traitCombos[UnityEngine.Random.Range(0, traitCombos.Length)];
        var appliedLines = new List<string>();

        // Recruit i receives citizen entry i of the chosen combo, so the line numbers in the
        // result match the recruit order.
        for (int i = 0; i < recruits.Length; i++)
        {
            var recruit = recruits[i];
            var baseTrait = recruit.traitManager.baseTrait;

            // Keys are copied with ToList so the removal does not run while the lazy Where is
            // still enumerating the collection it changes. The base trait is the only trait kept.
            recruit.traitManager.RemoveAll(recruit.traitManager.Keys.Where(t => t != baseTrait).ToList());

            // The modulo wraps around when more recruits than entries are affected. With four
            // entries, the fifth recruit (i = 4) reuses entry 0.
            foreach (var traitName in combo[i % combo.Length])
            {
                // For an entry such as Merchant, Rich, Greedy, only Rich and Greedy reach the
                // recruit.
                if (agentSpecificTraitNames.Contains(traitName))
                    continue;

                // A misspelled or absent name is logged and skipped, so the recruit simply ends up
                // with fewer combo traits.
                if (traitsByName.TryGetValue(traitName, out var trait))
                    recruit.AddTrait(trait);
                else
                    Debug.LogWarning("Trait '" + traitName + "' was not found.", this);
            }

            // Runs after the combo traits are added, so the pools see the recruit's new trait set.
            if (shuffleReligionAndCultureTraits)
            {
                ReplaceTraitFromPool(recruit, traitsByName, religionTraitNames);
                ReplaceTraitFromPool(recruit, traitsByName, languageTraitNames);
            }

            // Called after every trait change for this recruit, so the count it works on includes
            // the combo and pool traits.
            NormalizeVisibleRecruitTraitCount(recruit, traitsByName);

            // Each component of the new seed is an independent value in [0, 1].
            if (shuffleRecruitSeeds)
                recruit.seeds = new Vector3(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);

            // The personal name fields are cleared and then read back for the label below. The
            // shown line therefore reflects whatever values those fields hold after the reset.
            if (shuffleNames)
            {
                recruit.personalFirstName = "";
                recruit.personalLastName = "";
            }

            // When names are not shuffled, the recruit's object name labels the line instead.
            string displayName = shuffleNames ? recruit.personalFirstName + " " + recruit.personalLastName : recruit.name;
            // Lists every non-null trait except the base trait, including ones hidden in the
            // recruit UI, so the log can differ from what the UI shows.
            var traitNames = string.Join(", ", recruit.allTraits.Where(t => t != null && t != baseTrait).Select(t => t.name));
            // Produces lines such as "1: Name - Rich, Greedy", numbered from 1.
            appliedLines.Add(string.Format("{0}: {1} - {2}", i + 1, displayName, traitNames));
        }

        // Lines are joined with newlines so the TextArea shows one recruit per row.
        lastAppliedCombo = string.Join("\n", appliedLines);
        if (logResult)
            Debug.Log(string.Format("Applied random test trait combo to {0} recruits in {1}:\n{2}", recruits.Length, town.name, lastAppliedCombo), this);
    }

    /// <summary>
    /// Returns its params array unchanged, so the table above reads as nested calls instead of
    /// nested array initialisers.
    /// </summary>
    private static string[][] Combo(params string[][] citizens)
    {
        return citizens;
    }

    /// <summary>
    /// Like Combo, this is only a params wrapper that turns a list of names into one citizen entry.
    /// </summary>
    private static string[] Traits(params string[] traits)
    {
        return traits;
    }

    /// <summary>
    /// Counts only non-null traits not flagged hiddenInRecruitUI, which is the same set the recruit
    /// UI displays. The base trait is counted if it is visible.
    /// </summary>
    private int CountVisibleRecruitTraits(Recruit recruit)
    {
        return recruit.allTraits.Count(t => t != null && !t.hiddenInRecruitUI);
    }
}
