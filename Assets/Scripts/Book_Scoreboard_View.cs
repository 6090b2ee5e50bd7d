/*
 * Rebuilds the scoreboard every frame. It collects the score of each negotiable faction, finds the
 * highest score, and fills one pooled row per faction. The pool is created in Start with capacity
 * for all factions, and the template row is then hidden.
 */
using Aoiti;
using Aoiti.Factions;
using CoreExtentions;
using JetBrains.Annotations;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Book_Scoreboard_View : MonoBehaviour
{
    [SerializeField] private Book_Scoreboard_UI referenceUIitem = default;

    private goPool<Book_Scoreboard_UI> scoreUIPool;

    [SerializeField] private bool sortByScore;

    private Dictionary<Faction, int> scores = new Dictionary<Faction, int>();

    void Start()
    {
        scoreUIPool = new goPool<Book_Scoreboard_UI>(referenceUIitem.gameObject, GameManager.main.allFactions.Count);
        referenceUIitem.gameObject.SetActive(false);
    }

    void Update()
    {
        UpdateScores();
    }

    private void UpdateScores()
    {
        scoreUIPool.Clear();
        // The dictionary is rebuilt from scratch each frame, so a faction that stops being
        // negotiable drops out.
        scores.Clear();

        foreach (var faction in GameManager.main.allFactions)
        {
            if (faction.isNegotiable)
            {
                scores[faction] = faction.score;
            }
        }

        // Returns early when there are no negotiable factions, because Max throws on an empty
        // sequence. In that case the pool is not re-activated.
        if (scores.Count == 0) { return; }
        var maxScore = scores.Values.Max();
        // sortByScore orders from lowest to highest score. Otherwise factions are ordered by noun
        // in descending order, from Z to A.
        var data = sortByScore ? scores.ToList().OrderBy(x => x.Value) :
                                 scores.ToList().OrderByDescending(x => x.Key.naming.noun);
        foreach(var pair in data)
        {
            scoreUIPool.Get().Set(pair.Key, pair.Value, maxScore);
        }

        scoreUIPool.SetAllActiveAndInactive();
    }
}
