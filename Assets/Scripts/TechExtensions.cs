/*
 * Applies the unlocks of a tech tree node to a faction and turns those same unlocks into short
 * readable sentences. ApplyTechNode merges a node's recruitments, productions, starter traits and
 * buildings into the faction's lists, using the CanReplace helpers to drop entries the new one
 * supersedes and to update towns, and reports whether anything changed. The GetImpactBullets
 * overloads go from a set of techs to one tech, then to its node, and produce deduplicated
 * sentences. IsImprovedProduction compares against earlier requirements to word a production as an
 * improvement. The class ends with count-aware "has at least / has more" comparisons for
 * dictionaries and lists.
 */
using System.Collections.Generic;
using PrivaDex;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Techs;
using Aoiti.Traits;
using Unity.Mathematics;
using UnityEngine;
using System.Linq;
/// <summary>
/// Contains extention functions for Techs and Techtrees.
/// </summary>
public static class TechExtensions
{
    public static bool ApplyTechNode (this TechNode techNode, Faction faction)
    {
        // Set to true by any addition or replacement, so a false return means the faction was left
        // unchanged.
        var worthUpdating = false;
        foreach (var bRecKeyValuePair in techNode.buildingDependentRecruitments) {
            var b = bRecKeyValuePair.Key;
            // A building with no entry yet gets a fresh list, which is stored back only once
            // something is actually added to it.
            var list = faction.building_dependent_recruitments.GetValueOrDefault (b, new List<Recruitment> ());
            foreach (var recruitment in bRecKeyValuePair.Value) {
                // Skipped if already owned, or if an owned recruitment replaces this one;
                // otherwise every owned recruitment this one replaces is removed first.
                if (!list.Contains (recruitment) && recruitment.CanReplace (list, out var recsToRemove)) {
                    foreach (var rem in recsToRemove) {
                        list.Remove (rem);
                    }
                    list.Add (recruitment);
                    faction.building_dependent_recruitments [b] = list;
                    worthUpdating = true;
                    foreach (var town in faction.towns) {
                        // Each town is told about the swap so recruitments it already offers
                        // follow the same replacement.
                        town.ReplaceRecruitmentIfReplaced (recruitment, recsToRemove);
                    }
                }
            }
        }
        if (techNode.capitalRecruitments != null)
            foreach (var capitalRec in techNode.capitalRecruitments) {
                if (!faction.capitalRecruitments.Contains (capitalRec)
                    && capitalRec.CanReplace (faction.capitalRecruitments, out var recsToRemove)) {
                    foreach (var rem in recsToRemove) {
                        faction.capitalRecruitments.Remove (rem);
                    }
                    faction.capitalRecruitments.Add (capitalRec);
                    worthUpdating = true;
                    foreach (var town in faction.towns) {
                        town.ReplaceRecruitmentIfReplaced (capitalRec, recsToRemove);
                    }
                }
            }
        if (techNode.townRecruitments != null)
            foreach (var townRec in techNode.townRecruitments) {
                if (!faction.townRecruitments.Contains (townRec)
                    && townRec.CanReplace (faction.townRecruitments, out var recsToRemove)) {
                    foreach (var rem in recsToRemove) {
                        faction.townRecruitments.Remove (rem);
                    }
                    faction.townRecruitments.Add (townRec);
                    worthUpdating = true;
                    foreach (var town in faction.towns) {
                        town.ReplaceRecruitmentIfReplaced (townRec, recsToRemove);
                    }
                }
            }
        if (techNode.productions != null)
            foreach (var production in techNode.productions) {
                if (!faction.availableProductions.Contains (production)
                    && production.CanReplace (faction.availableProductions, out var prodsToRemove)) {
                    foreach (var rem in prodsToRemove) {
                        faction.availableProductions.Remove (rem);
                        // Removing a superseded production also clears its queued entries, so
                        // nothing stays queued for a production the faction no longer has.
                        faction.RemoveAllFromProductionQueue (rem);
                    }
                    faction.availableProductions.Add (production);
                    worthUpdating = true;
                }
            }
        // Starter traits are only merged, with no replacement rule; a recruit type's list is
        // written back even when nothing new was added.
        foreach (var recTrait in techNode.starterTraits) {
            var traits = faction.recruitType_dependent_starter_traits.GetValueOrDefault (
                recTrait.Key,
                new List<Trait> ()
            );
            foreach (var trait in recTrait.Value)
                if (!traits.Contains (trait)) {
                    traits.Add (trait);
                    worthUpdating = true;
                }
            faction.recruitType_dependent_starter_traits [recTrait.Key] = traits;
        }
        if (techNode.buildings != null)
            foreach (var building in techNode.buildings) {
                // Null building slots in the node are ignored.
                if (building != null && !faction.AvailableBuildings.Contains (building)) {
                    faction.AvailableBuildings.Add (building);
                    worthUpdating = true;
                }
            }
        return worthUpdating;
    }

