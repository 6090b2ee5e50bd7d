/*
 * A hex rule tile that draws ownership borders. GetTileData tints each cell opaque in its owning
 * faction's colour, or hides it on sea (unless drawOnSea) and on unowned cells. GetRule compares
 * the owner of the cell with each of its six neighbours, by town when showTownBorders is set and
 * by faction otherwise. It returns the first rule whose six connected flags all agree with those
 * comparisons. Both methods read Map.main, so they need the map to be loaded.
 */
using UnityEngine;
using UnityEngine.Tilemaps;
using Aoiti.Factions;
using System;

namespace Aoiti.Maps
{
public class borderTile : AnimatedRuleTile
{
    [SerializeField] bool drawOnSea = false;
    [SerializeField] bool showTownBorders = false;

    /// <summary>
    /// Scores one side of a rule: a true flag is met when the two owners differ, a false flag when
    /// they match. The comparison is UnityEngine.Object equality, so two nulls count as the same
    /// owner.
    /// </summary>
    protected int ConditionCheck(UnityEngine.Object f1, UnityEngine.Object f2, bool cond)
    {
        if (cond)
        {
            if (f1 != f2)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
        else
        {
            if (f1 == f2)
            {
                return 1;
            }
            else
            {
                return 0;
            }
        }
    }

    public override void GetTileData(Vector3Int position, ITilemap tilemap, ref TileData tileData)
    {
        if (Map.main != null)
        {
            base.GetTileData(position, tilemap, ref tileData);
            // LockColor stops tilemap colour changes from overriding the faction tint set below.
            tileData.flags = TileFlags.LockColor;

            if (!drawOnSea)
            {
                // A cell with no topology tile gives null here, not false, so it is not hidden.
                if (Map.main.GetTopologyTile(position)?.isLand == false)
                {
                    tileData.color = Color.clear;
                    return;
                }
            }

            var f = Map.main.GetCellOwnerFaction(position);
            if (f == null)
            {
                tileData.color = Color.clear;
                return;
            }

            // Alpha is forced to 1 whatever the faction colour's own alpha is.
            tileData.color = new Color(f.color.r, f.color.g, f.color.b, 1);
        }
    }

    /// <summary>
    /// Darkens the owning faction's colour by shade while keeping it opaque. For example, shade 0.5
    /// on (0.8, 0.4, 0.2) gives (0.4, 0.2, 0.1, 1). The cell must have an owning faction.
    /// </summary>
    public static Color BorderColor(Vector3Int position, float shade)
    {
        var f = Map.main.GetCellOwnerFaction(position);
        return new Color(f.color.r * shade, f.color.g * shade, f.color.b * shade, 1f);
    }

    protected override TileRule? GetRule(Vector3Int position, ITilemap tilemap)
    {
        Vector3Int _east = position.east(), _northeast = position.northeast(), _southeast = position.southeast(), _west = position.west(), _southwest = position.southwest(), _northwest = position.northwest();

        if (showTownBorders)
        {
            bool beach(Vector3Int p)
            {
                if (showTownBorders)
                {
                    // Inside this branch showTownBorders is set, so this is just the land test.
                    return Map.main.IsLand(p);
                }
                return false;
            }


            // A neighbour's owner is looked up only when drawOnSea is set or that cell is land.
            // Sea neighbours stay null, so they count as a different owner from any owned centre.
            var east = drawOnSea || beach(_east) ? Map.main.GetCellOwnerTown(_east) : null;
            var northeast = drawOnSea || beach(_northeast) ? Map.main.GetCellOwnerTown(_northeast) : null;
            var southeast = drawOnSea || beach(_southeast) ? Map.main.GetCellOwnerTown(_southeast) : null;
            var west = drawOnSea || beach(_west) ? Map.main.GetCellOwnerTown(_west) : null;
            var southwest = drawOnSea || beach(_southwest) ? Map.main.GetCellOwnerTown(_southwest) : null;
            var northwest = drawOnSea || beach(_northwest) ? Map.main.GetCellOwnerTown(_northwest) : null;
            var center = Map.main.GetCellOwnerTown(position);
            // With no rules there is nothing to match, and null is returned.
            if (rules == null)
                return null;

            var rulesEnumerator = this.rules.GetEnumerator();
            while (rulesEnumerator.MoveNext())
            {
                var rule = (TileRule)rulesEnumerator.Current;
                // All six checks must pass for a total of 6. For example, a centre town with a
                // different town only to the east matches the rule whose only true flag is
                // eastConnected.
                if (0 +
                    ConditionCheck(center, east, rule.eastConnected) +
                    ConditionCheck(center, northeast, rule.northeastConnected) +
                    ConditionCheck(center, southeast, rule.southeastConnected) +
                    ConditionCheck(center, west, rule.westConnected) +
                    ConditionCheck(center, southwest, rule.southwestConnected) +
                    ConditionCheck(center, northwest, rule.northwestConnected) == 6)
                    return rule;
            }
            return null;
        }
        else
        {
            bool land(Vector3Int p)
            {
                if (!drawOnSea)
                {
                    return Map.main.IsLand(p);
                }
                return false;
            }




            // The same neighbour filtering as the town branch, but comparing factions. With
            // drawOnSea set, the lookup runs before land is ever called.
            var east = drawOnSea || land(_east) ? Map.main.GetCellOwnerFaction(_east) : null;
            var northeast = drawOnSea || land(_northeast) ? Map.main.GetCellOwnerFaction(_northeast) : null;
            var southeast = drawOnSea || land(_southeast) ? Map.main.GetCellOwnerFaction(_southeast) : null;
            var west = drawOnSea || land(_west) ? Map.main.GetCellOwnerFaction(_west) : null;
            var southwest = drawOnSea || land(_southwest) ? Map.main.GetCellOwnerFaction(_southwest) : null;
            var northwest = drawOnSea || land(_northwest) ? Map.main.GetCellOwnerFaction(_northwest) : null;
            var center = Map.main.GetCellOwnerFaction(position);
            if (rules == null)
                return null;

            var rulesEnumerator = this.rules.GetEnumerator();
            while (rulesEnumerator.MoveNext())
            {
                var rule = (TileRule)rulesEnumerator.Current;
                // The first rule in list order that satisfies all six sides wins, so rule order
                // matters when several could match.
                if (0 +
                    ConditionCheck(center, east, rule.eastConnected) +
                    ConditionCheck(center, northeast, rule.northeastConnected) +
                    ConditionCheck(center, southeast, rule.southeastConnected) +
                    ConditionCheck(center, west, rule.westConnected) +
                    ConditionCheck(center, southwest, rule.southwestConnected) +
                    ConditionCheck(center, northwest, rule.northwestConnected) == 6)
                    return rule;
            }
            // If no rule fits, null is returned.
            return null;
        }
    }
}
}
