using System.Threading.Tasks;
using UnityEngine;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Localization;
using Aoiti.Maps;
using Aoiti.Parties;
using Recruitment = Aoiti.Parties.Recruitment;

/// <summary>
/// Simple AI behavior script for randomly making units.
/// </summary>
[CreateAssetMenu(menuName = "GameCore/AI/new simple diplomacy AI")]
public class SimpleAIRandomUnitGenerator : AIBehaviour
{
    [SerializeField]
    public virtual async Task Initiate(Faction faction)
    {
        // Allow commands to be issued.
        await AwaitCommandQueue();
    }
}
