/*
 * Scores how one recruit, or the average over a group, stands against the traits of another group,
 * using weights stored on this asset. The single-recruit overload splits the weighted traits into
 * ones the recruit shares and ones it lacks. It counts each among the other recruits and maps the
 * counts through the curve. Shared traits lower the score from the base and lacking ones raise it,
 * before subject-side multipliers scale the result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Parties;
using Aoiti.Traits;
using AYellowpaper.SerializedCollections;
using UnityEngine;

[CreateAssetMenu(menuName = "GameCore/Abilities/new Discrimination Settings")]
public class DiscriminationSettings : ScriptableObject
{
    [Header("Simlar traits in the same town or regiment increase the probability of conversion")]
    public float baseDiscriminationScore;

    [Header("More a trait is common, more it effects")]
    public AnimationCurve countToScoreMultiplier;

    [Header("discrimination bonus is turned negative for similar traits")]
    public SerializableDictionary<Trait, float> discriminationScoreForTraits;

    [Header("these traits on the subject side multiplies discrimination score")]
    public SerializableDictionary<Trait, float> discriminationScoreMultipliersForSubject;

    public float CalculateDiscriminationScore(IEnumerable<Recruit> theseRecruits, IEnumerable<Recruit> otherRecruits)
    {
        var scores = theseRecruits.Select(x => CalculateDiscriminationScore(x, otherRecruits));
        // With no recruits in the group this returns 0 instead of calling Average on an empty
        // sequence, which would throw.
        if(scores.Any())
            return scores.Average();

        return 0;
    }


    public float CalculateDiscriminationScore(Recruit thisRecruit, IEnumerable<Recruit> otherRecruits)
    {
        // Weighted traits the recruit has count as similar and the remaining keys as dissimilar;
        // traits missing from the weight table are ignored entirely.
        var monitoredSimilarities = thisRecruit.allTraits.Intersect(discriminationScoreForTraits.Keys).ToHashSet();
        var monitoredDissmilarities = discriminationScoreForTraits.Keys.Except(monitoredSimilarities).ToHashSet();

        Dictionary<Trait, int> similarTraitsInTown = new();
        Dictionary<Trait, int> dissimilarTraitsInTown = new();

        //How many relevant traits are there in the town
        foreach(var recruit in otherRecruits)
        {
            foreach(var t in recruit.allTraits)
            {
                if(monitoredSimilarities.Contains(t))
                {
                    similarTraitsInTown[t] = similarTraitsInTown.GetValueOrDefault(t, 0) + 1;
                }
                else if(monitoredDissmilarities.Contains(t))
                {
                    dissimilarTraitsInTown[t] = dissimilarTraitsInTown.GetValueOrDefault(t, 0) + 1;
                }
            }
        }

        // Example: base 1, shared trait A weighted 0.5 held by two others with curve(2)=1.5 gives
        // 0.25; lacked trait B weighted 0.4 held by one other with curve(1)=1 makes 0.65.
        float score = this.baseDiscriminationScore;

        foreach(var pair in similarTraitsInTown)
        {
            float value = countToScoreMultiplier.Evaluate(pair.Value);
            score -= value * discriminationScoreForTraits[pair.Key];
        }

        foreach(var pair in dissimilarTraitsInTown)
        {
            float value = countToScoreMultiplier.Evaluate(pair.Value);
            score += value * discriminationScoreForTraits[pair.Key];
        }


        // Multipliers run last, so they scale the base as well, and several matching traits
        // compound.
        foreach(var pair in discriminationScoreMultipliersForSubject)
        {
            if(thisRecruit.traitManager.Contains(pair.Key))
                score *= pair.Value;
        }

        return score;
    }
}
