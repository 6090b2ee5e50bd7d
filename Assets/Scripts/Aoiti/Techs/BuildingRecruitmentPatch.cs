/*
 * Edits one building's recruitment list on a tech node: removals, then unique additions, then
 * optional pruning of an emptied key.
 */
using System;
using System.Collections.Generic;
using Aoiti.Parties;

namespace Aoiti.Techs
{
    [Serializable]
    public class BuildingRecruitmentPatch
    {
        public BuildingType building;

        public List<Recruitment> removeRecruitments = new List<Recruitment>();
        public List<Recruitment> addRecruitments = new List<Recruitment>();

        public bool removeKeyIfEmpty = true;
    }
}
