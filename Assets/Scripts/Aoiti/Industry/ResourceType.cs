/*
 * Asset for a resource type: its sprite, map tile, discovery requirement and price limits
 * initialised from 8 and 24.
 */
using UnityEngine;

using Aoiti.Maps;

namespace Aoiti.Industry
{
    [CreateAssetMenu(menuName = "GameCore/new ResourceType")]
    public class ResourceType : ScriptableObject
    {
        public Sprite sprite;
        public resourceTile tile;
        public bool requiresDiscovery = true;
        public MinMaxInt priceLimits = new MinMaxInt(8, 24);
    }
}
