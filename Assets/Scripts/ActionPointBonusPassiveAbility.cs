/*
 * At each cycle end, adds action points to the owning recruit and to every recruit in its
 * regiment, each capped at MaxActionPoints. This happens only if the recruit's current cell
 * qualifies, either because its topology tile is in BonusGivingTiles or through the land and sea
 * flags.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/Scout related/new ActionPoint Bonus Pa.")]
public class ActionPointBonusPassiveAbility : Ability, ICycleEndAbility
{
    /// <summary>
    /// When true, only the tile list decides, and ApplyOnLand and ApplyOnSea are ignored.
    /// </summary>
    [SerializeField]
    bool OnlyAtCertainTiles;
    [SerializeField]
    List<topologyTile> BonusGivingTiles = new List<topologyTile>();


    [Header("Following is checked if the OnlyAtCertainTiles is False")]
    [SerializeField]
    bool ApplyOnLand = true;


    [SerializeField]
    bool ApplyOnSea;


    [Header("Bonus amounts. Works cumulative")]
    [SerializeField]
    int BonusToSelf = 0;
    [SerializeField]
    int BonusInRegiment = 0;


    [SerializeField]
    int MaxActionPoints = 140;

    public void OnCycleEndAbility(Recruit thisRecruit, int traitAge) {
        // A destroyed regiment gets no bonus at all.
        if (thisRecruit.regiment.IsDestroyed()) return;
        if (OnlyAtCertainTiles) {
            if (BonusGivingTiles.Contains(Map.main.GetTopologyTile(thisRecruit.cell))) {
                // The recruit is also in its own regiment, so it gets both bonuses. For example,
                // 100 + 20 gives 120, then 120 + 30 is clamped from 150 to 140.
                thisRecruit.remainingActionPoints = Mathf.Min(MaxActionPoints, thisRecruit.remainingActionPoints + BonusToSelf);

                foreach (var recruit in thisRecruit.regiment.recruits) {
                    recruit.remainingActionPoints = Mathf.Min(MaxActionPoints, recruit.remainingActionPoints + BonusInRegiment);
                }
                return;
            }           
        } else {
            // Land cells use ApplyOnLand and all other cells use ApplyOnSea.
            if (Map.main.IsLand(thisRecruit.cell) ? ApplyOnLand : ApplyOnSea) {
                thisRecruit.remainingActionPoints = Mathf.Min(MaxActionPoints, thisRecruit.remainingActionPoints + BonusToSelf);

                foreach (var recruit in thisRecruit.regiment?.recruits) {
                    recruit.remainingActionPoints = Mathf.Min(MaxActionPoints, recruit.remainingActionPoints + BonusInRegiment);
                }



            }
        }
    }
}
