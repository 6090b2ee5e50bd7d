using Aoiti.Parties;
using Aoiti.Maps;
using UnityEngine;
using Aoiti.Diplomacy;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using Aoiti.AI;

namespace Aoiti.Factions
{
    [CreateAssetMenu(menuName = "GameCore/AI/Military Behaviour")]
    public class MilitaryAIBehaviour : AIBehaviour
    {

        [Header("Settings")]
        [Tooltip("If health drops below this percentage (0-1), the regiment will retreat.")]
        public float retreatHealthDropThreshold = 0.3f;
        public float reassembleHealthThreshold = 0.9f;

        [Tooltip("If the number of recruits is below this, the regiment will retreat.")]
        public int minRegimentSize = 2;

        [Tooltip("Default attack range for units. Can be overridden by recruit type.")]
        public int attackRange = 1; // Used if specific unit types don't define a range

        [Header("Abilities")]
        [Tooltip("Reference to the Retire Ability asset used for garrisoning units.")]
        public RetireActionAbility retireAbility; // Reference used for garrisoning

        [Tooltip("Reference to the Seize Town Ability asset.")]
        public SeizeControlAbility seizeAbility;

        [Header("Threat & Force Allocation")]
        [Tooltip("If threatRatio (enemy strength / defender strength) > this, pull offensive units back to defense.")]
        public float highThreatRatioThreshold = 1.5f;

        [Tooltip("If threatRatio (enemy strength / defender strength) < this, push defensive units to offense.")]
        public float lowThreatRatioThreshold = 0.5f;

        [Tooltip("Percentage of a force to re-assign when threat thresholds are crossed (e.g., 0.5 = 50%).")]
        public float reassignmentPercentage = 0.5f;

        [Tooltip("Automatically select acting regiments")]
        public bool selectUnitUponCommand = true;
        private bool areUnitsSelectable = false;
        public override async Task Initiate(Faction faction)
        {
            areUnitsSelectable = selectUnitUponCommand && GameManager.main.localPlayer == faction;
            //assemble qualified regiments
            foreach (var town in faction.towns)
            {
                var garrisonedSoldiers = town.allRecruits.Where(r => !r.died && r.type.isSoldier && ((float)r.remainingHitpoints / (float)r.type.maxHitpoints) > reassembleHealthThreshold).ToList();

                if (garrisonedSoldiers.Count >= 2)
                {
                    int batchSize = 3;
                    for (int i = 0; i < garrisonedSoldiers.Count; i += batchSize)
                    {
                        var group = garrisonedSoldiers
                            .Skip(i) // Skip already processed
                            .Take(batchSize) // Take next 3
                            .ToList(); // Convert for safe use if needed

                        // Optional: Skip if not enough left for a party
                        if (group.Count >= 2)
                        {
                            group.AssemblePartyIfPossible(faction);
                            await Task.Yield();
                        }
                    }
                }
            }

            // --- 1. Classify & Re-allocate Forces ---
            var (availableRegiments, disabledRegiments) = ClassifyMilitaryRegiments(faction);
            foreach (var regiment in disabledRegiments)
            {
                if (regiment != null && !regiment.IsDestroyed() && regiment.totalActionPoints > 0)
                {
                    await ConsiderRetreat(regiment, faction);
                }
            }

            float threatStrength = GetThreateningEnemyRegiments(faction).Sum(x => x.recruits.Sum(r => r.expectedStrength));
            var (newDefense, newOffense) = DesignateForces(faction, availableRegiments, threatStrength);

            // --- 2. Defense Logic (for Defenders) ---
            // Use the 'newDefense' list that contains all currently designated defenders
            foreach (var defender in newDefense)
            {
                var regiment = defender;
                if (regiment == null || regiment.IsDestroyed()) continue;

                int batchSize = 10; // Number of consecutive actions this regiment can take per turn
                int actionCount = 0; // Track how many actions we've taken this turn

                while (regiment != null && !regiment.IsDestroyed() && regiment.recruits.Any() && regiment.totalActionPoints > 0 && actionCount < batchSize)
                {
                    actionCount++;
                    bool actionTakenThisIteration = false;

                    // 1. Threat Evaluation & Offense (assuming counter-attack if possible)
                    if (await ConsiderSeizeTown(regiment))
                    {
                        actionTakenThisIteration = true;
                        await AwaitCommandQueue(); // Ensure command is fully processed
                    }
                    else if (await ConsiderEngageThreat(regiment, faction))
                    {
                        actionTakenThisIteration = true;
                    }

                    // 2. Break if no action was taken
                    if (!actionTakenThisIteration)
                    {
                        break; // No valid action possible, end loop
                    }
                }
            }

            // --- 3. Offense Logic (for Attackers & Now Reassigned Defenders) ---
            // Use the 'newOffense' list that contains all currently designated attackers
            foreach (var attacker in newOffense)
            {
                var regiment = attacker;
                if (regiment == null || regiment.IsDestroyed()) continue;

                int offenseBatchSize = 10; // Number of consecutive actions
                int offenseActionCounter = 0; // Track how many actions we've taken

                while (regiment != null && !regiment.IsDestroyed() && regiment.recruits.Any() && regiment.totalActionPoints > 0 && offenseActionCounter < offenseBatchSize)
                {
                    offenseActionCounter++;
                    bool actionTakenThisIteration = false;

                    // 1. Offensive Action (e.g., Seize Town)
                    if (await ConsiderOffensiveAction(regiment, faction))
                    {
                        actionTakenThisIteration = true;
                    }

                    // 2. Break if no action was taken
                    if (!actionTakenThisIteration)
                    {
                        break; // No valid action possible, end loop
                    }
                }
            }
            await AwaitCommandQueue(); // Ensure all queued commands for the following AI logic are processed

        }
        private List<Regiment> GetActiveMilitaryRegiments(Faction faction)
        {
            var regiments = new List<Regiment>();
            foreach (var party in faction.parties)
            {
                if (party == null) continue;
                regiments.AddRange(party.regiments.Where(r => !r.IsDestroyed()));
            }
            return regiments;
        }
        private bool ShouldRetreat(Regiment regiment)
        {
            // 1. Branch Logic: Check for near-zero recruits
            int recruitCount = regiment.recruits.Length;
            if (recruitCount < minRegimentSize) return true;

            // 2. Calculate Overall Health
            float totalCurrentHealth = regiment.recruits.Sum(r => r.remainingHitpoints);
            float totalMaxHealth = regiment.recruits.Sum(r => r.type.maxHitpoints) + 1;

            if (totalMaxHealth > 0)
            {
                // 3. Scaled Health Check: Adjust the threshold based on remaining size
                float effectiveThreshold = 1 - (recruitCount * retreatHealthDropThreshold);

                // Retreat only if the total health drops below or equal to the scaled threshold.
                // This means a high threshold (e.g., 0.9) is easier to hit with fewer recruits.
                if ((totalCurrentHealth / totalMaxHealth) <= effectiveThreshold)
                {
                    return true;
                }
            }
            return false; // Health is acceptable or large size sustains loss
        }

