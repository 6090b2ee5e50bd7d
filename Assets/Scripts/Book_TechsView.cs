/*
 * Rebuilds the list of techs the local player can research in every LateUpdate. The pool of entry
 * UIs is cleared, and the faction's tech tree fills a reused node list with the available techs.
 * Each node then gets a pooled entry, set up with the player's current book and artwork counts.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Maps;
using Aoiti.Techs;

using Aoiti.Factions;
using Aoiti;

public class Book_TechsView : MonoBehaviour
{
    [SerializeField]
    private Book_TechUI referenceTechUI;
    [SerializeField]
    private goPool<Book_TechUI> techUIPool;

    private void Start()
    {
        // The reference entry is the pool's template and is hidden so only pooled copies show.
        techUIPool = new goPool<Book_TechUI>(referenceTechUI.gameObject, 10);
        referenceTechUI.gameObject.SetActive(false);
    }

    List<TechNode> techNodeList = new List<TechNode>();

    public void UpdateForFaction(Faction faction)
    {
        techUIPool.Clear();
        var bookCount = faction.warehouse[GameManager.main.All.bookType];
        var artworkCount = faction.warehouse[GameManager.main.All.artworkType];
        faction.techtree.GetAvailableTechs(faction.discoveredTechs, ref techNodeList);
        foreach (var techNode in techNodeList)
        {
            techUIPool.Get().SetUpForTech(techNode, bookCount, artworkCount);
        }
        techUIPool.SetAllActiveAndInactive();
    }

    private void LateUpdate()
    {
        UpdateForFaction(GameManager.main.localPlayer);
    }
}
