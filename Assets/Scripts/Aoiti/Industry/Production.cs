/*
 * Asset for a production recipe: the resource types it consumes, the ones it yields and its labor
 * cost.
 */
using UnityEngine;

using System.Collections.Generic;
using System.Linq;

namespace Aoiti.Industry
{
    [CreateAssetMenu(menuName = "GameCore/new Production")]
    public class Production : ScriptableObject
    {
        public override string ToString()
        {
            // Inputs named A and B with output C print as "A+B=>C".
            return string.Join("+", inputs.Select(x => x.name)) + "=>" + string.Join("+", outputs.Select(x => x.name));
        }
        public List<ResourceType> inputs = new List<ResourceType>();
        public List<ResourceType> outputs = new List<ResourceType>();
        public int laborCost = 2;
    }
}
