/*
 * Gives implementers a per-faction probability bonus, keyed by the object itself, defaulting to 0.
 */
using System.Collections.Generic;
using Aoiti.Factions;
using UnityEngine;

namespace Aoiti.Traits
{
    public interface IProbabilistic
    {
        public float GetProbabilityBonus(Faction faction) => faction.probabilityBonuses.GetValueOrDefault(this, 0f);
    }
}
