/*
 * Extension helpers that gather, group and charge action points to recruits across regiments,
 * towns and parties. A recruit is located through its parent regiment or town, and that cell
 * drives vicinity searches over map neighbours. Assembly builds a new party and regiment on the
 * first recruit's cell. The two action-point methods spread a cost over a group, draining lower-AP
 * recruits first. IsDestroyed is the null-or-flagged test used when scanning cells for regiments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using UnityEngine;
public static class PartiesExtensions
{
    // --- Recruits and other stuff

    public static Party AssemblePartyIfPossible(this IEnumerable<Recruit> recruits, Faction faction)
    {
        // Only the first recruit's location is used, with its town preferred over its regiment; an
        // empty sequence makes First throw.
        Vector3Int cell;
        if (recruits.First().town)
            cell = recruits.First().town.locatedCell;
        else
            cell = recruits.First().regiment.locatedCell;
        // The single new regiment holds every recruit and sits on that cell; each recruit's
        // GameObject is then activated.
        var newParty = Party.CreateParty(faction);
        Regiment.CreateRegiment(newParty, cell, recruits);
        recruits.ToList().ForEach(x => x.gameObject.SetActive(true));
        return newParty;
    }

    public static bool IsAssemblable(this List<Recruit> recruits, Faction faction)
    {
        // Accepts only groups of one to three recruits, so 0 or 4 returns false.
        if (recruits.Count > 0 && recruits.Count < 4)
        {
            return true;
        }
        return false;
    }



    /// <summary>
    /// Lazily yields recruits regiment by regiment, in the order of party.regiments.
    /// </summary>
    public static IEnumerable<Recruit> IterateAllRecruits(this Party party)
    {
        foreach (var regiment in party.regiments)
        {
            foreach (var recruit in regiment.recruits)
            {
                yield return recruit;
            }
        }
    }

    public static IEnumerable<Recruit> GetRecruitsInSameEntity(this Recruit recruit, bool excludeSelf = false)
    {
        // A regiment parent wins over a town, and a recruit with neither gets an empty array.
        if (recruit.regiment)
        {
            if (!excludeSelf)
            {
                return recruit.regiment.recruits;
            }
            else
            {
                return recruit.regiment.recruits.Except(recruit);
            }
        }

        else if (recruit.town)
        {
            if (!excludeSelf)
            {
                return recruit.town.allRecruits;
            }
            else
            {
                return recruit.town.allRecruits.Except(recruit);
            }
        }

        return new Recruit[0];
    }

    public static IEnumerable<Recruit> GetRecruitsInVicinity(this Recruit recruit, bool includeRegiments, bool includeTowns, bool excludeSelf=false, int range=0)
    {
        Vector3Int recruitsCell;
        if (recruit.regiment)
        {
            recruitsCell = recruit.regiment.locatedCell;
        }
        else if (recruit.town)
        {
            recruitsCell = recruit.town.locatedCell;
        }
        else
        {
            return new Recruit[0];
        }

        
        // The recruit's own cell is always searched. Range 0 or below adds nothing, 1 adds the
        // direct neighbours, and 3 expands those neighbours two more times.
        var neighboringCells = new List<Vector3Int> { recruitsCell };
        if (range == 1)
        {
            neighboringCells.AddRange(recruitsCell.Neighbours());
        }
        else if (range > 1)
        {
            neighboringCells.AddRange(recruitsCell.Neighbours().Expand(range-1));
        }


        var neighboringRecruit = new List<Recruit>();

            
        if (includeRegiments)
            neighboringRecruit.AddRange(neighboringCells.SelectMany(x =>
            {
                var valRegiment = Regiment.GetRegimentAt(x);
                // Null or flagged-destroyed results contribute no recruits.
                if (!valRegiment.IsDestroyed())
                    return valRegiment.recruits;
                else
                    return new Recruit[0];
            }));

        if (includeTowns)
            neighboringRecruit.AddRange(neighboringCells.SelectMany(x => TownsManager.main.HasTownAt(x, out Town valTown) ? valTown.allRecruits : new Recruit[0]));


        // List.Remove drops only the first occurrence.
        if (excludeSelf)
            neighboringRecruit.Remove(recruit);

        return neighboringRecruit;
    }

    /// <summary>
    /// Takes AP_drop from the group in two passes: an even share capped by the lowest remaining AP,
    /// then the remainder from recruits in ascending AP order.
    /// </summary>
    public static void DropActionPointsFromAll(this IEnumerable<Recruit> recruits, int AP_drop)
    {
        // An empty sequence makes Min throw before the division by the count.
        int minRemainingAP = recruits.Select(x => x.remainingActionPoints).Min();
        var recruitsSorted = recruits.OrderBy(r => r.remainingActionPoints).ToList();
        // Example: AP 2, 5, 6 with a drop of 10 gives a share of min(2, 10/3=3)=2, leaving 0, 3, 4
        // and 4 still to drop. The second pass takes 0, 3 and 1, ending at 0, 0, 3.
        int maxPerRecruit = Mathf.Min(minRemainingAP, AP_drop / recruitsSorted.Count());

        int i = 0;

        while (AP_drop>0)
        {
            int decreaseAmmount = Mathf.Min(AP_drop, maxPerRecruit);
            AP_drop -= decreaseAmmount;
            recruitsSorted[i].remainingActionPoints -= decreaseAmmount;

            i++;
            if (i == recruitsSorted.Count) break;
        }

        i = 0;

        // Stops after one sweep, so if the group holds fewer points than remain, the rest is not
        // deducted.
        while (AP_drop > 0) //a little bruteforce way of ensuring all the ap is deducted
        {
            int decreaseAmmount = Mathf.Min(AP_drop, recruitsSorted[i].remainingActionPoints);
            AP_drop -= decreaseAmmount;
            recruitsSorted[i].remainingActionPoints -= decreaseAmmount;

            i++;
            if (i == recruitsSorted.Count) break;
        }
    }

    /// <summary>
    /// The initial recruit pays first, as far as its AP reaches, and the others then pay, lowest AP
    /// first, each drained fully. Example: initial 3, others 1 and 4, drop 6 ends at 0, 0 and 2.
    /// </summary>
    public static void DropActionPointsFromAll(this IEnumerable<Recruit> recruits, Recruit initialRecruit, int AP_drop)
    {
        int decreaseAmmount = Mathf.Min(AP_drop, initialRecruit.remainingActionPoints);
        AP_drop -= decreaseAmmount;
        initialRecruit.remainingActionPoints -= decreaseAmmount;

        if (AP_drop > 0)
        {
            int i = 0;
            var recruitsSorted = recruits.Where(r => r!= initialRecruit).OrderBy(r => r.remainingActionPoints).ToList();

            while (AP_drop > 0 && i < recruitsSorted.Count)
            {
                int decreaseAmmount2 = Mathf.Min(AP_drop, recruitsSorted[i].remainingActionPoints);
                AP_drop -= decreaseAmmount2;
                recruitsSorted[i].remainingActionPoints -= decreaseAmmount2;

                i++;
                if (i == recruitsSorted.Count) break;
            }
        }
    }


    /// <summary>
    /// As an extension method it can be called on a null reference, and Unity's == null also
    /// matches destroyed objects.
    /// </summary>
    public static bool IsDestroyed(this Regiment reg)
    {
        return reg == null || reg._isDestroyed;
    }
}
