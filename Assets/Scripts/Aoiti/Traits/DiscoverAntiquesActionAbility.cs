/*
 * Decides whether a recruit can discover antiques and, if so, builds the command for it.
 * GetCommand relies on CanPerform, which first checks that the recruit's cell holds a
 * DiscoverableTile listed in discoverableRuinTiles, then checks the configured requirements.
 */
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using System.Linq;
using UnityEngine;
using PrivaDex;

namespace Aoiti.Traits
{
    [CreateAssetMenu(menuName = "GameCore/Abilities/Gentleman Related/Discover Antiques Aa.")]
    public class DiscoverAntiquesActionAbility : ActionAbility
    {
        [System.Serializable]
        public class TileToResources : SerializableDictionary.Storage<System.Collections.Generic.List<ResourceType>> { }

        [SerializeField] Requirements requirements;
        /// <summary>
        /// A tile found at the recruit's cell fails the check unless it is in this set.
        /// </summary>
        public SerializableHashSet<DiscoverableTile> discoverableRuinTiles = new SerializableHashSet<DiscoverableTile>();
        public float probability;

        public override bool GetCommand(Recruit recruit, out Command command, out SmartString failReason, out Requirements reqs, out float probability)
        {
            // The tile found here is not passed on; the command receives only the recruit and this
            // ability.
            if (CanPerform(recruit, out failReason, out var tile, out reqs))
            {
                probability = this.probability;
                command = new DiscoverAntiquesCommand(recruit, this);
                return true;
            }
            else
            {
                command = null;
                // Zeroing the outputs keeps every out parameter assigned when the check fails.
                probability = 0;
                return false;
            }
        }

        public bool CanPerform(Recruit recruit, out SmartString failReason, out DiscoverableTile discoverableTile, out Requirements reqs)
        {
            // Requirements are assigned first, so callers get them even when the site check fails.
            reqs = GetRequirementDesc();
            discoverableTile = Map.main.GetImprovementTile<DiscoverableTile>(recruit.cell);
            if (discoverableTile == null || !discoverableRuinTiles.Contains(discoverableTile))
            {
                failReason = "No applicable ancient site at the location.";
                return false;
            }
            // Here failReason is whatever CanBeMetBy reports.
            if(!reqs.CanBeMetBy(recruit, out failReason))
            {
                return false;
            }
            return true;
        }

        public override Requirements GetRequirementDesc() => requirements;
    }
}