        private async Task<bool> ConsiderRetreat(Regiment regiment, Faction faction)
        {
            if (ShouldRetreat(regiment))
            {
                var nearestTown = FindNearestOwnedTown(regiment, faction);
                if (nearestTown == null) return false;

                // Case 1: Already at the town, use the Retire/Garrison ability
                if (regiment.locatedCell == nearestTown.locatedCell)
                {
                    // The action is received in the battle system to garrison the army
                    if (retireAbility != null && regiment.TryIssueAbilityCommand<Aoiti.Traits.ActionAbility>(retireAbility)) return true;
                }
                // Case 2: Move to the town
                else
                {
                    if (!MoveCommand.IsAvailable(regiment, nearestTown.locatedCell))
                    {
                        // if directed target is not available, find nearest accessible cell around target to move

                        var availableCell = regiment.FindReachableTargetCell(nearestTown.locatedCell);// find something nearby that regiment can actually reach
                        if (availableCell != regiment.locatedCell)
                        {
                            var origin = regiment.locatedCell;
                            var moveCmd = new MoveCommand(regiment, availableCell);
                            if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = regiment;
                            TestMoveArmy.commandQueue.Enqueue(moveCmd);

                            return moveCmd.isSuccessful && origin != regiment.locatedCell;
                        }
                        return false;
                    }
                    var command = new MoveCommand(regiment, nearestTown.locatedCell);
                    var curLoc = regiment.locatedCell;

                    if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = regiment;
                    TestMoveArmy.commandQueue.Enqueue(command);
                    return command.isSuccessful && curLoc != regiment.locatedCell;
                }
            }
            return false;
        }

