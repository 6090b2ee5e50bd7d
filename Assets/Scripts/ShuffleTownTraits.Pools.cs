using System.Collections.Generic;
using System.Linq;
using Aoiti.Parties;
using Aoiti.Traits;
using UnityEngine;

public partial class ShuffleTownTraits
{
    /// <summary>
    /// Replaces whatever trait of the pool the recruit carries with a random one of the pool.
    /// </summary>
    private void ReplaceTraitFromPool(Recruit recruit, Dictionary<string, Trait> traitsByName, string[] pool)
    {
        var available = pool.Where(traitsByName.ContainsKey).Select(x => traitsByName[x]).ToList();
        if (available.Count == 0)
            return;

        recruit.traitManager.RemoveAll(recruit.allTraits.Where(available.Contains).ToList());
        recruit.AddTrait(available[Random.Range(0, available.Count)]);
    }

    /// <summary>
    /// Brings the number of traits shown on the recruit between the minimum and maximum, with filler traits or by dropping some.
    /// </summary>
    private void NormalizeVisibleRecruitTraitCount(Recruit recruit, Dictionary<string, Trait> traitsByName)
    {
        var baseTrait = recruit.traitManager.baseTrait;
        var fillers = fillerTraitNames.Where(traitsByName.ContainsKey).Select(x => traitsByName[x]).Where(t => !t.hiddenInRecruitUI).ToList();
        while (CountVisibleRecruitTraits(recruit) < minVisibleRecruitTraits)
        {
            var candidates = fillers.Where(t => !recruit.HasTrait(t)).ToList();
            if (candidates.Count == 0)
                break;
            var filler = candidates[Random.Range(0, candidates.Count)];
            if (!recruit.AddTrait(filler))
                fillers.Remove(filler);
        }
        while (CountVisibleRecruitTraits(recruit) > maxVisibleRecruitTraits)
        {
            var removable = recruit.allTraits.Where(t => t != null && t != baseTrait && !t.hiddenInRecruitUI).ToList();
            if (removable.Count == 0)
                break;
            recruit.traitManager.Remove(removable[Random.Range(0, removable.Count)]);
        }
    }
}
