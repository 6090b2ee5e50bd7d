using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Techs
{
    /// <summary>
    /// The techs a faction can research, each with the techs it requires.
    /// </summary>
    [CreateAssetMenu(menuName = "GameCore/new Techtree")]
    public class Techtree : ScriptableObject
    {
        public Vector2 nodeUIsize = new Vector2(100, 100);
        public List<TechNode> tree = new List<TechNode>();

        public int FindTechIndex(Tech tech)
        {
            return tree.FindIndex(x => x != null && x.tech == tech);
        }

        /// <summary>
        /// fills the list with the nodes not yet discovered whose requirements are all discovered
        /// </summary>
        public void GetAvailableTechs(SerializableHashSet<Tech> discoveredTechs, ref List<TechNode> availableTechs)
        {
            if (availableTechs == null)
            {
                availableTechs = new List<TechNode>();
            }
            availableTechs.Clear();
            foreach (var node in tree)
            {
                if (node == null || node.tech == null || discoveredTechs.Contains(node.tech))
                {
                    continue;
                }
                if (node.requirements == null || node.requirements.All(x => x == null || discoveredTechs.Contains(x)))
                {
                    availableTechs.Add(node);
                }
            }
        }

        /// <summary>
        /// the techs that the node at the index requires; with recursive, also those they require, and so on
        /// </summary>
        public IEnumerable<Tech> GetAllPastRequirements(int nodeIndex, bool recursive)
        {
            var found = new HashSet<Tech>();
            var open = new Stack<Tech>();
            if (nodeIndex < 0 || nodeIndex >= tree.Count || tree[nodeIndex]?.requirements == null)
            {
                return found;
            }
            foreach (var requirement in tree[nodeIndex].requirements)
            {
                open.Push(requirement);
            }
            while (open.Count > 0)
            {
                var tech = open.Pop();
                if (tech == null || !found.Add(tech) || !recursive)
                {
                    continue;
                }
                int index = FindTechIndex(tech);
                if (index >= 0 && tree[index].requirements != null)
                {
                    foreach (var requirement in tree[index].requirements)
                    {
                        open.Push(requirement);
                    }
                }
            }
            return found;
        }
    }
}
