/*
 * Moves a regiment's party along a generated route one path state at a time, and draws the preview
 * arrows for that route. AsyncExecuter asks IsAvailable for a path field on the faction's
 * perceived map and stores it on the party. It then expands the field into per-step PathState
 * entries. For each reachable step it checks for blockers and hostile towns, settles embarking and
 * vessel counts, spends action points, runs step-in hooks, slides each regiment's transform to the
 * step cell, and scans the remaining plan for foreign regiments. DrawPrecommandUI reuses the same
 * path pipeline to paint green reachable and red unreachable arrows, and ResistFleeOrSubmit
 * decides whether an entered town stops the move.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using Aoiti.UI;
using System.Threading.Tasks;
using Aoiti.Enexts;
using Aoiti.Diplomacy;
using Aoiti.Factions;
using Aoiti.Traits;
using System;

public class MoveCommand : Command
{
    /// <summary>
    /// The command's own regiment. StopAnimate, the visibility test and the speed choice in the
    /// movement loop all read this regiment's party, even while another party regiment is the one
    /// being moved.
    /// </summary>
    Regiment regiment;
    public Vector3Int target;
    /// <summary>
    /// Filled by AsyncExecuter, with one entry per path state mapping each party regiment to its
    /// PathStep. Both the executer and the preview start reading at index 1.
    /// </summary>
    public List<PathState> allStates;
    int timeStep;

    /// <summary>
    /// Step length for a non-local faction whose regiment the local player cannot see. Because no
    /// delay is awaited in that case, a hidden move finishes its slide without yielding.
    /// </summary>
    public const float hidden_NON_LOCAL_PLAYER_MOVE_STEP_LENGTH_Override = 1f;
    /// <summary>
    /// World units passed to Vector3.MoveTowards per loop pass. With 0.1 and a 16 ms delay, a
    /// 1-unit gap takes 10 passes, about 160 ms.
    /// </summary>
    public static float LOCAL_PLAYER_MOVE_STEP_LENGTH = 0.1f;
    public static float NON_LOCAL_PLAYER_MOVE_STEP_LENGTH = 0.35f;
    /// <summary>
    /// When true, the path field is seeded from the selected regiment's cell alone, whatever the
    /// target.
    /// </summary>
    bool ledBySelected;

    #region static constants 
    const int MANUEVERING_COST = 40;
    /// <summary>
    /// Delays are awaited only after a pass in which something moved and the commanding regiment is
    /// visible to the local player.
    /// </summary>
    const int LOCAL_PLAYER_MOVE_STEP_DELAY_MS = 16;
    const int NON_LOCAL_PLAYER_MOVE_STEP_DELAY_MS = 2;
    /// <summary>
    /// Recruits whose summed resistance will is at or above this value count as opposing the
    /// invasion.
    /// </summary>
    const int MIN_RESISTANCE_WILL_TO_RESIST = 0;
    const bool ANIMATE_FOR_ALL_PLAYERS = false;
    #endregion

    /// <summary>
    /// Implemented by recruit abilities. It is called once per recruit per step, after that step's
    /// action point cost has been deducted.
    /// </summary>
    public interface IMoveStepInPassiveAbility
    {
        void ApplyOnMoveStepIn(Recruit recruit, Vector3Int cell, int StepActionPointCost);
    }
    /// <summary>
    /// Implemented by improvement or topology tiles. It is called once per regiment entering the
    /// cell, with that regiment's step cost.
    /// </summary>
    public interface IMoveStepInTile
    {
        void ApplyOnMoveStepIn(Regiment regiment, Vector3Int cell, int StepActionPointCost);
    }

    /// <summary>
    /// Only stores the arguments; no path is computed until the command executes.
    /// </summary>
    public MoveCommand(Regiment regiment, Vector3Int targetCell, bool ledBySelected = false, int manueveringCost = MANUEVERING_COST)
    {
        this.regiment = regiment;
        this.target = targetCell;
        this.ledBySelected = ledBySelected;
    }
    /// <summary>
    /// Returns Succesful once the last reachable state is reached, even if that state is short of
    /// the target. It returns Failed at each early stop.
    /// </summary>
    protected override async Task<CommandState> AsyncExecuter()
    {
        Regiment heldRegiment = regiment;
        // A destroyed regiment fails at once, before any path work or game-step event.
        if (heldRegiment.IsDestroyed()) return Command.CommandState.Failed;

        Party heldParty = heldRegiment.party;
        Faction heldFaction = heldParty.faction;

        IEnumerable<Regiment> _partyRegiments = heldParty.regiments;

        
        if (IsAvailable(heldRegiment, target, heldFaction.perceptedMap.OfficialPathfinderManager, ledBySelected, out var newPathField))
        {
            // Set before moving and cleared at the end only if the target cell is reached, so a
            // partial move leaves it pointing at this command.
            regiment.LastMoveCommand = this;

            // FindPathStates reads the party's pathField, so it must be assigned before the call.
            heldParty.pathField = newPathField;
            allStates = heldParty.FindPathStates();
            int lastStateIdx = heldParty.GetIndexOfLastReachableState(allStates);
            // An index of 0 means no state beyond the start is reachable. The command still
            // advances the game step once before failing.
            if (lastStateIdx < 1)
            {
                GameManager.main.OnGameStep.Invoke();
                return Command.CommandState.Failed;
            }

            for (int step = 1; step <= lastStateIdx; step++)
            {
                GameManager.main.OnGameStep_Async.Invoke();
                
                foreach (var stepStatuses in allStates[step].Values)
                {
                    // Any non-destroyed regiment outside the party, found through the faction's
                    // perceived map on a cell of this step, aborts the move before any cost is
                    // paid.
                    var unexpRecOnStep = Regiment.GetRegimentAt(stepStatuses.cell, heldFaction.perceptedMap);
                    if (unexpRecOnStep != null && unexpRecOnStep.IsDestroyed() == false && _partyRegiments.Contains(unexpRecOnStep) == false)
                    {
                        GameManager.main.OnGameStep.Invoke();
                        StopAnimate();
                        return Command.CommandState.Failed;
                    }
                    // Entering a town owned by another faction makes it react. If it resists or
                    // flees, the move stops before this step is taken.
                    if (Town.allTowns.TryGetValue(stepStatuses.cell, out var town) && town.ownerFaction != heldFaction && ResistFleeOrSubmit(town, out var res2, out var ref2))
                    {
                        GameManager.main.OnGameStep.Invoke();
                        StopAnimate();
                        return Command.CommandState.Failed;
                    }
                }

                // Vessels are only subtracted after the slide, so the check uses a running total
                // of this step's dock embarkers. For example, with 10 vessels and regiments of 4
                // and 7 recruits, the first needs 4 and passes, and the second needs 11 and fails.
                int vesselsNeededThisStep = 0;
                foreach (var recInParty in _partyRegiments)
                {
                    PathfinderManager.EmbarkState _embarkState = allStates[step][recInParty].embarkState;
                    switch (_embarkState)
                    {
                        case PathfinderManager.EmbarkState.embarkingAtDocks:
                            {
                                vesselsNeededThisStep += recInParty.recruits.Length;
                                if (heldFaction.vesselCount < vesselsNeededThisStep)
                                {
                                    // By this point, earlier regiments in this loop have already
                                    // paid this step's action points and run their step-in hooks.
                                    heldParty.DetachIfDisconnected();

                                    StopAnimate();
                                    return Command.CommandState.Failed;
                                }
                                
                                break;
                            }
                        case PathfinderManager.EmbarkState.disembarkingAtDocks:
                            {
                                // Landing at docks returns one vessel per recruit and destroys the
                                // regiment's ship children.
                                heldFaction.vesselCount += recInParty.recruits.Length;
                                recInParty.GetComponentsInChildren<Ship>().ToList().ForEach(x => x.Destroy());
                                break;
                            }
                        case PathfinderManager.EmbarkState.disembarkingAtShore:
                            {
                                // Landing at a shore leaves the ships disembarked rather than
                                // destroyed, so a later embarkingAtShore step at that cell can
                                // reuse them.
                                recInParty.GetComponentsInChildren<Ship>().ToList().ForEach(x => x.Disembark());
                                break;
                            }
                        default:
                            break;
                    }

                    PathfinderManager.PathStep pathStep = allStates[step][recInParty];
                    foreach (var recruit in recInParty.recruits)
                    {
                        recruit.remainingActionPoints -= pathStep.cost;
                        // ToList takes a snapshot of the matching abilities before any hook runs.
                        foreach (var _pas in recruit.allAbilities.OfType<IMoveStepInPassiveAbility>().ToList())
                        {
                            _pas.ApplyOnMoveStepIn(recruit, pathStep.cell, pathStep.cost);
                        }
                    }
                    
                    // The improvement tile's hook runs before the topology tile's hook, once per
                    // regiment.
                    if (Map.main.GetImprovementTile(pathStep.cell) is IMoveStepInTile imp) imp.ApplyOnMoveStepIn(recInParty, pathStep.cell, pathStep.cost);
                    if (Map.main.GetTopologyTile(pathStep.cell) is IMoveStepInTile topo) topo.ApplyOnMoveStepIn(recInParty, pathStep.cell, pathStep.cost);
                }


                // The loop repeats until every party regiment sits exactly on its step cell's
                // world position. MoveTowards lands exactly on the target once the remaining
                // distance is within the step length.
                while (_partyRegiments.All(x => x.transform.position == Map.main.CellToWorld(allStates[step][x].cell)) == false)
                {
                    bool somethingMoved = false;
                    // Visibility is computed for the commanding regiment only and applied to the
                    // whole party's pacing.
                    bool isLocallyVisible = GameManager.main.localPlayer.perceptedMap.visibleRegiments.Contains(regiment);

                    foreach (var reg in _partyRegiments)
                    {
                        PathfinderManager.PathStep pathStep = allStates[step][reg];
                        
                        Vector3 partyWorldPos = Map.main.CellToWorld(pathStep.cell);

                        if (reg.transform.position != partyWorldPos)
                        {
                            // Example: a visible enemy party moves 0.35 per pass, so a 1-unit gap
                            // takes 3 passes, with a 2 ms delay after each.
                            float moveStepLength = regiment.party.faction == GameManager.main.localPlayer ? LOCAL_PLAYER_MOVE_STEP_LENGTH : isLocallyVisible ? NON_LOCAL_PLAYER_MOVE_STEP_LENGTH : hidden_NON_LOCAL_PLAYER_MOVE_STEP_LENGTH_Override;
                            
                            reg.transform.position = Vector3.MoveTowards(reg.transform.position, partyWorldPos, moveStepLength);
                            StartAnimate(reg, pathStep.cell);
                            somethingMoved = true;
                        }
                        // The logical cell is updated on the first pass, before the transform has
                        // arrived.
                        reg.locatedCell = pathStep.cell;
                    }
                    if (somethingMoved && isLocallyVisible) await Task.Delay(regiment.party.faction == GameManager.main.localPlayer ? LOCAL_PLAYER_MOVE_STEP_DELAY_MS : NON_LOCAL_PLAYER_MOVE_STEP_DELAY_MS);
                }
                
                
                // Ships for dock embarking are created after arrival, and the vessels are
                // subtracted here rather than during the earlier check.
                foreach (var recInParty in regiment.party.regiments)
                {
                    PathfinderManager.EmbarkState _embarkState = allStates[step][recInParty].embarkState;
                    if (_embarkState == PathfinderManager.EmbarkState.embarkingAtDocks)
                    {
                        Ship.Create(recInParty);
                        StopAnimate(true);
                        recInParty.party.faction.vesselCount -= recInParty.recruits.Length;
                        continue;
                    }
                    if (_embarkState == PathfinderManager.EmbarkState.embarkingAtShore)
                    {
                        // Ships already lying at the shore cell are reused first. For example,
                        // with 3 recruits and 1 lying ship, recruit 0 boards it, and recruits 1
                        // and 2 each consume a vessel and get a new ship.
                        List<Ship> lying = Ship.GetDisembarkedShipsAt(allStates[step][recInParty].cell).ToList();
                        int hasShip = lying.Count;
                        for (int rCount = 0; rCount < recInParty.recruits.Length; rCount++)
                        {
                            StopAnimate(true);
                            if (rCount < hasShip)
                            {
                                lying[rCount].Embark(recInParty.recruits[rCount]);
                            }
                            else
                            {
                                recInParty.party.faction.vesselCount--;
                                Ship.Create(recInParty.recruits[rCount], 0);
                            }
                        }
                    }
                }
                
                // A second async game-step event fires after movement and embarking for this step.
                GameManager.main.OnGameStep_Async.Invoke();

                // The look-ahead covers every state from the current one to the end, including
                // unreachable ones. If a visible regiment outside the party stands on any planned
                // cell, the move stops after this step.
                for (int i = step; i < allStates.Count; i++)
                {
                    foreach (var regStep in allStates[i])
                    {
                        if (regiment.party.faction.perceptedMap.visibleRegiments.Any(x => regiment.party.regiments.Contains(x) == false && x.locatedCell == regStep.Value.cell) == true)
                        {
                            regiment.party.DetachIfDisconnected();
                            StopAnimate();
                            return Command.CommandState.Failed;
                        }
                    }
                }

            }

            // The party detaches if disconnected, animation is released and the game step advances
            // only on the normal finish.
            heldParty.DetachIfDisconnected();
            StopAnimate();

            GameManager.main.OnGameStep.Invoke();
            if (regiment.locatedCell == target)
            {
                regiment.LastMoveCommand = null;
            }
            return Command.CommandState.Succesful;
        }

        // When no path field could be generated, the command fails without invoking OnGameStep.
        StopAnimate();
        return Command.CommandState.Failed;
    }

    /// <summary>
    /// Randomizes motion speed for each party recruit; the null-conditional skips recruits without
    /// an animation controller.
    /// </summary>
    void RandomizeMotionTimes()
    {
        foreach (var rec in regiment.party.IterateAllRecruits())
        {
            rec.animationController?.RandomizeMotionSpeed();
        }
    }
    /// <summary>
    /// The parameter shadows the field, so only the given regiment's recruits animate toward the
    /// cell. Clearing returnToIdleWhenComplete keeps the move animation running between passes
    /// until StopAnimate.
    /// </summary>
    void StartAnimate(Regiment regiment, Vector3Int target)
    {
        foreach (var rec in regiment.recruits)
        {
            if (rec.animationController == null) continue;
            rec.animationController.Animate(RecruitAction.move, target, 0, true);
            rec.animationController.returnToIdleWhenComplete = false;
        }
    }
    /// <param name="immidiately">if true, ( returnToIdleWhenComplete = true ) sets returnToIdleWhenComplete and fires EndAnimation()</param>
    void StopAnimate(bool immidiately = false)
    {
        // Acts on every recruit in the command regiment's party, not just one regiment.
        foreach (var rec in regiment.party.IterateAllRecruits())
        {
            if (rec.animationController == null) continue;

            rec.animationController.returnToIdleWhenComplete = true;
            if (immidiately) rec.animationController.EndAnimation();
        }
    }

    /// <summary>
    /// Preview only, but it still writes the party's pathField and, through IsAvailable, the
    /// pathfinder's regiment. The out flag reports whether a path field was generated.
    /// </summary>
    public static void DrawPrecommandUI(Regiment selectedRegiment, Vector3Int targetCell, int manueveringCost, bool ledBySelected, int UILayer, out bool pathfindingSuccesful, float alpha = 1)
    {
        
        Mesh quadMesh = UIManager.GenerateQuad(1f, 1f, 0.25f);

        Vector3Int mouseCell = Map.main.MouseToCell();

        pathfindingSuccesful = IsAvailable(selectedRegiment, targetCell, selectedRegiment.party.faction.perceptedMap.OfficialPathfinderManager, ledBySelected, out var pathField);

        if (pathfindingSuccesful)
        {
            
            // The hint quad is placed at the mouse cell, half a unit down, rather than at
            // targetCell.
            Graphics.DrawMesh(quadMesh, Map.main.CellToWorld(mouseCell) + Vector3.down * 0.5f, Quaternion.identity, UIManager.main.moveHintMaterial, UILayer);
            
            List<Vector3Int> validStepsFromTheFirstPathState = new List<Vector3Int>();
            List<Vector3Int> invalidStepsFromTheFirstUnreachableState = new List<Vector3Int>();

            // Seeded with the current cell so the first arrow segment has a predecessor.
            validStepsFromTheFirstPathState.Add(selectedRegiment.locatedCell);


            selectedRegiment.party.pathField = pathField;

            List<PathState> allStates = selectedRegiment.party.FindPathStates(selectedRegiment.party.faction.perceptedMap);
            int lastStateIdx = selectedRegiment.party.GetIndexOfLastReachableState(allStates);
            Vector3 currentPos = Map.main.CellToWorld(selectedRegiment.locatedCell);

            HashSet<Vector3Int> endPoints = new HashSet<Vector3Int>();

            // Built by subtracting step costs, so the value is zero or negative. For example,
            // reachable costs of 3 and 4 show "-7".
            int reachable_ActionPointCost = 0;


            for (int i = 1; i < allStates.Count; i++)
            {
                foreach (var regiment in allStates[i].Keys)
                {
                    // Only the selected regiment's steps are drawn; other party regiments' steps
                    // are skipped.
                    if (selectedRegiment == regiment)
                    {
                        PathfinderManager.PathStep step = allStates[i][regiment];

                        if (i < lastStateIdx)
                        {
                            validStepsFromTheFirstPathState.Add(step.cell);
                            reachable_ActionPointCost -= step.cost;
                        }
                        else if (i == lastStateIdx)
                        {
                            // The last reachable cell goes into both lists, so the red path
                            // continues from the end of the green one.
                            validStepsFromTheFirstPathState.Add(step.cell);
                            reachable_ActionPointCost -= step.cost;
                            endPoints.Add(step.cell);

                            invalidStepsFromTheFirstUnreachableState.Add(step.cell);
                        }
                        else
                        {
                            invalidStepsFromTheFirstUnreachableState.Add(step.cell);
                        }

                        currentPos = Map.main.CellToWorld(step.cell);
                    }
                }
            }

            Color ArrowColor = MoreColors.pastelGreen;
            ArrowColor.a = alpha;

            // Each middle sprite is chosen from the previous, current and next cells. The first
            // missing sprite stops the loop and leaves the rest undrawn.
            for (int i = 1; i < validStepsFromTheFirstPathState.Count - 1; i++)
            {
                if (UIManager.main.ReachableMoveCurveHintSpriteMaterial.GetSprite(validStepsFromTheFirstPathState[i - 1], validStepsFromTheFirstPathState[i], validStepsFromTheFirstPathState[i + 1]) is Sprite reachableSprite)
                {
                    Graphics.DrawMesh(UIManager.DirectionalSpriteMaterial.SpriteToMesh(reachableSprite, ArrowColor), Map.main.CellToWorld(validStepsFromTheFirstPathState[i]), Quaternion.identity, UIManager.main.ReachableMoveCurveHintSpriteMaterial.spriteMaterial, UILayer);
                }
                else break;
            }
            // An end cap needs at least one cell after the start. The cost text appears only when
            // the end sprite exists.
            if (validStepsFromTheFirstPathState.Count > 1)
            {
                int endPointIdx = validStepsFromTheFirstPathState.Count - 1;
                if (UIManager.main.ReachableMoveCurveHintEndSpriteMaterial.GetSprite(validStepsFromTheFirstPathState[endPointIdx - 1], validStepsFromTheFirstPathState[endPointIdx]) is Sprite reachableSprite)
                {
                    Graphics.DrawMesh(UIManager.DirectionalSpriteMaterial.SpriteToMesh(reachableSprite, ArrowColor), Map.main.CellToWorld(validStepsFromTheFirstPathState[endPointIdx]), Quaternion.identity, UIManager.main.ReachableMoveCurveHintEndSpriteMaterial.spriteMaterial, UILayer);

                    EventReporter.PersistantFloatingText(reachable_ActionPointCost.ToString(), validStepsFromTheFirstPathState[endPointIdx], 0.2f);
                }
            }


            Color ArrowColor2 = MoreColors.red;
            ArrowColor2.a = alpha;

            // When nothing beyond the start is reachable, the last reachable index is 0 and never
            // matches in the loop, so the red path would lack a start; inserting the regiment's
            // cell gives it one.
            if (validStepsFromTheFirstPathState.Count == 1) invalidStepsFromTheFirstUnreachableState.Insert(0, selectedRegiment.locatedCell);

            for (int i = 1; i < invalidStepsFromTheFirstUnreachableState.Count - 1; i++)
            {
                if (UIManager.main.UnreachableMoveCurveHintSpriteMaterial.GetSprite(invalidStepsFromTheFirstUnreachableState[i - 1], invalidStepsFromTheFirstUnreachableState[i], invalidStepsFromTheFirstUnreachableState[i + 1]) is Sprite unreachableSprite)
                {
                    Graphics.DrawMesh(UIManager.DirectionalSpriteMaterial.SpriteToMesh(unreachableSprite, ArrowColor2), Map.main.CellToWorld(invalidStepsFromTheFirstUnreachableState[i]), Quaternion.identity, UIManager.main.UnreachableMoveCurveHintSpriteMaterial.spriteMaterial, UILayer);
                }
                else break;
            }
            if (invalidStepsFromTheFirstUnreachableState.Count > 1)
            {
                int endPointIdx = invalidStepsFromTheFirstUnreachableState.Count - 1;
                if (UIManager.main.UnreachableMoveCurveHintEndSpriteMaterial.GetSprite(invalidStepsFromTheFirstUnreachableState[endPointIdx - 1], invalidStepsFromTheFirstUnreachableState[endPointIdx]) is Sprite unreachableSprite)
                {
                    Graphics.DrawMesh(UIManager.DirectionalSpriteMaterial.SpriteToMesh(unreachableSprite, ArrowColor2), Map.main.CellToWorld(invalidStepsFromTheFirstUnreachableState[endPointIdx]), Quaternion.identity, UIManager.main.UnreachableMoveCurveHintEndSpriteMaterial.spriteMaterial, UILayer);
                }
            }

        }
        else
        {
            var topologyTile = Map.main.GetTopologyTile(targetCell);
            Material selectedMatToDraw;

            if (topologyTile.isTraversable == false)
            {
                selectedMatToDraw = UIManager.main.moveBlockedHintMaterial;
            }
            else if (topologyTile.isLand == false && GameManager.main.localPlayer.vesselCount < selectedRegiment.party.regiments.Sum(x => x.recruits.Length))
            {
                // This compares the local player's vessels with the party's total recruits. For
                // example, 5 vessels against regiments of 3 and 4 recruits (7 in all) shows this
                // hint on a non-land target.
                selectedMatToDraw = UIManager.main.moveNotEnoughVesselsHintMaterial;
            }
            else
            {
                selectedMatToDraw = UIManager.main.moveUnknownHintMaterial;
            }
            Graphics.DrawMesh(quadMesh, Map.main.CellToWorld(mouseCell) + Vector3.down * 0.5f, Quaternion.identity, selectedMatToDraw, UILayer);
        }
    }
    /// <summary>
    /// Convenience overload using the faction's official pathfinder and discarding the field.
    /// </summary>
    public static bool IsAvailable(Regiment selectedRegiment, Vector3Int targetCell, bool ledBySelected = false)
    {
        return IsAvailable(selectedRegiment, targetCell, selectedRegiment.party.faction.perceptedMap.OfficialPathfinderManager, ledBySelected, out _);        
    }
    public static bool IsAvailable(Regiment selectedRegiment, Vector3Int targetCell, PathfinderManager pathfinderManager, bool ledBySelected, out Dictionary<Vector3Int, Vector3Int> pathField)
    {
        // The shared pathfinder manager's regiment is set before generating and stays set after
        // the call.
        pathfinderManager.regiment = selectedRegiment;
        bool pathGenerated;
        if (ledBySelected)
        {
            pathGenerated = pathfinderManager.pathfinder.GeneratePathFieldToClosest(new Vector3Int[] { selectedRegiment.locatedCell }, targetCell, out pathField);
        }
        else
        {
            // A target within the party's occupied cells expanded by one is pathed from the
            // selected regiment alone; a farther target uses every party regiment's cell as a
            // source.
            if (selectedRegiment.party.GetOccupiedCellPositions().Expand(1).Contains(targetCell))
            {
                pathGenerated = pathfinderManager.pathfinder.GeneratePathFieldToClosest(new Vector3Int[] { selectedRegiment.locatedCell }, targetCell, out pathField);
            }
            else
            {
                pathGenerated = pathfinderManager.pathfinder.GeneratePathFieldToClosest(selectedRegiment.party.regiments.Select(x => x.locatedCell), targetCell, out pathField);
            }
        }

        return pathGenerated;
    }

    public static bool ResistFleeOrSubmit(Town town, out Regiment resistance, out Regiment refugee)
    {
        // Collects non-destroyed regiments on the town cell and its neighbours.
        IEnumerable<Regiment> recruitedRegsAround = town.locatedCell.Neighbours(includeSelf: true).Select(x => Regiment.GetRegimentAt(x)).Where(x => x.IsDestroyed() == false);

        // Enemy recruits come from regiments whose faction's diplomatic relation toward the town
        // owner is below Neutral.
        IEnumerable<Recruit> enemyRecruitsInTheArea = recruitedRegsAround.Where(x => x.party.faction.relations[town.ownerFaction]?.diplomatic < DiplomaticRelation.Neutral).SelectMany(x => x.recruits);

        resistance = null; refugee = null;
        // Without an enemy recruit of the base unit trait, the town does not react, and both
        // outputs stay null.
        if (enemyRecruitsInTheArea.Any(x => x.traitManager.baseTrait == GameManager.main.All.BaseUnitTrait) == false) return false;


        var recruitsWhoOpposeTheInvasionAndTheirOppurtunityToResist =  town.allRecruits.ToDictionary(x => x, x => x.allTraits.Sum(t=> t.abilities.OfType<ResistancePassiveAbility.IResistanceWillAffector>().Sum(a => a.GetResistanceWill(x, t, enemyRecruitsInTheArea)))).Where(d => d.Value >= MIN_RESISTANCE_WILL_TO_RESIST).OrderByDescending(x => x.Value);

        // The town chooses the reaction itself; either output, both or neither can be set.
        town.ReactionToInvasion(enemyRecruitsInTheArea, out var resistedReg, out var fleedReg);
        
        if (resistedReg)
        {
            resistance = resistedReg;
            // The resistance attack is queued as a command against the regiment of the first enemy
            // recruit, so it runs later.
            TestMoveArmy.commandQueue.Enqueue(new AttackCommand(resistedReg, enemyRecruitsInTheArea.First().regiment));
        }
        if (fleedReg)
        {
            refugee = fleedReg;
            // Civilian perception is recalculated before the refugee ability runs. First()
            // requires the fled regiment's first recruit to hold an
            // ImmigratingRefugeePassiveAbility; otherwise it throws InvalidOperationException.
            GameManager.main.civilianState.perceptedMap.CalculateFOWPerception(false);
            fleedReg.recruits.First().allAbilities.OfType<ImmigratingRefugeePassiveAbility>().First().OnBeginTurnAbility(fleedReg.recruits.First(), 0);
        }
        // True when the town resisted or fled; AsyncExecuter treats that as a reason to stop the
        // move.
        return fleedReg || resistedReg; 
    }
}
