/*
 * Describes and carries out the reward a regiment receives when it discovers something on the map.
 * Apply reads discoveryEvent and passes the regiment and its current cell to one of five handlers.
 * Those handlers grant gold, warehouse resources, a new recruit, traits on existing recruits, or
 * new regiments on neighbouring cells. The handlers then add experienceGain to every recruit of
 * the discovering regiment, optionally set their action points to zero, and optionally place
 * vfxevent at the cell; the spawn handler does this only if something spawned. Only the field
 * group matching discoveryEvent is read, plus the shared trait-pool and stat settings.
 */
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace Aoiti.Maps
{
    [Serializable]
    public class GiftData
    {
        [Serializable]
        public enum OnDiscoveryEvent { Gold, Resource, Recruit, SpawnRegiment, Trait}
        /// <summary>
        /// Selects which handler Apply runs; the field groups belonging to the other events are
        /// ignored for this gift.
        /// </summary>
        public OnDiscoveryEvent discoveryEvent;
        
        [Header("About gold gift")]
        public Vector2Int goldGiftAmount;

        [Header("About resource gift")]
        public ResourceType[] giftableResources;
        /// <summary>
        /// Same inclusive x and exclusive y bounds, but the roll is the number of single resource
        /// units handed out.
        /// </summary>
        public Vector2Int resourceGiftAmount;
        /// <summary>
        /// Pool that OnRecruitGifting draws the new recruit's type from.
        /// </summary>
        public RecruitType[] giftableRecruits;

        [Header("About trait gift")]
        public Trait[] giftableTraits;
        /// <summary>
        /// Number of recruits that must newly receive the trait before OnTraitGain stops; recruits
        /// already holding it are skipped and not counted.
        /// </summary>
        public int traitGiftAmount;

        [Header("About recruit gift")]
        public bool copyTraitsRandomly;
        /// <summary>
        /// Each set contributes one randomly picked trait to every new recruit, on top of any
        /// copied traits.
        /// </summary>
        public List<SerializableHashSet<Trait>> poolsToAddOneTraitsFrom;

        [Header("About Regiment Spawn")]
        public bool isSelfFaction;
        public GameManager.FactionType factionType;
        [Range(1, 5)] 
        public int maxRegimentCount;
        [Range(1, 3)] 
        public int maxUnitCountPerRegiment;
        /// <summary>
        /// Recruit types that spawned regiments are filled from, picked at random per unit.
        /// </summary>
        public List<RecruitType> rectypes;

        [Header("About stat effects")]
        public int experienceGain;
        public bool zeroActionPoints;

        [Header("Effect to play")] 
        public bool showVFXevent;
        public VFXManager.VFXEvent vfxevent;

        /// <summary>
        /// Returns false when no reward was applied: a full regiment for Recruit, or no free
        /// neighbour for SpawnRegiment. The handlers' out values are discarded here.
        /// </summary>
        public bool Apply(Regiment regiment)
        {
            var cell = regiment.locatedCell;
            switch (discoveryEvent)
            {
                case OnDiscoveryEvent.Recruit:
                    // The check happens before the handler runs, so for a full regiment no recruit
                    // is created and no experience or VFX is granted.
                    if (regiment.recruits.Length < 3) return OnRecruitGifting(regiment, cell, out var x1);
                    else return false; //this regiment cant take another recruit, there is no space in it
                case OnDiscoveryEvent.Resource:
                    return OnResourceGifting(regiment, cell, out var x2, out var y2);
                case OnDiscoveryEvent.Gold:
                    return OnGoldGifting(regiment, regiment.locatedCell, out var x3);
                case OnDiscoveryEvent.SpawnRegiment:
                    return OnRegimentSpawn(regiment, cell, out var x4);
                case OnDiscoveryEvent.Trait:
                    return OnTraitGain(regiment, cell, out var x5);
            }
            // Reached only for a discoveryEvent value outside the five named cases.
            throw new ArgumentOutOfRangeException(nameof(discoveryEvent));
        }
        
        public bool OnTraitGain(Regiment regiment, Vector3Int cell, out Trait newTrait)
        {
            // One trait is drawn per discovery and offered to the recruits in turn.
            newTrait = giftableTraits.GetRandomItem();
            
            //refuse recruts who cannot get that trait
            var appliedItm = 0;
            var regList = regiment.recruits.ToList();

            //move agents to top , so traits are given to agents more likely
            var baseAgentTrait = GameManager.main.All.BaseAgentTrait;
            // Agents compare as smaller than non-agents and equal among themselves. List.Sort is
            // not stable, so order within each group may change.
            regList.Sort((recA, recB) =>
            {
                var agentA = recA.HasTrait(baseAgentTrait, 0);
                var agentB = recB.HasTrait(baseAgentTrait, 0);

                if (agentA && !agentB) return -1;
                else if (!agentA && agentB) return 1;
                else return 0;
            });
            
            
            // Example: with traitGiftAmount 2 and recruits [agent already holding the trait,
            // agent, non-agent], the second and third recruits receive it and the loop then stops.
            foreach (var rec in regList)
            {
                //if trait gotten eligible, apply trait
                if (! rec.HasTrait(newTrait, 0))
                {
                    rec.AddTrait(newTrait);
                    appliedItm++;
                }
                
                //if you have given traits sufficiently and moved on , get out of for loop
                if (appliedItm >= traitGiftAmount) break;
            }
            
            //play an event for effect
            if (showVFXevent) 
                VFXManager.PlaceVFX(vfxevent, Map.main.CellToWorld(cell));

            //share experience gain from this
            foreach (var rec in regiment.recruits)
            {
                // Experience goes to every recruit in the regiment, including those that did not
                // get the trait.
                rec.experience += experienceGain;

                if (zeroActionPoints)
                {
                    rec.remainingActionPoints = 0;
                }
            }

            // One floating trait icon per recruit that gained it, with the delay growing by 250
            // for each icon.
            for (int i = 0; i < appliedItm; i++)
            {   EventReporter.FloatingSprite(
                    newTrait.sprite16, 
                    cell, offset: new Vector3(0,1,0), 
                    delay:  i*250);
            }
            // Returns true even when every recruit already had the trait and nothing was added.
            return true;
        }
        
        public bool OnRegimentSpawn(Regiment regiment, Vector3Int cell, out List<Regiment> newRegiments)
        {
            newRegiments = new List<Regiment>();
            // Makes up to maxRegimentCount attempts; only attempts that find a free neighbour add
            // a regiment, so fewer may be returned.
            for (int i = 0; i < maxRegimentCount; i++)
            {
                if (TrySpawnRegimentAround(regiment, cell, out var newRegiment))
                {
                    newRegiments.Add(newRegiment);
                }
            }

            // Experience, the action-point reset and VFX apply only if at least one regiment
            // appeared.
            if (newRegiments.Any())
            {
                //share experience gain from this
                foreach (var rec in regiment.recruits)
                {
                    rec.experience += experienceGain;

                    if (zeroActionPoints)
                    {
                        rec.remainingActionPoints = 0;
                    }
                }

                if(showVFXevent) VFXManager.PlaceVFX(vfxevent, Map.main.CellToWorld(cell));
            }
            return newRegiments.Any() ? true : false;
        }

        private bool TrySpawnRegimentAround(Regiment regiment, Vector3Int cell, out Regiment newRegiment)
        {
            // Takes the first neighbour that is land, traversable on the topology map and not
            // occupied by a regiment. If there is none, nothing is created and the method returns
            // false.
            if (cell.Neighbours().FirstOrNot(
                    x => Map.main.IsLand(x) 
                         && Map.main.GetTopologyTile(x).isTraversable 
                         && Regiment.GetRegimentAt(x) == null, 
                out var foundCell))
            {
                Faction faction = null;
                if (isSelfFaction)
                {
                    faction = regiment.party.faction;
                }
                else if (factionType == GameManager.FactionType.FreeState)
                {
                    faction = GameManager.main.freeState;
                }else if (factionType == GameManager.FactionType.CivilianState)
                {
                    faction = GameManager.main.civilianState;
                }else if (factionType == GameManager.FactionType.Natives)
                {
                    faction = GameManager.main.nativesState;
                }

                // Reached when isSelfFaction is off and factionType is none of the three handled
                // types.
                if (faction == null) throw new Exception("possibly misadjusted discoverRuitPassiveAbility");
                // Each spawned regiment gets its own new party in the chosen faction and starts
                // empty before recruits are added.
                var party = Party.CreateParty(faction);
                newRegiment = Regiment.CreateRegiment(party, foundCell, new List<Recruit>());
                for (var i = 0; i < UnityEngine.Random.Range(1, maxUnitCountPerRegiment + 1); i++)
                {
                    var rec = Recruit.NewRecruit(rectypes.GetRandomItem(), newRegiment);
                    List<Trait> traitList;
                    if (copyTraitsRandomly)
                    {
                        // Towns are shuffled, and the first one with any recruit supplies a random
                        // recruit whose keepWhenRetired traits are copied. First throws if no town
                        // has recruits.
                        traitList = Town.allTowns.Shuffle()
                            .First(vt => vt.Value.allRecruits.Any()).Value.allRecruits.GetRandomItem().allTraits
                            .Where(x => x.keepWhenRetired).ToList();
                    }
                    else
                    {
                        traitList = new List<Trait>();
                    }
                  
                    // Pool picks are added after the copied traits, so one recruit can receive
                    // both.
                    foreach (var pool in poolsToAddOneTraitsFrom) traitList.Add(pool.GetRandomItem());
                    rec.traitManager.AddAll(traitList);
                }

                return true;
            }

            newRegiment = null;
            return false;
        }
        
        public bool OnGoldGifting(Regiment regiment, Vector3Int cell, out int giftAmount)
        {
            giftAmount = UnityEngine.Random.Range(goldGiftAmount.x, goldGiftAmount.y);
            // The gold goes to the discovering party's faction through AddDropWealth, tagged as an
            // agent action.
            regiment.party.faction.AddDropWealth(Faction.WealthChangeReason.AgentActions, giftAmount);
            //share experience gain from this gifting
            foreach (var rec in regiment.recruits)
            {
                rec.experience += experienceGain;

                if (zeroActionPoints)
                {
                    rec.remainingActionPoints = 0;
                }
            }
            
            // One gold icon per ten gold, with at least one: 35 gold shows 3 icons and 7 gold
            // shows 1.
            for (int i = 0; i < Mathf.Max(1, giftAmount / 10); i++)
                EventReporter.FloatingSprite(
                    GameManager.main.All.goldResourceType.sprite, 
                    cell, offset: new Vector3(0,1,0), 
                    delay:  i*250);
            
            if(showVFXevent) VFXManager.PlaceVFX(vfxevent, Map.main.CellToWorld(cell));
            return true;
        }

        public bool OnResourceGifting(Regiment regiment, Vector3Int cell, out int giftAmount, 
            out List<ResourceType> giftedResources)
        {
            // With resourceGiftAmount (2, 5) this yields 2, 3 or 4 units.
            giftAmount = UnityEngine.Random.Range(resourceGiftAmount.x, resourceGiftAmount.y);
            
            giftedResources = new();
            // Each unit picks its type independently, so giftedResources can repeat a type. A roll
            // of zero gives nothing but still grants experience and VFX.
            for (var i = 0; i < giftAmount; i++)
            {
                var rtype = giftableResources.GetRandomItem();
                giftedResources.Add(rtype);
                // Adds to the faction warehouse one unit per iteration, matching one floating icon
                // per unit.
                regiment.party.faction.warehouse[rtype] += 1;
                EventReporter.FloatingSprite(
                    rtype.sprite, 
                    cell, offset: new Vector3(0,1,0), 
                    delay:  i*250);
            }
            
            if(showVFXevent) VFXManager.PlaceVFX(vfxevent, Map.main.CellToWorld(cell));
            
            //share experience gain from this gifting
            foreach (var rec in regiment.recruits)
            {
                rec.experience += experienceGain;

                if (zeroActionPoints)
                {
                    rec.remainingActionPoints = 0;
                }
            }
            
            return true;
        }
        
        public bool OnRecruitGifting(Regiment regiment, Vector3Int cell, out Recruit newRec)
        {
            var rectype = giftableRecruits.GetRandomItem();
            newRec = Recruit.NewRecruit(rectype, regiment);
            // A recruit gifted on a non-land cell is also passed to Ship.Create.
            if (!Map.main.IsLand(cell))
            {
                Ship.Create(newRec, 10);
            }

            List<Trait> traitList;
            if (copyTraitsRandomly)
            {
                // The nearest town by Manhattan distance from the cell that has any recruits is
                // used, and only traits marked keepWhenTrained are copied. First throws if no town
                // has recruits.
                traitList = Town.allTowns
                .OrderBy(vt => Map.main.GetManhattanDistance(cell, vt.Key))
                .First(vt => vt.Value.allRecruits.Any()).Value.allRecruits.GetRandomItem()
                    .allTraits.Where(x => x.keepWhenTrained).ToList();
            }
            else
            {
                traitList = new();
            }
            
            // One random trait from each pool is appended after any copied traits.
            foreach (var pool in poolsToAddOneTraitsFrom) traitList.Add(pool.GetRandomItem());
            newRec.traitManager.AddAll(traitList);

            if(showVFXevent) VFXManager.PlaceVFX(vfxevent, Map.main.CellToWorld(cell));

            //share experience gain from this
            foreach (var rec in regiment.recruits)
            {
                rec.experience += experienceGain;

                if (zeroActionPoints)
                {
                    rec.remainingActionPoints = 0;
                }
            }

            // Always true here, because the capacity check is done in Apply before this method is
            // called.
            return true;
        }
        
    }
}
