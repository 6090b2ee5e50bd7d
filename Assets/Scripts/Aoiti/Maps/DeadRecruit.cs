/*
 * Keeps a dead recruit on the map for a few turns by counting turn ends, then removes its game
 * object, along with its regiment when that regiment reports no recruits.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.Maps
{
    public class DeadRecruit : RecruitBase, IEndTurnUpdatable
    {
        private const int REMOVA_AFTER = 4;
        
        [field: SerializeField]
        public override string personalFirstName { get; set; }

        [field: SerializeField]
        public override string personalLastName { get; set; }

        private int deadForXTurns;
        public void OnTurnEnd()
        {
            deadForXTurns++;
            if (deadForXTurns >= REMOVA_AFTER)
            {
                Destroy();
            }
        }

        void Destroy()
        {
            // A null regiment makes this comparison false, so only the recruit's own object is
            // destroyed.
            if (regiment?.recruits.Length == 0)
            {
                GameObject.Destroy(regiment);
            }
            
            transform.SetParent(null);
            GameObject.Destroy(gameObject);
        }
    }
}
