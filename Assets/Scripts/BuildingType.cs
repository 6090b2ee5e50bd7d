/*
 * Defines a building kind as an editor-made asset holding its gold cost, per-resource requirements
 * and sprite.
 */
using UnityEngine;
using Aoiti.Industry;
using Aoiti.Maps;

[CreateAssetMenu(menuName = "GameCore/Buildings/New Building Type")]
public class BuildingType : ScriptableObject
{
    public int goldCost = default;
    public SerializableDictionary<ResourceType, int> requirements = new SerializableDictionary<ResourceType, int>();

    public Sprite sprite;
}
