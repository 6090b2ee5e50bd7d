/*
 * A ScriptableObject ability that names a resource type and describes itself by that resource's
 * name; its menu entry lets designers create instances as assets.
 */
using Aoiti.Extensions;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.Traits;

using PrivaDex;

using UnityEngine;

[CreateAssetMenuAttribute(menuName = "GameCore/Abilities/Misc/new Resource Production On Upgrade Pa.")]
public class ResourceProducingAtUpgradePassiveAbility : Ability
{
    [Header("This ability gives option to produce a resource when upgrading")]
    public ResourceType resourceTypeToProduceOnUpgrade;

    public string info => "Uses experience for authoring/composing an intellectual product. ie. Book";

    public string GetDescription()
    {
        // For a resource named Book, the interpolated text is "Produces Book" before AsSmartString
        // is applied.
        return $"Produces {resourceTypeToProduceOnUpgrade.name}".AsSmartString();
    }
}
