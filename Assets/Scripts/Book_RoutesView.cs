/*
 * Shows a faction's merchant trade routes as a pool of UI rows, which Update rebuilds for the
 * local player every frame. UpdateForFaction gathers living merchants, adds rows by cloning a
 * hidden template, fills the rows in order and hides the rest. Update first clears the selection
 * when no active row shows the selected route.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_RoutesView : MonoBehaviour
{
    [Header("Selected merchant and route")]
    public Recruit selectedMerchant;
    public ChainedRoute selectedRoute;
    public bool includePassingTradeRoutesPassingCapital = false;    //passing capital, not going there
    public bool includePassingTradeRoutesPassingTowns = true;

    [Header("misc")]
    public GameObject reference;
    public List<Book_RoutesUI> routeUIs;
    
    void Start()
    {
        // The template stays hidden, and only its clones appear as rows.
        reference.SetActive(false);
    }

    public void UpdateForFaction(Aoiti.Factions.Faction faction)
    {
        var merchants = GameManager.main.tradeManager.MerchantToChainedRoute.Keys.Where(x => (x != null && !x.died) && x.faction == faction);
        if(includePassingTradeRoutesPassingCapital)
        {
            if(faction?.CapitalTown != null)
                merchants = merchants.Union(faction.CapitalTown.chainedTradeRouteMerchants.Where(x => x != null && !x.died)); 
        }
        // Union drops duplicates, so a merchant found in several sources gets only one row.
        if(includePassingTradeRoutesPassingTowns)
        {
            merchants = merchants.Union(faction.towns.SelectMany(t => t.chainedTradeRouteMerchants.Where(x => x != null && !x.died)));
        }

        var multiRoutes = merchants.Where(x => x != null);
        int routeCount = multiRoutes.Count();
        while (routeUIs.Count < routeCount)
        {
            var route = Instantiate(reference, reference.transform.parent);
            routeUIs.Add(route.GetComponent<Book_RoutesUI>());
        }
        var routeIndex = 0;
        // Ordering by a bool descending puts the faction's own merchants before merchants only
        // passing through.
        foreach(var merchant in multiRoutes.OrderByDescending(m => m.faction == faction))
        {
            var go = routeUIs[routeIndex++];
            // A merchant taken from a town list may have no entry here, which gives a null route.
            var route = GameManager.main.tradeManager.MerchantToChainedRoute.GetValueOrDefault(merchant, null);
            go.SetFor(merchant, route);
            go.gameObject.SetActive(true);
        }
        // The pool never shrinks, so surplus rows are only deactivated.
        for (int i = routeIndex; i < routeUIs.Count; i++)
        {
            routeUIs[i].gameObject.SetActive(false);
        }
    }

    void Update()
    {
        // This check sees the rows from the previous frame, because the rebuild runs after it.
        if(!routeUIs.Any(rui => rui.route == selectedRoute && rui.gameObject.activeSelf))
        {
            selectedRoute = null;
            selectedMerchant = null;
        }

        UpdateForFaction(GameManager.main.localPlayer);
    }
}
