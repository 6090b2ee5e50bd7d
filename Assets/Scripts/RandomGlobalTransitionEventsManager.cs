/*
 * Applies random trait transitions to recruits at the end of each game turn cycle and reports them
 * as news. One instance keeps itself as the static main and subscribes OnCycleEnd to GameManager's
 * cycle event. For each configured event inside its date window, OnCycleEnd rolls its per-turn
 * chance. TryApplyEvent then shuffles the qualifying towns and regiments in the chosen hemisphere
 * and applies the transition to one random recruit or to every recruit of a candidate. ReportEvent
 * formats the message with the count and town name and sends it to each distinct faction of the
 * affected recruits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.Traits;
using PrivaDex;
using UnityEngine;

public class RandomGlobalTransitionEventsManager : MonoBehaviour
{
    private static RandomGlobalTransitionEventsManager main;
    public List<TraitTransitionWithDate> events;

    private void Start()
    {
        // A second instance destroys itself, so only one subscription to the cycle event exists.
        if (main != null && main != this)
        {
            Destroy(gameObject);
            return;
        }

        main = this;
        // The subscription is made only if GameManager.main already exists when Start runs.
        if (GameManager.main != null)
            GameManager.main.OnGameTurnCycleComplete += OnCycleEnd;
    }

    private void OnDestroy()
    {
        if (main == this) main = null;
        // Unsubscribing stops the cycle event from calling into a destroyed object.
        if (GameManager.main != null)
            GameManager.main.OnGameTurnCycleComplete -= OnCycleEnd;
    }

    private void OnCycleEnd()
    {
        if (events == null || GameManager.main == null || Map.main == null) return;

        foreach (TraitTransitionWithDate e in events)
        {
            if (e == null || !IsDateInRange(e)) continue;
            // The roll is skipped when it is above the chance, so 0.01 fires about once in a
            // hundred cycles and 1 fires every cycle.
            if (UnityEngine.Random.Range(0f, 1f) > e.eventProbabilityPerTurn) continue;

            var list = TryApplyEvent(e, out var town);
            if (list.Count > 0) ReportEvent(e, list, town);
        }
    }

    private List<Recruit> TryApplyEvent(TraitTransitionWithDate e, out Town town)
    {
        town = null;
        // Ensures both trait lists are non-null before TryApply runs.
        EnsureTransitionLists(e);

        var candidates = GetCandidateEntities(e).ToList();
        Shuffle(candidates);
        var affected = new List<Recruit>();

        int attempts = 0;
        foreach (var c in candidates)
        {
            attempts++;
            town = c.town;

            // A whole entity applies to every recruit; otherwise one valid recruit is picked at
            // random.
            var recruits = e.applyToWholeEntity
              ? c.recruits
              : c.recruits.Where(IsValidRecruit).OrderBy(_ => UnityEngine.Random.value).Take(1);

            foreach (var r in recruits)
                if (IsValidRecruit(r) && e.TryApply(r))
                    affected.Add(r);

            if (affected.Count > 0) break;
            // Without tryUntilSuccess only the first shuffled candidate is tried.
            if (!e.tryUntilSuccess) break;

            // The town is cleared after a failed attempt, so the town returned always belongs to
            // the candidate that succeeded, or is null.
            town = null;
            // Example: with a patience of 3 and ten candidates that all fail, only three are
            // tried.
            if (attempts >= e.tryUntilSuccessPatience) break;
        }

        return affected;
    }
    private IEnumerable<CandidateEntity> GetCandidateEntities(TraitTransitionWithDate e)
    {
        // Either includes both towns and regiments; the sequence is lazy and yields only entities
        // with at least one living recruit.
        bool includeTowns = e.RandomEntityType == TraitTransitionWithDate.EntityType.Town || e.RandomEntityType == TraitTransitionWithDate.EntityType.Either;
        bool includeRegiments = e.RandomEntityType == TraitTransitionWithDate.EntityType.Regiment || e.RandomEntityType == TraitTransitionWithDate.EntityType.Either;

        if (includeTowns)
            foreach (var town in Town.allTowns.Values)
            {
                if (town == null || !town.gameObject.activeInHierarchy || !IsInSelectedHemisphere(town.locatedCell, e)) continue;
                var recs = town.allRecruits.Where(IsValidRecruit).ToArray();
                if (recs.Length > 0) yield return new CandidateEntity(town, recs);
            }

        if (includeRegiments)
            foreach (var reg in Regiment.IterateAllRegiments())
            {
                if (reg == null || reg.IsDestroyed() || !IsInSelectedHemisphere(reg.locatedCell, e)) continue;
                var recs = reg.recruits.Where(IsValidRecruit).ToArray();
                // Regiments have no town, so their events report an empty location name.
                if (recs.Length > 0) yield return new CandidateEntity(null, recs);
            }
    }

    private bool IsValidRecruit(Recruit recruit)
    {
        return recruit != null && !recruit.died;
    }

    private bool IsInSelectedHemisphere(Vector3Int cell, TraitTransitionWithDate e)
    {
        if (e.ignoreHemisphere) return true;
        int boundary = Map.main.hemisphereSeparatingLongitude;
        // Cells exactly on the boundary belong to neither hemisphere, and any selection other than
        // Eastern means x below the boundary.
        return e.hemisphere == HemisphereSelection.Eastern ? cell.x > boundary : cell.x < boundary;
    }
    private bool IsDateInRange(TraitTransitionWithDate e)
    {
        if (!e.useDateWindow) return true;
        var d = DateToTurnIndex(GameManager.main.date);
        return d >= DateToTurnIndex(e.StartDate) && d <= DateToTurnIndex(e.EndDate);
    }

    /// <summary>
    /// Each year spans four indices, so year 3 with season value 2 gives 14; the window check above
    /// includes both ends.
    /// </summary>
    private int DateToTurnIndex(GameManager.Date date)
    {
        return date.year * 4 + (int)date.season;
    }
    private void ReportEvent(TraitTransitionWithDate e, List<Recruit> recruits, Town town)
    {
        string locationName = town != null ? town.name : "";
        string message = FormatEventText(e.eventMessage, recruits.Count, locationName);
        // An empty message suppresses the whole report, including the title.
        if (string.IsNullOrWhiteSpace(message)) return;

        string title = FormatEventText(e.newsTitle, recruits.Count, locationName);
        var factions = recruits.Select(recruit => recruit.faction).Where(faction => faction != null).Distinct().ToArray();
        if (factions.Length == 0) return;

        Aoiti.UI.EventReporter.ReportMessage(e.eventColor, factions, message, false, false, title, e.eventSpriteName != "" ? e.eventSpriteName : null);
    }

    private string FormatEventText(SmartString smartString, int affectedCount, string locationName)
    {
        if (smartString == null) return string.Empty;
        // Rebuilds the string from its format, with the affected count as argument 0 and the
        // location name as argument 1.
        return new SmartString(false, smartString.GetFormat(),
            new object[] { affectedCount, locationName },
            smartString.ProprietorLibrary, false).ToString(false);
    }

    private void EnsureTransitionLists(Aoiti.Traits.TraitTransition transition)
    {
        transition.traitsToRemoveOnSuccess ??= new List<Aoiti.Traits.Trait>();
        transition.traitsToAddOnSuccess ??= new List<Aoiti.Traits.Trait>();
    }

    /// <summary>
    /// Fisher–Yates shuffle: the int Range excludes its maximum, so j runs from i to Count - 1, and
    /// the last slot needs no swap.
    /// </summary>
    private void Shuffle<T>(IList<T> list)
    {
        for (int i = 0; i < list.Count - 1; i++)
        {
            int j = UnityEngine.Random.Range(i, list.Count);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
    [System.Serializable]
    public class TraitTransitionWithDate : Aoiti.Traits.TraitTransition
    {
        [Range(0f, 1f)]
        public float eventProbabilityPerTurn = 0.01f;

        public bool useDateWindow;
        public GameManager.Date StartDate;
        public GameManager.Date EndDate;

        public EntityType RandomEntityType;
        public bool ignoreHemisphere;
        public HemisphereSelection hemisphere;
        public bool tryUntilSuccess;
        /// <summary>
        /// A patience of at least 1 lets a tryUntilSuccess event try at least one candidate.
        /// </summary>
        [Min(1)]
        public int tryUntilSuccessPatience = 10;
        public bool applyToWholeEntity;
        public SmartString eventMessage;
        public SmartString newsTitle;
        public string eventSpriteName;
        public Color eventColor = Color.white;

        [System.Serializable]
        public enum EntityType
        {
            Town,
            Regiment,
            Either
        }
    }

    /// <summary>
    /// Town is null for regiment candidates; recruits is the snapshot of valid recruits taken when
    /// the candidate was listed.
    /// </summary>
    private struct CandidateEntity
    {
        public Town town;
        public IReadOnlyList<Recruit> recruits;

        public CandidateEntity(Town town, IReadOnlyList<Recruit> recruits)
        {
            this.town = town;
            this.recruits = recruits;
        }
    }
}