    /// <summary>
    /// Sentences come out in a fixed order: buildings, building recruitments, capital recruitments,
    /// town recruitments, productions, then starter traits. Null entries are skipped rather than
    /// failing, and repeated sentences are removed at the end.
    /// </summary>
    public static List<string> GetImpactBullets (this Techtree tree, TechNode node)
    {
        var bullets = new List<string> ();
        if (node == null) return bullets;

        if (node.buildings != null)
            foreach (var building in node.buildings) {
                if (building == null) continue;
                bullets.Add (new SmartString (false, "Can build {0}.", building.name).ToString ());
            }

        if (node.buildingDependentRecruitments != null)
            foreach (var recruitmentGroup in node.buildingDependentRecruitments) {
                var building = recruitmentGroup.Key;
                var recruitments = recruitmentGroup.Value;
                if (building == null || recruitments == null) continue;

                foreach (var recruitment in recruitments) {
                    if (recruitment == null || recruitment.outputRecruitType == null) continue;
                    bullets.Add (new SmartString (
                        false,
                        "{0} can recruit {1}.",
                        building.name,
                        GetRecruitTypeName (recruitment.outputRecruitType)).ToString ());
                }
            }

        if (node.capitalRecruitments != null)
            foreach (var recruitment in node.capitalRecruitments) {
                if (recruitment == null || recruitment.outputRecruitType == null) continue;
                bullets.Add (new SmartString (
                    false,
                    "Can recruit {0} in the capital.",
                    GetRecruitTypeName (recruitment.outputRecruitType)).ToString ());
            }

        if (node.townRecruitments != null)
            foreach (var recruitment in node.townRecruitments) {
                if (recruitment == null || recruitment.outputRecruitType == null) continue;
                bullets.Add (new SmartString (
                    false,
                    "Towns can recruit {0}.",
                    GetRecruitTypeName (recruitment.outputRecruitType)).ToString ());
            }

        if (node.productions != null)
            foreach (var production in node.productions) {
                if (production == null || production.outputs == null || production.outputs.Count == 0) continue;
                var outputs = FormatResourceTypeList (production.outputs);
                // A production that beats one unlocked by an earlier requirement is reported as an
                // improvement instead of a new ability.
                if (tree.IsImprovedProduction (node, production)) {
                    bullets.Add (new SmartString (false, "Improved {0} production.", outputs).ToString ());
                    continue;
                }
                // Productions with no inputs get the shorter "Can produce" wording without a
                // "from" clause.
                var inputs = FormatResourceTypeList (production.inputs);
                bullets.Add (string.IsNullOrEmpty (inputs)
                    ? new SmartString (false, "Can produce {0}.", outputs).ToString ()
                    : new SmartString (false, "Can produce {0} from {1}.", outputs, inputs).ToString ());
            }

        if (node.starterTraits != null)
            foreach (var starterTraitGroup in node.starterTraits) {
                var recruitType = starterTraitGroup.Key;
                var traits = starterTraitGroup.Value;
                if (recruitType == null || traits == null) continue;

                foreach (var trait in traits) {
                    if (trait == null) continue;
                    bullets.Add (new SmartString (
                        false,
                        "New {0} recruits start with {1}.",
                        GetRecruitTypeName (recruitType),
                        trait.name).ToString ());
                }
            }

        return DistinctPreserveOrder (bullets);
    }

    public static List<string> GetImpactBullets (this Techtree tree, Tech tech)
    {
        if (tech == null || tree == null || tree.tree == null) return new List<string> ();

        // A negative index means the tech has no node in this tree, which yields an empty list.
        var techIndex = tree.FindTechIndex (tech);
        if (techIndex < 0) return new List<string> ();

        return tree.GetImpactBullets (tree.tree[techIndex]);
    }

    /// <summary>
    /// Two techs can unlock the same thing, so the combined list is deduplicated again after
    /// concatenation.
    /// </summary>
    public static List<string> GetImpactBullets (this Techtree tree, IEnumerable<Tech> techs)
    {
        var bullets = new List<string> ();
        if (tree == null || techs == null || tree.tree == null) return bullets;

        foreach (var tech in techs) {
            bullets.AddRange (tree.GetImpactBullets (tech));
        }

        return DistinctPreserveOrder (bullets);
    }

