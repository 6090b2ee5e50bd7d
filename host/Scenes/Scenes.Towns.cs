// Scene 1: the improvements that the "Towns" object (TownsManager) adds around a town founded in the game: a farm on
// a neighbouring land cell, where its pastures (grain, sugar, tobacco) can be extracted and traded.
using Aoiti.Maps;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(21)]
        static void GameTownImprovements()
        {
            townsManager.automaticImprovements[new BuildingCondition { OnLand = true, OnSites = new SerializableHashSet<topologyTile>() }] = Content.farm;
        }
    }
}
