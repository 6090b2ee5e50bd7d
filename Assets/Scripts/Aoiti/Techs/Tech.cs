/*
 * Tech assets act as identity keys: FactionTechTree matches nodes, requirements and patches by
 * reference to them, while the fields here hold descriptive data and a category.
 */
using System;
using UnityEngine;

namespace Aoiti.Techs
{
    [CreateAssetMenu(menuName="GameCore/new Tech")]
    public class Tech : ScriptableObject
    {
        [Serializable]
        public enum TechCategory
        {
            Science,
            Social,
            Culture,
            Political,
            Military,
            Medical,
            Economic,
            Engineering
        }
        public string definition;
        public Sprite image;
        public string[] synonyms;
        public TechCategory category;
        public string developerNotes;
    }
}
