/*
 * Scene-wide holder for prefabs, settings assets and the asset reference collection, reached
 * through the static main field. Awake lets the newest instance win: if main already points to a
 * different instance, that instance's component is destroyed before main is repointed.
 */
using Aoiti.Factions;
using Aoiti.Parties;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Tilemaps;

public class PrefabsManager : MonoBehaviour
{
    public static PrefabsManager main;

    public List<Tilemap> tilemapsToSerialize = new List<Tilemap>();

    public ReferenceCollection AssetReferences;

    public GameObject RegimentPrefab;
    public GameObject PartyPrefab;
    public GameObject RecruitPrefab;
    public GameObject TownPrefab;
    public GameObject ShipPrefab;
    public GameObject FactionPrefab;
    public PopGrowthSettings popGrowthSettings;
    [Header("used to calculate the cultural similarity between neighbouring towns. Must have border. Multiply with a negative multiplier if discrimination calculates positive for cultural difference")]
    public DiscriminationSettings culturalDifferenceSettings;
    public PlantationSettings plantationSettings;
    public OrderSettings orderSettings;
    public EndGameSetings endGameSettings;

    private void Awake()
    {
        if (main != null && main != this)
            Destroy(main);
        main = this;
    }
}