        private async Task<bool> ConsiderSeizeTown(Regiment regiment)
        {
            // Only use seize if the regiment is at the cell AND has the ability
            if (seizeAbility != null && regiment.RegimentHasAbility(seizeAbility) &&
                regiment.TryIssueAbilityCommand<Aoiti.Traits.ActionAbility>(seizeAbility)) return true;
            return false;
        }

        private async Task<bool> ConsiderEngageThreat(Regiment myRegiment, Faction myFaction)
        {
            var nearestThreat = GetNearestThreateningEnemy(myRegiment, myFaction); // Only visible threats near own territory

            if (nearestThreat == null) return false;

            // 1. Check for immediate Attack
            int distanceToThreat = AttackCommand.GetTileDistance(myRegiment, nearestThreat);
            int attackRange = myRegiment.recruits.Any()
                                  ? myRegiment.recruits.Max(r => r.type.range)
                                  : this.attackRange; // Use property settings or recruit settings

            Command cmd = null;
            var curLoc = myRegiment.locatedCell;
            if (distanceToThreat <= attackRange)
            {

                cmd = new AttackCommand(myRegiment, nearestThreat);
                if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = myRegiment;
                TestMoveArmy.commandQueue.Enqueue(cmd);
            }
            else
            {
                // 2. Move to engage or ambush
                var moveTargetCells = nearestThreat.locatedCell.Neighbours(true).Where(c => Map.main.IsLand(c)).ToList();
                if (moveTargetCells.Any())
                {
                    // Move toward the cell that is least threatened or closest
                    var targetMoveCell = moveTargetCells
                      .OrderBy(t => CountEnemiesThatCanAttack(t, myFaction)) // Prefer less threatened cell
                      .ThenBy(t => myRegiment.locatedCell.SquaredDistanceTo(t)) // Then closest cell
                      .First();

                    // Use AI helper to find a path: either closest to target or surrounding the target
                    var availableCell = myRegiment.FindReachableTargetCell(targetMoveCell);

                    if (availableCell != myRegiment.locatedCell)
                    {
                        cmd = new MoveCommand(myRegiment, availableCell);
                        if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = myRegiment;
                        TestMoveArmy.commandQueue.Enqueue(cmd);

                    }
                }
            }
            if (cmd != null)
            {
                await AwaitCommandQueue(); //wait for command to process before continue

                return cmd.isSuccessful && (cmd is AttackCommand || curLoc != myRegiment.locatedCell);
            }

            return false;

        }


        private async Task<bool> ConsiderOffensiveAction(Regiment regiment, Faction faction)
        {
            var nearestEnemyTown = FindNearestEnemyTown(regiment, faction);
            if (nearestEnemyTown == null) return false;

            // 1. Immediate Attack/Engage Opportunistically
            if (regiment.locatedCell.SquaredDistanceTo(nearestEnemyTown.locatedCell) < 25)
            {
                // Check for visible opportunistic targets (Regimental/Town-based via ExplorationMap.visibleRegiments)
                var nearbyEnemies = faction.perceptedMap.visibleRegiments.Where(e =>
                    e != null && !e.IsDestroyed() && e.party.faction != faction && faction.relations[e.party.faction].diplomatic < 0 && regiment.locatedCell.SquaredDistanceTo(e.locatedCell) < 25)
                    .ToList();

                if (nearbyEnemies.Any())
                {
                    var nearestOpportunisticTarget = nearbyEnemies.OrderBy(e => regiment.locatedCell.SquaredDistanceTo(e.locatedCell)).First();

                    int distanceToTarget = AttackCommand.GetTileDistance(regiment, nearestOpportunisticTarget);
                    int attackRange = regiment.recruits.Any()
                                          ? regiment.recruits.Max(r => r.type.range)
                                          : this.attackRange;

                    Command cmd = null;

                    // Check if target is within attacking range
                    if (distanceToTarget <= attackRange)
                    {
                        cmd = new AttackCommand(regiment, nearestOpportunisticTarget);
                    }
                    else
                    {
                        // Move to engage, heading for a random neighbour cell of the target
                        var engagementTargets = AIBehaviourExtensions.FindReachableTargetCell(regiment, nearestOpportunisticTarget.locatedCell.Neighbours(true).GetRandomItem());
                        if (engagementTargets != regiment.locatedCell)
                        {
                            cmd = new MoveCommand(regiment, engagementTargets);
                        }
                    }

                    if (cmd != null)
                    {
                        var curLoc = regiment.locatedCell;
                        if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = regiment;
                        TestMoveArmy.commandQueue.Enqueue(cmd);
                        await AwaitCommandQueue(); // Ensure command is fully processed
                        return cmd.isSuccessful && (cmd is AttackCommand || curLoc != regiment.locatedCell);
                    }
                    return false;
                }
            }

            // 2. Pathfinding to Nearest Enemy Town
            if (regiment.locatedCell == nearestEnemyTown.locatedCell)
            {
                // If at the town, use the Seize Town ability
                return await ConsiderSeizeTown(regiment);
            }
            else
            {
                var targetCell = regiment.FindReachableTargetCell(nearestEnemyTown.locatedCell);
                if (targetCell != regiment.locatedCell)
                {
                    var curLoc = regiment.locatedCell;
                    var cmd = new MoveCommand(regiment, targetCell);
                    if (cmd != null)
                    {
                        if (areUnitsSelectable) TestMoveArmy.main.selectedRegiment = regiment;
                        TestMoveArmy.commandQueue.Enqueue(cmd);
                        await AwaitCommandQueue(); // Ensure command is fully processed
                        return cmd.isSuccessful && curLoc != regiment.locatedCell;
                    }

                }
            }
            return false;
        }
        #region utilities methods
        private Regiment GetNearestThreateningEnemy(Regiment myRegiment, Faction myFaction, bool includeNonSoldier = false)
        {
            var threatRegiments = this.GetThreateningEnemyRegiments(myFaction);
            Regiment nearestEnemyRegiment = null;
            int minDistance = int.MaxValue;

            foreach (var eRegiment in threatRegiments)
            {

                if (!eRegiment.IsDestroyed() && !includeNonSoldier && eRegiment.recruits.Any(r => r.isSoldier))
                {
                    int dist = myRegiment.locatedCell.SquaredDistanceTo(eRegiment.locatedCell);
                    if (dist < minDistance)

                    {
                        minDistance = dist;
                        nearestEnemyRegiment = eRegiment;
                    }
                }
            }
            return nearestEnemyRegiment;
        }

