/*
 * Builds and evaluates step-by-step movement plans for a party of regiments. FindPathStates walks
 * a lead regiment along the party's path field one cell per state. It drags the other regiments
 * behind the lead snake-fashion, and near a docking cell it pulls regiments from the other side
 * across. Each state records every regiment's cell, step cost, embark state and ZOC state.
 * GetIndexOfLastReachableState checks that list against each regiment's action points. The
 * EmbarkState helpers supply the land/sea side that both of them compare.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Maps;
using Aoiti.Parties;
using System;
using System.Linq;
using static Aoiti.Maps.PathfinderManager;
using Aoiti.Factions;

namespace Aoiti.Maps
{
    public static class PathfinderManagerExtentions
    {
        /// <summary>
        /// Disembarking already counts as land, so an embarking regiment counts as being on the sea
        /// side.
        /// </summary>
        public static bool IsOnLand(this EmbarkState embarkState) => embarkState == EmbarkState.onLand || embarkState == EmbarkState.disembarkingAtDocks || embarkState == EmbarkState.disembarkingAtShore;

        public static bool IsEmbarkingOrDisembarking(this EmbarkState embarkState) => embarkState != EmbarkState.onLand && embarkState != EmbarkState.onSea;
        public static bool IsDisembarking(this EmbarkState embarkState) => embarkState == EmbarkState.disembarkingAtDocks || embarkState == EmbarkState.disembarkingAtShore;
        public static bool IsEmbarking(this EmbarkState embarkState) => embarkState == EmbarkState.embarkingAtDocks || embarkState == EmbarkState.embarkingAtShore;
        /// <summary>
        /// Returns the highest state index at which two things hold for every regiment: its cost
        /// summed from state 0 through that state fits its available minimum action points, and it
        /// is on the same land/sea side as the first entry of that state. A later passing index
        /// wins even after a failing one, and the result is 0 if none pass. For example, step costs
        /// 0, 2 and 3 against 4 points sum to 0, 2 and 5, so the result is index 1.
        /// </summary>
        public static int GetIndexOfLastReachableState(this Party party, List<PathState> states)
        {
            var movementPoints = party.regiments.ToDictionary(x => x, x => x.availableMinActionPoints);
            var leastActionPoint = party.regiments.Count();
            var vesselCount = party.faction.vesselCount;
            var finalIndex = 0;
            var firstRegimentOnLand = Map.main.IsLand(states.First().First().Value.cell);
            for (int stateIndex = 0; stateIndex < states.Count; stateIndex++)
            {
                var state = states[stateIndex];
                bool firstRegimentOnLand_ = Map.main.IsLand(state.First().Value.cell);
                // Indexing z[x.Key] needs every state to hold every regiment. FindPathStates
                // ensures this by cloning its first state.
                if (state.All(x => states.GetRange(0, stateIndex + 1).Sum(z => z[x.Key].cost) <= movementPoints[x.Key]
                                                                     && Map.main.IsLand(x.Value.cell) == firstRegimentOnLand_) )
                {
                    finalIndex = stateIndex;
                }
            }
            return finalIndex;
        }
        /// <summary>
        /// Entry 0 is the party's current position at cost 0, and each later entry is one lead step
        /// plus any follower moves. The lead is the first regiment, in party order, that stands on
        /// a path-field key. If there is none, only the start state is returned.
        /// </summary>
        public static List<PathState> FindPathStates(this Party party, MapPerception perception = null)
        {
            // Copied so that consumed steps can be removed without changing party.pathField.
            var path = new Dictionary<Vector3Int, Vector3Int>(party.pathField);
            // Cell of a regiment that was changing side in the previous state. It enables the
            // second follower pass.
            Vector3Int? dockedPosition = null;
            var states = new List<PathState> { new PathState() };
            var connectedRegiments = new List<Regiment>(party.regiments);
            Regiment firstRegiment = null;
            foreach (var item in party.regiments)
            {
                states[0][item] = new PathStep { cell = item.locatedCell, cost = 0, embarkState = Map.main.IsLand(item.locatedCell) ? EmbarkState.onLand : EmbarkState.onSea };
                if (firstRegiment == null && path.ContainsKey(item.locatedCell))
                {
                    firstRegiment = item;
                    connectedRegiments.Remove(item);
                }
            }
            if (firstRegiment == null)
                return states;
            party.faction.perceptedMap.OfficialPathfinderManager.UpdateEnemies();

            // Each consumed key is removed, so a path field that loops still stops when the lead
            // reaches a cell it has already left.
            while (firstRegiment != null && path.ContainsKey(states.Last()[firstRegiment].cell))
            {
                var nextState = new PathState(states.Last());
                var cell1 = nextState[firstRegiment].cell;
                var cell2 = path[nextState[firstRegiment].cell];
                // The out values of GetPathCost give the embark and ZOC state on entering cell2.
                nextState[firstRegiment] = new PathStep { cell = cell2, cost = party.faction.perceptedMap.OfficialPathfinderManager.GetPathCost(cell1, cell2, out EmbarkState embarkState, out ZOCState zoc), embarkState = embarkState, zocState = zoc };
                path.Remove(cell1);
                bool hasStepped = true;
                bool isFirstRegimentsMovementFinished = false;
                // Each pass moves at most one follower into cell1. That follower must be beside
                // cell1, detached from the lead and on the lead's side, or the lead must be
                // changing side. A pass that moves nobody ends the loop.
                while (!isFirstRegimentsMovementFinished)
                {
                    hasStepped = false;
                    foreach (var regiment in connectedRegiments)
                    {
                        //									    Regiment sea <- -> boat: not connected
                        if ((nextState[regiment].embarkState.IsOnLand() == nextState[firstRegiment].embarkState.IsOnLand() || nextState[firstRegiment].embarkState.IsEmbarkingOrDisembarking())  //şu kadar aynı side'dalar direkt sürüklenebiliyor
                            && cell1.Neighbours(true, false).Contains(nextState[regiment].cell)  // yanına geldiysek
                            && !firstRegiment.IsConnectedTo(regiment, nextState)  // şu an kopuk durumdaysak
                            && nextState[regiment].cell != cell2)  // zaten gideceği yere gitmiş durumdaysa hareket ettirmemeli. Her türlü hareket etmiş saymalı. Bu gerçeği dışarı vurmalı.
                        {
                            // Shifts the gap: the mover takes the cell just vacated, and its old
                            // cell becomes the next gap, so the column follows like a snake.
                            cell2 = cell1;
                            cell1 = nextState[regiment].cell;
                            nextState[regiment] = new PathStep { cell = cell2, cost = party.faction.perceptedMap.OfficialPathfinderManager.GetPathCost(cell1, cell2, out embarkState, out zoc), embarkState = embarkState, zocState = zoc };
                            hasStepped = true;
                            break;
                        }
                    }
                    if (!hasStepped)
                    {
                        isFirstRegimentsMovementFinished = true;
                    }
                }
                hasStepped = true;
                isFirstRegimentsMovementFinished = false;
                // Runs only when the previous state had a docking cell. It moves other-side
                // regiments that are beside cell1 and connected to a neighbour of that cell, using
                // the same gap shift.
                while (!isFirstRegimentsMovementFinished && dockedPosition != null)
                {
                    hasStepped = false;
                    foreach (var regiment in connectedRegiments)
                    {
                        if (nextState[regiment].embarkState.IsOnLand() != nextState[firstRegiment].embarkState.IsOnLand()  // eğer demosyon ihtiyacı varsa.
                            && cell1.Neighbours(true, false).Contains(nextState[regiment].cell)  // yanına geldiysek
                            && regiment.IsConnectedToNeighbourOf(dockedPosition.Value, nextState, nextState[regiment].embarkState.IsOnLand()))
                        {
                            if (! ((Vector3Int)dockedPosition).Neighbours(true, false).Contains(nextState[regiment].cell)) continue;  // Konnektör birimin vapura bırakmaya çalıştığı yeri kontrol et. Eğer biri geliyor olursa -yani konnektöre ihtiyaç varsa- backup'a geçme ihtiyacı kalkıyor muhtemelen.
                            // Skipped while any regiment stands on the docking cell itself.
                            if (!nextState.All(x => x.Value.cell != dockedPosition)) continue; // Konnektörün ihtiyaç duyduğu karelerde bir gemi olmasın
                            if (nextState[regiment].cell != cell2)
                            {
                                var tempRegiments = new HashSet<Regiment> { regiment };
                                regiment.GetConnectedRegiments(ref tempRegiments, nextState, nextState[regiment].embarkState.IsOnLand());
                                tempRegiments = tempRegiments.Where(x => nextState[x].embarkState.IsOnLand() == nextState[regiment].embarkState.IsOnLand()).ToHashSet();
                                cell2 = cell1;
                                cell1 = nextState[regiment].cell;
                                nextState[regiment] = new PathStep { cell = cell2, cost = party.faction.perceptedMap.OfficialPathfinderManager.GetPathCost(cell1, cell2, out embarkState, out zoc), embarkState = embarkState, zocState = zoc };
                                hasStepped = true;
                                break;
                            }
                        }
                    }
                    if (!hasStepped)
                    {
                        isFirstRegimentsMovementFinished = true;
                    }
                }
                states.Add(nextState);

                // The first side-changing entry in dictionary order sets the docking cell for the
                // next step. If there is none, the docking cell is cleared.
                var embarkingOrDisembarking = nextState.Where(x => x.Value.embarkState.IsEmbarkingOrDisembarking());
                if (embarkingOrDisembarking.Any()) dockedPosition = embarkingOrDisembarking.First().Value.cell;
                else dockedPosition = null;
            }
            return states;
        }
    }
    public class PathState : Dictionary<Regiment, PathStep>
    {
        /// <summary>
        /// Copies every entry, so adding or replacing entries in the new state leaves the source
        /// state unchanged.
        /// </summary>
        public PathState(PathState state)
        {
            foreach (var item in state.Keys)
                this[item] = state[item];
        }

        public PathState()
        {
        }
        /// <summary>
        /// Declared with new, so it runs only when the static type is PathState. Entries are
        /// concatenated with no separator.
        /// </summary>
        public new string ToString() => string.Concat(Keys.Select(x => string.Format("{0}-> {1}: {2}, {3}, {4}", x.locatedCell, this[x].cell, this[x].embarkState, this[x].zocState, this[x].cost)));
    }
}
