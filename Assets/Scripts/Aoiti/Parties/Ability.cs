/*
 * An empty asset type that the editor can create from the GameCore menu.
 */
using UnityEngine;

namespace Aoiti.Parties
{
    [CreateAssetMenu(menuName = "GameCore/new Ability")]
    [System.Serializable]
    public class Ability : ScriptableObject
    {
    }
}
