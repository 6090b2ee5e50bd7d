/*
 * ScriptableObject that maps Unity assets to three-part AssetID values and back through two
 * dictionaries. It also holds a plain references list and an AssetID for the collection's version.
 * AssetID compares by value, which lets it serve as a dictionary key in IDsToReference.
 */
using Aoiti.Debugging;
using Aoiti.Industry;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/new Reference Collection")]
public class ReferenceCollection : ScriptableObject
{
    [Header("To update Asset References: " +
        "\nClear references variable. Search for all ScriptableObject and Sprite objects in Assets and drag in to references. Run UpdateReferences from Context Menu.")]
    public AssetID referenceCollectionVersion;
    public List<UnityEngine.Object> references;

    [Serializable]
    public class AssetID : System.IEquatable<AssetID>
    {
        public int x, y, z;
        public AssetID(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        public override string ToString()
        {
            // Formats as x-y-z; for example, (1,2,3) gives "1-2-3".
            return string.Format("{0}-{1}-{2}", x, y, z);
        }

        public bool Equals(AssetID other)
        {
            // A null other counts as unequal. Equals(object) routes through here, so any object
            // that is not an AssetID also yields false.
            return other != null &&
                x == other.x &&
                y == other.y &&
                z == other.z;
        }

        public override bool Equals(object obj) => Equals(obj as AssetID);

        public override int GetHashCode()
        {
            // Combines the fields with a 17/31 hash. unchecked lets the arithmetic wrap on
            // overflow instead of throwing. Example: (1,2,3) gives ((17*31+1)*31+2)*31+3 = 507473.
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + x;
                hash = hash * 31 + y;
                hash = hash * 31 + z;
                return hash;
            }
        }
    }

    public SerializableDictionary<UnityEngine.Object, AssetID> referenceToIDs = new SerializableDictionary<UnityEngine.Object, AssetID>();
    public SerializableDictionary<AssetID, UnityEngine.Object> IDsToReference = new SerializableDictionary<AssetID, UnityEngine.Object>();
}
