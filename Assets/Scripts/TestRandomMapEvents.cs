/*
 * Each time the GameManager finishes a turn cycle, every configured random addition event rolls
 * against its probability. On success, it looks for a random tile that matches the event's tile
 * condition and whose neighbours satisfy every neighbour condition, then places the event's
 * improvement, resource, or both there. Start destroys any earlier instance held in the static
 * reference, then subscribes; OnDestroy unsubscribes.
 */
using UnityEngine;
using Aoiti.Maps;

public class TestRandomMapEvents : MonoBehaviour
{
    [System.Serializable]
    public struct RandomAdditionEvent
    {
        [Range(0, 1)] public float baseProbability;
        public improvementTileBase improvementTileToAdd;
        public resourceTile resourceTileToAdd;
        public TileCondition tileCondition;

        public TileConditionCollection neighbouringConditionCollection;
    }


    private static TestRandomMapEvents main;

    public RandomAdditionEvent[] RandomAdditionEvents;

    private void Start()
    {
        if(main != null)
        {
            Object.DestroyImmediate(main);
        }
        main = this;
        GameManager.main.OnGameTurnCycleComplete += OnCycleEnd;
    }

    private void OnDestroy()
    {
        GameManager.main.OnGameTurnCycleComplete -= OnCycleEnd;
    }

    void OnCycleEnd()
    {
        foreach (var evt in RandomAdditionEvents)
        {
            // Unity's float Range includes both ends, so a probability of 1 always fires; with
            // 0.25 the event fires when the roll is at most 0.25.
            if (UnityEngine.Random.Range(0f, 1f) <= evt.baseProbability)
            {
                if(FindSuitablePosition(evt, out Vector3Int pos))
                {
                    if(evt.improvementTileToAdd)
                        Map.main.AddImprovement(pos, evt.improvementTileToAdd, false);
                    if (evt.resourceTileToAdd)
                        Map.main.AddResourceAt(pos, evt.resourceTileToAdd, true);
                }
            }
        }
    }

    bool FindSuitablePosition(RandomAdditionEvent rae, out Vector3Int pos)
    {
        pos = Map.main.GetRandomTilePosition();

        // The counter reaches -1 on the eleventh redraw, so at most eleven positions are tested
        // before giving up.
        int safeguard = 10;

        while (!rae.tileCondition.IsMatch(pos) || !(rae.neighbouringConditionCollection.MatchesAll(pos.Neighbours(true, false))))
        {
            pos = Map.main.GetRandomTilePosition();
            safeguard--;
            if (safeguard < 0)
            {
                Debug.LogWarning("couldnt find suitable tile for " + " of " + (rae.improvementTileToAdd ? rae.improvementTileToAdd.name : "") + " " , this);
                return false;
            }
        }

        return true;
    }
}
