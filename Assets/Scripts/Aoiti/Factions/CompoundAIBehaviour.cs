using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Aoiti.Factions;
using Aoiti.Parties;
using Aoiti.Traits;
using System.Threading.Tasks;
using NPOI.SS.Formula.Functions;
using Aoiti.Maps;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/new compound ai behaviour")]
    public class CompoundAIBehaviour : AIBehaviour
    {

        public List<AIBehaviour> AIBehaviours = new List<AIBehaviour>();
        public bool skipIfFactionInHotseat;

        public override async Task Initiate(Faction faction)
        {
            if (skipIfFactionInHotseat && GameManager.main.hotseatFactions.Contains(faction))
                return;

            await Task.Yield();

            foreach (var itm in AIBehaviours)
            {
                await itm.Initiate(faction);
                await AIBehaviour.AwaitCommandQueue();
            }
        }
    }
    

}