        private Town FindNearestOwnedTown(Regiment regiment, Faction faction)
        {
            Town nearestTown = null;
            int minDistance = int.MaxValue;
            foreach (var town in faction.towns)
            {
                int dist = regiment.locatedCell.SquaredDistanceTo(town.locatedCell);
                if (dist < minDistance)
                {
                    minDistance = dist;
                    nearestTown = town;
                }
            }
            return nearestTown;
        }

        private List<Regiment> GetThreateningEnemyRegiments(Faction myFaction)
        {
            var threatRegiments = new List<Regiment>();
            if (myFaction.perceptedMap == null) return threatRegiments;

            foreach (var enemyRegiment in myFaction.perceptedMap.visibleRegiments)
            {
                if (enemyRegiment == null || enemyRegiment.IsDestroyed()) continue;
                // Use soldier check
                if (enemyRegiment.recruits.Any(r => r.isSoldier))
                {
                    var enemyRel = myFaction.relations[enemyRegiment.party.faction];
                    if (enemyRel != null && (int)enemyRel.diplomatic <= 0)
                    {
                        bool isDefender = false;

                        // Check if on own territory
                        if (Map.main.GetCellOwnerFaction(enemyRegiment.locatedCell) == myFaction)
                        {
                            isDefender = true;
                        }
                        else
                        {
                            // Check neighbors
                            foreach (var neighbor in enemyRegiment.locatedCell.Neighbours(true))
                            {
                                if (Map.main.GetCellOwnerFaction(neighbor) == myFaction)
                                {
                                    isDefender = true;
                                    break;
                                }
                            }
                        }

                        if (isDefender)
                        {
                            threatRegiments.Add(enemyRegiment);
                        }
                    }
                }
            }
            return threatRegiments;
        }
        public (List<Regiment>, List<Regiment>) ClassifyMilitaryRegiments(Faction faction)
        {
            var availableRegiments = new List<Regiment>();
            var disabledRegiments = new List<Regiment>();
            var myMilitaryRegiments = GetActiveMilitaryRegiments(faction)
                                          .Where(r => r.recruits.All(rec => rec.type.isSoldier))
                                          .ToList();

            foreach (var regiment in myMilitaryRegiments)
            {
                float currentHealth = regiment.recruits.Sum(r => r.remainingHitpoints);
                float maxHealth = regiment.recruits.Sum(r => r.type.maxHitpoints) + 1;

                if (maxHealth > 0)
                {
                    float healthRatio = currentHealth / maxHealth;
                    // The required health ratio drops as the regiment grows
                    const float HEALTH_PER_RECRUIT = 0.25f;
                    float requiredLowHealthRatio = 1.0f - (HEALTH_PER_RECRUIT * regiment.recruits.Length);

                    if (healthRatio < requiredLowHealthRatio)
                    {
                        disabledRegiments.Add(regiment);
                    }
                    else
                    {
                        availableRegiments.Add(regiment);
                    }
                }
                else
                {
                    availableRegiments.Add(regiment); // Assume healthy if max health is zero/error
                }
            }
            return (availableRegiments, disabledRegiments);
        }
        private (List<Regiment> defensive, List<Regiment> offensive) DesignateForces(Faction faction, List<Regiment> availableRegiments, float threatStrength)
        {
            var defensiveForce = new List<Regiment>();
            var offensiveForce = new List<Regiment>();

            foreach (var regiment in availableRegiments)
            {
                // Simple initial division by position (in my territory or not)
                if (Map.main.GetCellOwnerFaction(regiment.locatedCell) == faction)
                {
                    defensiveForce.Add(regiment);
                }
                else
                {
                    offensiveForce.Add(regiment);
                }
            }

            float defensePower = (defensiveForce.Sum(x => x.recruits.Sum(r => r.expectedStrength)) + 1);
            float threatRatio = threatStrength / defensePower;

            // High Threat: Pull back offensive units to become defenders
            if (threatRatio > highThreatRatioThreshold && offensiveForce.Any())
            {
                var homeReference = faction.towns.FirstOrDefault(); // Use a town as reference for home
                if (homeReference != null)
                {
                    int reassignCount = Mathf.CeilToInt(offensiveForce.Count * reassignmentPercentage);

                    // Move the closest 'reassignCount' offensive regiments to defense
                    foreach (var regiment in offensiveForce.OrderBy(r => r.locatedCell.SquaredDistanceTo(homeReference.locatedCell)).Take(reassignCount).ToList())
                    {
                        offensiveForce.Remove(regiment);
                        defensiveForce.Add(regiment);
                    }
                }
            }
            // Low Threat: Push defensive units to offense
            else if (threatRatio < lowThreatRatioThreshold && defensiveForce.Any())
            {
                // Select a target frontline town, e.g., the nearest enemy town to the primary defensive regiment
                var primaryRegiment = defensiveForce.First();
                var frontlineTarget = FindNearestEnemyTown(primaryRegiment, faction);

                if (frontlineTarget != null)
                {
                    int reassignCount = Mathf.CeilToInt(defensiveForce.Count * reassignmentPercentage);

                    // Move the closest 'reassignCount' defensive regiments to offense
                    foreach (var regiment in defensiveForce.OrderBy(r => r.locatedCell.SquaredDistanceTo(frontlineTarget.locatedCell)).Take(reassignCount).ToList())
                    {
                        defensiveForce.Remove(regiment);
                        offensiveForce.Add(regiment);
                    }
                }
            }

            return (defensiveForce, offensiveForce);
        }
        private Town FindNearestEnemyTown(Regiment regiment, Faction myFaction)
        {
            Town nearestTown = null;
            int minDistance = int.MaxValue;

            // Use Faction relations to find at-war or bullying factions
            foreach (var enemyFaction in myFaction.relations.Where(x => x.Value.diplomatic < DiplomaticRelation.Neutral).Select(x => x.Key))
            {
                foreach (var town in enemyFaction.towns)
                {
                    int dist = regiment.locatedCell.SquaredDistanceTo(town.locatedCell);
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        nearestTown = town;
                    }
                }
            }
            return nearestTown;
        }
        private int CountEnemiesThatCanAttack(UnityEngine.Vector3Int tile, Faction myFaction)
        {
            int count = 0;
            var threats = myFaction.perceptedMap.visibleRegiments.Where(e =>
                e != null &&
                !e.IsDestroyed() &&
                e.party.faction != myFaction &&
                e.recruits.Any(r => r.isSoldier)).ToList();

            foreach (var enemy in threats)
            {
                int dist = enemy.locatedCell.SquaredDistanceTo(tile);
                int enemyAttackRange = enemy.recruits.Any() ? enemy.recruits.Max(r => r.type.range) : attackRange;
                if (dist <= enemyAttackRange * enemyAttackRange) // Check if within squared range
                {
                    count++;
                }
            }
            return count;
        }
        #endregion

    }
}
