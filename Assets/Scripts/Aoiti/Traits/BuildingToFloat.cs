using System.Collections.Generic;
using Aoiti.Parties;

namespace Aoiti.Traits
{
    /// <summary>
    /// A value that a building in the town adds, for the listed recruit types (all types when the list is empty).
    /// </summary>
    [System.Serializable]
    public class BuildingToFloat
    {
        public BuildingType building;
        public List<RecruitType> recTypes = new List<RecruitType>();
        public float value;
    }
}