    /// <summary>
    /// Keeps the first occurrence of each string and drops null or blank ones, so the order set by
    /// GetImpactBullets survives.
    /// </summary>
    static List<string> DistinctPreserveOrder (IEnumerable<string> source)
    {
        var distinctCollection = new List<string> ();
        var seen = new HashSet<string> ();

        foreach (var item in source) {
            if (string.IsNullOrWhiteSpace (item)) continue;
            if (seen.Add (item))
                distinctCollection.Add (item);
        }

        return distinctCollection;
    }

    static bool IsImprovedProduction (this Techtree tree, TechNode node, Production production)
    {
        if (tree == null || node == null || production == null || tree.tree == null) {
            return false;
        }

        // The node must be in this tree, because its index is needed to look up its past
        // requirements.
        var nodeIndex = tree.tree.IndexOf (node);
        if (nodeIndex < 0) return false;

        // Every requirement returned for this node is checked; one earlier production that this
        // production beats is enough to return true.
        foreach (var requirement in tree.GetAllPastRequirements (nodeIndex, true)) {
            var requirementIndex = tree.FindTechIndex (requirement);
            if (requirementIndex < 0) continue;

            var requirementNode = tree.tree[requirementIndex];
            if (requirementNode?.productions == null) continue;

            foreach (var previousProduction in requirementNode.productions) {
                if (previousProduction == null) continue;
                if (production.isBetterThan (previousProduction))
                    return true;
            }
        }

        return false;
    }

    static string FormatResourceTypeList (IEnumerable<ResourceType> resources)
    {
        if (resources == null) return string.Empty;

        // Null resources are dropped and duplicates removed by reference, and each name is
        // translated with warnings ignored before joining.
        var names = resources
            .Where (resource => resource != null)
            .Distinct ()
            .Select (resource => ((string)resource.name)
                .SKTranslateFromString (ignoreWarnings: true))
            .ToList ();

        return JoinNaturalLanguageList (names);
    }

    /// <summary>
    /// Joins names as natural text, for example ["Iron", "Coal", "Wood"] becomes "Iron, Coal, and
    /// Wood" and two names become "Iron and Coal".
    /// </summary>
    static string JoinNaturalLanguageList (List<string> parts)
    {
        if (parts == null || parts.Count == 0) return string.Empty;
        if (parts.Count == 1) return parts[0];
        if (parts.Count == 2) return new SmartString (false, "{0} and {1}", parts[0], parts[1]).ToString ();

        return new SmartString (
            false,
            "{0}, and {1}",
            string.Join (", ", parts.Take (parts.Count - 1)),
            parts.Last ())
            .ToString ();
    }

    static string GetRecruitTypeName (RecruitType recruitType)
    {
        if (recruitType == null) return string.Empty;
        // Falls back to the asset name when no display name is set.
        return string.IsNullOrWhiteSpace (recruitType.recruitName)
            ? recruitType.name
            : recruitType.recruitName;
    }

    /// <summary>
    /// Couldn't use it because it shouldnt be called every time.
    /// it should be called once at the beginning and be done with it.
    /// </summary>
    [System.Obsolete ("Couldn't use it because it shouldnt be called every time. it should be called once at the beginning and be done with it.")]
    static void GetReplaced (this RecruitType recType, ref HashSet<RecruitType> replaced)
    {
        // Walks the replaces lists recursively, so the set ends up holding indirectly replaced
        // types as well.
        foreach (var other in recType.replaces) {
            replaced.Add (other);
            other.GetReplaced (ref replaced);
        }
    }

    /// <summary>
    /// Returns false, with an empty list, when any existing recruitment's type lists this one's
    /// type in its replaces. Otherwise it returns true and lists the existing recruitments whose
    /// types this one replaces. Only direct replaces entries are checked. With no existing
    /// recruitments it returns true and an empty list.
    /// </summary>
    static bool CanReplace (this Recruitment thisRec, IEnumerable<Recruitment> others, out List<Recruitment> recsToRemove)
    {
        recsToRemove = new List<Recruitment> ();
        foreach (var other in others) {
            if (thisRec.outputRecruitType.replaces.Contains (other.outputRecruitType))
                recsToRemove.Add (other);
            else if (other.outputRecruitType.replaces.Contains (thisRec.outputRecruitType)) {
                recsToRemove.Clear ();
                return false;
            }
        }
        return true;
    }

