/*
 * Builds a faction's tech tree as a patched copy of another tree. RebuildFromBase copies every
 * base node's lists and dictionaries, then removes nodes, adds nodes, swaps recruitments, applies
 * per-node patches and finally logs consistency warnings. Each step edits the shared tree list in
 * place, so order matters: removal runs before addition so a removed tech can be re-added as a
 * fresh node, and replacements run before patches so patches see the swapped entries. Nodes are
 * found by Tech reference, taking the first match.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.Industry;

namespace Aoiti.Techs
{
    /// <summary>
    /// The stored tree is a generated result: rebuilding overwrites it from baseTree and the
    /// override lists below, so hand edits to the tree itself are lost on the next rebuild.
    /// </summary>
    [CreateAssetMenu(menuName = "GameCore/new Faction Techtree")]
    public class FactionTechTree : Techtree
    {
        /// <summary>
        /// Source tree copied on rebuild; its nodes are not edited, because every list and
        /// dictionary is copied first.
        /// </summary>
        [Header("Base")]
        public Techtree baseTree;

        /// <summary>
        /// Techs listed here lose their nodes, and any node that required one inherits that tech's
        /// own prerequisites instead.
        /// </summary>
        [Header("Structural Overrides")]
        public List<Tech> removedTechNodes = new List<Tech>();
        /// <summary>
        /// A node whose tech is already present is skipped with a warning, so these entries cannot
        /// override base nodes; node patches do that.
        /// </summary>
        public List<TechNode> addedTechNodes = new List<TechNode>();

        /// <summary>
        /// Applied in list order across the whole tree, so a later entry sees earlier results: A→B
        /// followed by B→C leaves C where A was.
        /// </summary>
        [Header("Recruitment Replacements")]
        public List<RecruitmentReplacement> recruitmentReplacements = new List<RecruitmentReplacement>();

        /// <summary>
        /// Applied in list order, so several patches for one tech stack on the same node.
        /// </summary>
        [Header("Node Patches")]
        public List<TechNodePatch> nodePatches = new List<TechNodePatch>();

        /// <summary>
        /// The EasyButtons attribute puts this method on an inspector button.
        /// </summary>
        [EasyButtons.Button("Rebuild From Base Tree")]
        public void RebuildFromBase()
        {
            if (baseTree == null)
            {
                Debug.LogWarning(name + ": cannot rebuild faction tech tree because baseTree is not assigned.", this);
                return;
            }

            // Needed because tree is replaced before baseTree.tree is read: with baseTree == this,
            // the copy would read the fresh empty list and wipe the tree.
            if (baseTree == this)
            {
                Debug.LogWarning(name + ": cannot rebuild faction tech tree from itself.", this);
                return;
            }

            nodeUIsize = baseTree.nodeUIsize;
            tree = new List<TechNode>();

            if (baseTree.tree != null)
            {
                foreach (TechNode baseNode in baseTree.tree)
                {
                    // A null base entry becomes an empty node with no tech.
                    tree.Add(CopyNode(baseNode));
                }
            }

            RemoveTechNodes();
            AddTechNodes();
            ApplyRecruitmentReplacements();
            ApplyNodePatches();
            // Runs last so it checks the final result; it only logs and never changes the tree.
            ValidateMaterializedTree();

            Debug.Log(string.Format("{0}: rebuilt faction tech tree from {1}. Nodes: {2}.", name, baseTree.name, tree.Count), this);
        }

        /// <summary>
        /// Three passes: map techs to nodes, rewrite the requirements of surviving nodes, then
        /// delete removed nodes. Deletion comes last so bridging can still read the removed nodes'
        /// requirements.
        /// </summary>
        void RemoveTechNodes()
        {
            if (removedTechNodes == null)
                return;

            var nodesByTech = new Dictionary<Tech, TechNode>();

            foreach (TechNode node in tree)
            {
                if (node == null || node.tech == null)
                    continue;

                // With duplicate techs only the first node is mapped, matching the first-match
                // lookup in FindNode.
                if (!nodesByTech.ContainsKey(node.tech))
                    nodesByTech.Add(node.tech, node);
            }

            var removalSet = new HashSet<Tech>();

            foreach (Tech removedTech in removedTechNodes)
            {
                if (removedTech == null)
                    continue;

                // Techs that are not in the copied tree stay out of the removal set, so later
                // passes only see techs that actually have nodes.
                if (!nodesByTech.ContainsKey(removedTech))
                {
                    Debug.LogWarning(name + ": removal skipped because tech '" + removedTech.name + "' was not found in the copied base tree.", this);
                    continue;
                }

                removalSet.Add(removedTech);
            }

            if (removalSet.Count == 0)
                return;

            foreach (TechNode node in tree)
            {
                // Removed nodes are skipped so their requirement lists stay intact for
                // AddBridgedRequirements to read.
                if (node == null || node.tech == null || removalSet.Contains(node.tech) || node.requirements == null)
                    continue;

                // Every surviving node passes through here, so whenever anything is removed, nulls
                // and duplicate requirements are dropped from all of them.
                var repairedRequirements = new List<Tech>();

                foreach (Tech requirement in node.requirements)
                {
                    if (requirement == null)
                        continue;

                    if (removalSet.Contains(requirement))
                    {
                        // Example: C requires B, B requires A and D, and B is removed, so C ends
                        // up requiring A and D.
                        AddBridgedRequirements(requirement, node.tech, removalSet, nodesByTech, repairedRequirements, new HashSet<Tech>());
                    }
                    else if (!repairedRequirements.Contains(requirement))
                    {
                        repairedRequirements.Add(requirement);
                    }
                }

                // Cleared and refilled rather than reassigned, so the node keeps its existing list
                // object.
                node.requirements.Clear();
                node.requirements.AddRange(repairedRequirements);
            }

            // Walks backwards so RemoveAt does not shift indices still to be visited; every node
            // for a removed tech goes, including duplicates.
            for (int i = tree.Count - 1; i >= 0; i--)
            {
                TechNode node = tree[i];

                if (node != null && node.tech != null && removalSet.Contains(node.tech))
                    tree.RemoveAt(i);
            }
        }

        /// <summary>
        /// Appends the nearest surviving ancestors of removedTech to target and recurses through
        /// chains of removed techs: if C needs B, B needs A, A needs Z, and both A and B are
        /// removed, C ends up needing Z. The visited set stops cycles among removed techs, and
        /// skipping destinationTech keeps a node from requiring itself.
        /// </summary>
        static void AddBridgedRequirements(Tech removedTech, Tech destinationTech, HashSet<Tech> removalSet, Dictionary<Tech, TechNode> nodesByTech, List<Tech> target, HashSet<Tech> visitedRemovedTechs)
        {
            if (removedTech == null || !visitedRemovedTechs.Add(removedTech))
                return;

            // A removed tech with no mapped node or no requirements adds nothing, so the dependent
            // simply loses that prerequisite.
            if (!nodesByTech.TryGetValue(removedTech, out TechNode removedNode) || removedNode.requirements == null)
                return;

            foreach (Tech requirement in removedNode.requirements)
            {
                if (requirement == null || requirement == destinationTech)
                    continue;

                if (removalSet.Contains(requirement))
                {
                    AddBridgedRequirements(requirement, destinationTech, removalSet, nodesByTech, target, visitedRemovedTechs);
                }
                else if (!target.Contains(requirement))
                {
                    target.Add(requirement);
                }
            }
        }

        /// <summary>
        /// Added nodes' requirements are not bridged; one that names a removed tech is only
        /// reported by validation.
        /// </summary>
        void AddTechNodes()
        {
            if (addedTechNodes == null)
                return;

            foreach (TechNode source in addedTechNodes)
            {
                if (source == null || source.tech == null)
                    continue;

                // Also catches repeats within addedTechNodes, because each accepted node is in
                // tree before the next check.
                if (FindTechIndexSafe(source.tech) >= 0)
                {
                    Debug.LogWarning(name + ": added tech node '" + source.tech.name + "' skipped because the tree already contains that tech.", this);
                    continue;
                }

                tree.Add(CopyNode(source));
            }
        }

        /// <summary>
        /// For each replacement, visits every node, or only the node with the given tech, and
        /// replaces entries in the lists its scope selects; EverywhereSelected covers the town,
        /// capital and building-dependent lists. The count sums over all nodes, so the warning
        /// fires only when nothing matched anywhere.
        /// </summary>
        void ApplyRecruitmentReplacements()
        {
            if (recruitmentReplacements == null)
                return;

            foreach (RecruitmentReplacement replacement in recruitmentReplacements)
            {
                if (replacement == null || replacement.from == null)
                    continue;

                int totalReplacements = 0;

                foreach (TechNode node in tree)
                {
                    if (replacement.tech != null && node.tech != replacement.tech)
                        continue;

                    if (replacement.scope == RecruitmentPatchScope.EverywhereSelected || replacement.scope == RecruitmentPatchScope.TownRecruitments)
                    {
                        totalReplacements += ReplaceInList(node.townRecruitments, replacement.from, replacement.to);
                    }

                    if (replacement.scope == RecruitmentPatchScope.EverywhereSelected || replacement.scope == RecruitmentPatchScope.CapitalRecruitments)
                    {
                        totalReplacements += ReplaceInList(node.capitalRecruitments, replacement.from, replacement.to);
                    }

                    if (replacement.scope == RecruitmentPatchScope.EverywhereSelected || replacement.scope == RecruitmentPatchScope.BuildingDependentRecruitments)
                    {
                        totalReplacements += ReplaceInBuildingRecruitments(node, replacement);
                    }
                }

                if (replacement.warnIfMissing && totalReplacements == 0)
                {
                    Debug.LogWarning(name + ": recruitment replacement source '" + replacement.from.name + "' was not found.", this);
                }
            }
        }

        /// <summary>
        /// Only list contents change here, never keys, so enumerating the dictionary is not
        /// disturbed; a null building checks every key.
        /// </summary>
        int ReplaceInBuildingRecruitments(TechNode node, RecruitmentReplacement replacement)
        {
            if (node.buildingDependentRecruitments == null)
                return 0;

            int totalReplacements = 0;

            foreach (KeyValuePair<BuildingType, List<Recruitment>> pair in node.buildingDependentRecruitments)
            {
                if (replacement.building != null && pair.Key != replacement.building)
                    continue;

                totalReplacements += ReplaceInList(pair.Value, replacement.from, replacement.to);
            }

            return totalReplacements;
        }

        /// <summary>
        /// A patch targets the first node with its tech; a patch for a missing tech, including one
        /// removed earlier, is skipped with a warning.
        /// </summary>
        void ApplyNodePatches()
        {
            if (nodePatches == null)
                return;

            foreach (TechNodePatch patch in nodePatches)
            {
                if (patch == null || patch.tech == null)
                    continue;

                TechNode node = FindNode(patch.tech);

                if (node == null)
                {
                    Debug.LogWarning(name + ": patch skipped because tech '" + patch.tech.name + "' was not found.", this);
                    continue;
                }

                // Every node in tree was made by CopyNode, so these lists are non-null and the
                // null guard in ApplyListPatch drops nothing.
                ApplyListPatch(node.townRecruitments, patch.clearTownRecruitments, patch.removeTownRecruitments, patch.addTownRecruitments);
                ApplyListPatch(node.capitalRecruitments, patch.clearCapitalRecruitments, patch.removeCapitalRecruitments, patch.addCapitalRecruitments);
                ApplyBuildingRecruitmentPatches(node, patch.buildingRecruitmentPatches);
                ApplyStarterTraitPatches(node, patch.starterTraitPatches);
                ApplyListPatch(node.productions, patch.clearProductions, patch.removeProductions, patch.addProductions);
                ApplyListPatch(node.buildings, patch.clearBuildings, patch.removeBuildings, patch.addBuildings);
            }
        }

        /// <summary>
        /// Creates the key with an empty list when it is missing, so a building not yet on the node
        /// can gain recruitments. With removeKeyIfEmpty, a patch that leaves the list empty deletes
        /// the key: key absent, remove [X], add [] gives a key that is created and then deleted.
        /// </summary>
        void ApplyBuildingRecruitmentPatches(TechNode node, List<BuildingRecruitmentPatch> patches)
        {
            if (patches == null)
                return;

            if (node.buildingDependentRecruitments == null)
                node.buildingDependentRecruitments = new SerializableDictionary<BuildingType, List<Recruitment>, TechNode.recruitmentStorage>();

            foreach (BuildingRecruitmentPatch patch in patches)
            {
                if (patch == null || patch.building == null)
                    continue;

                if (!node.buildingDependentRecruitments.TryGetValue(patch.building, out List<Recruitment> list) || list == null)
                {
                    list = new List<Recruitment>();
                    node.buildingDependentRecruitments[patch.building] = list;
                }

                RemoveItems(list, patch.removeRecruitments);
                AddUniqueItems(list, patch.addRecruitments);

                if (patch.removeKeyIfEmpty && list.Count == 0)
                    node.buildingDependentRecruitments.Remove(patch.building);
            }
        }

        /// <summary>
        /// Same create, remove, add and prune sequence as the building patches, keyed by recruit
        /// type.
        /// </summary>
        void ApplyStarterTraitPatches(TechNode node, List<StarterTraitPatch> patches)
        {
            if (patches == null)
                return;

            if (node.starterTraits == null)
                node.starterTraits = new SerializableDictionary<RecruitType, List<Trait>, TechNode.traitStorage>();

            foreach (StarterTraitPatch patch in patches)
            {
                if (patch == null || patch.recruitType == null)
                    continue;

                if (!node.starterTraits.TryGetValue(patch.recruitType, out List<Trait> list) || list == null)
                {
                    list = new List<Trait>();
                    node.starterTraits[patch.recruitType] = list;
                }

                RemoveItems(list, patch.removeTraits);
                AddUniqueItems(list, patch.addTraits);

                if (patch.removeKeyIfEmpty && list.Count == 0)
                    node.starterTraits.Remove(patch.recruitType);
            }
        }

        /// <summary>
        /// Clear runs first, so clear plus additions replaces the list; an item in both the remove
        /// and add lists ends up present.
        /// </summary>
        static void ApplyListPatch<T>(List<T> list, bool clear, List<T> remove, List<T> add) where T : UnityEngine.Object
        {
            if (list == null)
                return;

            if (clear)
                list.Clear();

            RemoveItems(list, remove);
            AddUniqueItems(list, add);
        }

        /// <summary>
        /// Scans backwards so RemoveAt, used when to is null, does not skip entries. Duplicates are
        /// then removed, keeping the first: [A, B, A] with A→B becomes [B, B, B], then [B], and 2
        /// is returned. The dedupe runs even when nothing matched, so existing duplicate references
        /// disappear too.
        /// </summary>
        static int ReplaceInList<T>(List<T> list, T from, T to) where T : UnityEngine.Object
        {
            if (list == null || from == null)
                return 0;

            int count = 0;

            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (list[i] != from)
                    continue;

                count++;

                if (to == null)
                {
                    list.RemoveAt(i);
                }
                else
                {
                    list[i] = to;
                }
            }

            RemoveDuplicateReferences(list);

            return count;
        }

        static void RemoveItems<T>(List<T> list, List<T> remove) where T : UnityEngine.Object
        {
            if (list == null || remove == null)
                return;

            foreach (T item in remove)
            {
                if (item == null)
                    continue;

                // RemoveAll drops every occurrence, not just the first.
                list.RemoveAll(x => x == item);
            }
        }

        static void AddUniqueItems<T>(List<T> list, List<T> add) where T : UnityEngine.Object
        {
            if (list == null || add == null)
                return;

            foreach (T item in add)
            {
                if (item == null)
                    continue;

                // Additions never create duplicates, but duplicates already in the list stay.
                if (!list.Contains(item))
                    list.Add(item);
            }
        }

        /// <summary>
        /// Keeps the first occurrence of each non-null item and deletes later copies; j runs
        /// downwards so removals do not shift positions still to be checked, and null entries stay
        /// in place.
        /// </summary>
        static void RemoveDuplicateReferences<T>(List<T> list) where T : UnityEngine.Object
        {
            if (list == null)
                return;

            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] == null)
                    continue;

                for (int j = list.Count - 1; j > i; j--)
                {
                    if (list[j] == list[i])
                        list.RemoveAt(j);
                }
            }
        }

        /// <summary>
        /// Null for a null or missing tech.
        /// </summary>
        TechNode FindNode(Tech tech)
        {
            int index = FindTechIndexSafe(tech);

            if (index < 0)
                return null;

            return tree[index];
        }

        /// <summary>
        /// Linear search that returns the first node with this tech, or -1 when tech or tree is
        /// null or nothing matches.
        /// </summary>
        int FindTechIndexSafe(Tech tech)
        {
            if (tech == null || tree == null)
                return -1;

            for (int i = 0; i < tree.Count; i++)
            {
                if (tree[i] != null && tree[i].tech == tech)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// New lists and dictionaries holding the same element references, so the copy's
        /// collections can be edited without touching the source; null source lists become empty
        /// lists.
        /// </summary>
        static TechNode CopyNode(TechNode source)
        {
            var copy = new TechNode();

            if (source == null)
                return copy;

            copy.tech = source.tech;
            copy.requirements = CopyList(source.requirements);
            copy.bookCost = source.bookCost;
            copy.artworkCost = source.artworkCost;
            copy.UIposition = source.UIposition;
            copy.buildingDependentRecruitments = CopyRecruitmentDictionary(source.buildingDependentRecruitments);
            copy.capitalRecruitments = CopyList(source.capitalRecruitments);
            copy.townRecruitments = CopyList(source.townRecruitments);
            copy.starterTraits = CopyTraitDictionary(source.starterTraits);
            copy.productions = CopyList(source.productions);
            copy.buildings = CopyList(source.buildings);

            return copy;
        }

        static List<T> CopyList<T>(List<T> source)
        {
            if (source == null)
                return new List<T>();

            return new List<T>(source);
        }

        /// <summary>
        /// Null keys are dropped and a null value becomes an empty list, so each key in the copy
        /// maps to its own list.
        /// </summary>
        static SerializableDictionary<BuildingType, List<Recruitment>, TechNode.recruitmentStorage> CopyRecruitmentDictionary(SerializableDictionary<BuildingType, List<Recruitment>, TechNode.recruitmentStorage> source)
        {
            var copy = new SerializableDictionary<BuildingType, List<Recruitment>, TechNode.recruitmentStorage>();

            if (source == null)
                return copy;

            foreach (KeyValuePair<BuildingType, List<Recruitment>> pair in source)
            {
                if (pair.Key == null)
                    continue;

                copy[pair.Key] = CopyList(pair.Value);
            }

            return copy;
        }

        /// <summary>
        /// Same rules as the recruitment dictionary copy.
        /// </summary>
        static SerializableDictionary<RecruitType, List<Trait>, TechNode.traitStorage> CopyTraitDictionary(SerializableDictionary<RecruitType, List<Trait>, TechNode.traitStorage> source)
        {
            var copy = new SerializableDictionary<RecruitType, List<Trait>, TechNode.traitStorage>();

            if (source == null)
                return copy;

            foreach (KeyValuePair<RecruitType, List<Trait>> pair in source)
            {
                if (pair.Key == null)
                    continue;

                copy[pair.Key] = CopyList(pair.Value);
            }

            return copy;
        }

        /// <summary>
        /// Reports but does not repair: the first pass records each tech and flags repeats, and the
        /// second flags requirements naming a tech that has no node, such as an added node
        /// requiring a removed tech.
        /// </summary>
        void ValidateMaterializedTree()
        {
            if (tree == null)
                return;

            var presentTechs = new HashSet<Tech>();

            foreach (TechNode node in tree)
            {
                if (node == null || node.tech == null)
                    continue;

                if (!presentTechs.Add(node.tech))
                {
                    Debug.LogWarning(name + ": materialized tree has duplicate tech node '" + node.tech.name + "'.", this);
                }
            }

            foreach (TechNode node in tree)
            {
                if (node == null || node.requirements == null)
                    continue;

                foreach (Tech requirement in node.requirements)
                {
                    if (requirement != null && !presentTechs.Contains(requirement))
                    {
                        Debug.LogWarning(name + ": tech '" + node.tech.name + "' requires '" + requirement.name + "', but that requirement is not in the materialized tree.", this);
                    }
                }
            }
        }
    }
}
