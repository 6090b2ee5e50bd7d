/*
 * Holds the data for one treasure as a Unity asset: a list of gifts, each paired with a
 * probability, and tile conditions for a center tile and its six neighbours, ordered
 * counterclockwise from East.
 */
using UnityEngine;
using Aoiti.Maps;
using System.Collections.Generic;
using UnityEngine.Tilemaps;
using System.Linq;
public class Treasure : ScriptableObject
{

    [SerializeField]
    public List<ProbValPair<float, GiftData>> giftsLookupTable;

    [Header("Center tile condition.")]

    public TileCondition centerTileCondition;

    [Header("Tile conditions from East to Southeast in counterclockwise direction")]
    public TileCondition[] CounterclockwiseFromEastTileConditions = new TileCondition[6];

    private TileCondition treasureCondition;
    private Texture2D treasureMap;

    [System.Serializable]
    public struct ProbValPair<T, V>
    {
        public T Probability;
        public V Value;
    }
}
