/*
 * Keeps one manager reachable through a static field and, on start, aligns child towns to the map
 * and fills in towns for city tiles. Lookups scan the town dictionary shared with Town, matching
 * entries by located cell and skipping nulls. Awake sets the map and the static field before Start
 * runs detection, so detection can rely on the map.
 */
using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using UnityEngine;

namespace Aoiti.Maps
{
    public class TownsManager : MonoBehaviour
    {
        public Dictionary<Vector3Int, Town> allTowns => Town.allTowns;
        public static TownsManager main;

        [SerializeField] Map map;
        public SerializableDictionary<BuildingCondition, improvementTileBase> automaticImprovements;

        private void Awake()
        {
            map = GetComponentInParent<Map>();
            // Destroys the earlier manager component, so the most recently awakened one becomes
            // main.
            if (main != null && main != this) Object.Destroy(main);
            main = this;
        }

        private void Start()
        {
            DetectTowns();
        }

        #region Interaction
        public Town CreateNewTownAt(Vector3Int position, Faction faction)
        {
            return Town.CreateTown(map, position, faction, true, true);
        }

        public bool HasTownAt(Vector3Int position, out Town town)
        {
            // FirstOrDefault yields null when no town sits on the cell, which makes the method
            // return false.
            town = allTowns.Values.FirstOrDefault(x => x != null && x.locatedCell == position);
            if (town == null) return false;
            return true;
        }

        public Town GetTownUnderMouse(MapPerception perception)
        {
            Vector3Int cell = Map.main.MouseToCell();
            // A town is returned only if its cell is in the perception's visited set, so towns on
            // unvisited cells stay hidden.
            if (perception.visitedMap.Contains(cell) && HasTownAt(cell, out Town town)) return town;
            return null;
        }
        #endregion

        #region Custom Editor
        [ContextMenu("Sort Children ByName")]
        public void SortChildrenByName()
        {
            List<Transform> childs = new List<Transform>();
            // Walking from the last child backwards keeps the remaining indices valid while
            // children are detached.
            for (int i = gameObject.transform.childCount - 1; i >= 0; i--)
            {
                Transform child = gameObject.transform.GetChild(i);
                childs.Add(child);
                child.parent = null;
            }
            childs.Sort((t1, t2) => t1.name.CompareTo(t2.name));
            // Reattaching appends each child in turn, so the sibling order follows the sorted
            // names.
            foreach (Transform child in childs) child.parent = gameObject.transform;
        }

        [ContextMenu("Generate Towns from tilemap")]
        public void DetectTowns()
        {
            Town[] towns = GetComponentsInChildren<Town>();
            // Snaps each child town's transform to the world position of its located cell.
            foreach (Town town in towns) town.transform.position = map.CellToWorld(town.locatedCell);
            foreach (Vector3Int v3i in map.EnumerateAllCells())
            {
                if (map.GetImprovementTile(v3i) is cityTile)
                {
                    // City cells that already have a child town are skipped entirely.
                    if (!towns.Any(x => x.locatedCell == v3i)) //Should create only if it doesn't exist
                    {
                        List<Town> existingTowns = allTowns.Values.Where(x => x != null && x.locatedCell == v3i).ToList();
                        if (!existingTowns.Any())
                        {
                            Town.CreateTown(map, v3i, null, false, true);
                        }
                        else //Removes duplicate towns at the same place, keeping the first one.
                        {
                            // Starting at index 1 keeps the first match, so three towns on one
                            // cell leave one.
                            for (int i = 1; i < existingTowns.Count(); i++)
                                DestroyImmediate(existingTowns[i].gameObject);
                        }
                    }
                }
            }
        }
        #endregion

    }
}