    static bool CanReplace (
        this Production thisProd,
        IEnumerable<Production> others,
        out List<Production> prodsToRemove)
    {
        // Uses the same rule as the recruitment overload, with isBetterThan standing in for the
        // replaces lists.
        prodsToRemove = new List<Production> ();
        foreach (var other in others) {
            if (thisProd.isBetterThan (other))
                prodsToRemove.Add (other);
            else if (other.isBetterThan (thisProd)) {
                prodsToRemove.Clear ();
                return false;
            }
        }
        return true;
    }

    static bool isBetterThan (this Production thisProd, Production otherProd)
    {
        // The set comparison ignores order and duplicates, so two productions match when they use
        // the same kinds of resources. The counts below then differ only through repeated entries.
        var sameInputs = thisProd.inputs.ToHashSet ().SetEquals (otherProd.inputs.ToHashSet ());
        var sameOutputs = thisProd.outputs.ToHashSet ().SetEquals (otherProd.outputs.ToHashSet ());
        if (sameInputs && sameOutputs) {
            // Example: outputs [Wood, Wood] from [Log] at labor 2 gives ratio 2 and 1 output per
            // labor, against [Wood] from [Log] at labor 2 with ratio 1 and 0.5 per labor, so the
            // first is better.
            var thisRatio = thisProd.outputs.Count () / (float)thisProd.inputs.Count ();
            var thatRatio = otherProd.outputs.Count () / (float)otherProd.inputs.Count ();
            // Labor cost is clamped to at least 1, which keeps the divisor above zero.
            var thisOutBYLab = (thisProd.outputs.Count ()) / (float)math.max (1, thisProd.laborCost);
            var thatOutBYLab = (otherProd.outputs.Count ()) / (float)math.max (1, otherProd.laborCost);
            // Better means strictly ahead on one measure and not behind on the other; two equal
            // productions are not better than each other.
            return (thisRatio > thatRatio && thisOutBYLab >= thatOutBYLab)
                || (thisRatio >= thatRatio && thisOutBYLab > thatOutBYLab);
        }
        // Productions over different resource kinds are never compared as better or worse.
        return false;
    }

    /// <summary>
    /// True when every key of the other dictionary is present here with a value at least as large.
    /// Keys only in this dictionary are ignored, and an empty other dictionary gives true.
    /// </summary>
    public static bool HasEqualOrMoreItemsThan<TKey> (
        this Dictionary<TKey, int> thisDictionary,
        Dictionary<TKey, int> otherDictionary
    ) => otherDictionary.All (reqPair =>
            thisDictionary.TryGetValue (reqPair.Key, out var thisVal)
            && thisVal >= reqPair.Value);

    /// <summary>
    /// An empty other dictionary gives false, because Any finds no key. The indexer lookup cannot
    /// hit a missing key, since &amp;&amp; only evaluates it after All has found every key present.
    /// </summary>
    public static bool HasMoreItemsThan<TKey> (
        this Dictionary<TKey, int> thisDictionary,
        Dictionary<TKey, int> otherDictionary
    ) =>
        // Check that for every key in otherDictionary, thisDictionary[key] >= otherDictionary[key]
        otherDictionary.All (reqPair =>
            thisDictionary.TryGetValue (reqPair.Key, out var thisVal)
            && thisVal >= reqPair.Value)
        // Check that there's at least one key in otherDictionary where thisDictionary[key] > otherDictionary[key]
        && otherDictionary.Any (reqPair =>
            thisDictionary[reqPair.Key] > reqPair.Value);

    /// <summary>
    /// Works as multiset containment on a copy, so the caller's list is untouched. Each Remove
    /// consumes one match, so duplicates must be matched one for one: [a, a, b] covers [a, b] but
    /// [a, b] does not cover [a, a].
    /// </summary>
    public static bool HasEqualOrMoreItemsThan<T> (
        this List<T> thisList,
        List<T> otherList
    ) {
        var remaining = new List<T> (thisList);
        foreach (var item in otherList) {
            if (!remaining.Remove (item)) return false;
        }
        return true;
    }

    public static bool HasMoreItemsThan<T> (
        this List<T> thisList,
        List<T> otherList
    ) {
        var remaining = new List<T> (thisList);
        foreach (var item in otherList) {
            if (!remaining.Remove (item)) return false;
        }
        // Example: [a, a, b] against [a, b] leaves [a] over, so it returns true; equal multisets
        // leave nothing and return false.
        return remaining.Count > 0;
    }
}
