/*
 * Edits one recruit type's starter traits on a tech node: removals, then unique additions, then
 * optional pruning of an empty key.
 */
using System;
using System.Collections.Generic;
using Aoiti.Parties;
using Aoiti.Traits;

namespace Aoiti.Techs
{
    [Serializable]
    public class StarterTraitPatch
    {
        public RecruitType recruitType;

        public List<Trait> removeTraits = new List<Trait>();
        public List<Trait> addTraits = new List<Trait>();

        public bool removeKeyIfEmpty = true;
    }
}
