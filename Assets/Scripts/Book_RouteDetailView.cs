/*
 * Shows the detail of the route currently selected in the routes view, with one waypoint row per
 * stop plus total earnings, running costs and net earnings. Each frame, Update either refreshes
 * from that selection or clears everything. Rows are cloned from a hidden template when more are
 * needed, and surplus rows are hidden rather than destroyed.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Book_RouteDetailView : MonoBehaviour
{
    public Aoiti.Maps.ChainedTradeRoute tradeRoute;
    public Aoiti.Parties.Recruit merchant;

    public List<Book_RouteDetailWaypointUI> waypointUIs;

    [Header("misc")]
    public Book_RoutesView routesView;
    public GameObject waypointReference;
    public TextMeshProUGUI totalEarningsText, runningCostsText, netEarningsText;

    void Start()
    {
        waypointReference.SetActive(false);
    }

    private void ClearAll()
    {
        foreach (var wui in waypointUIs)
        {
            wui.gameObject.SetActive(false);
        }
        totalEarningsText.text = string.Empty;
        runningCostsText.text = string.Empty;
        netEarningsText.text = string.Empty;
    }

    private void UpdateFor(Aoiti.Maps.ChainedRoute tradeRoute)
    {
        // The row list only ever grows. For example, a route with 5 waypoints shown while 3 rows
        // exist clones 2 more.
        while (waypointUIs.Count < tradeRoute.waypoints.Count)
        {
            var wui = Instantiate(waypointReference, waypointReference.transform.parent);
            waypointUIs.Add(wui.GetComponent<Book_RouteDetailWaypointUI>());
        }
        var index = 0;
        var tradeResults = tradeRoute.tradeResultsLastTurn;
        // The total is rebuilt as net plus running cost, so a net of 40 with a cost of 15 shows
        // 55.
        totalEarningsText.text = (tradeRoute.netEarningsLastUpdate + tradeRoute.runcostLastUpdate).ToString();
        // The format sections are positive, negative and zero. A cost of 15 shows "-15", a cost of
        // -15 shows "+15", and 0 shows "-0".
        runningCostsText.text = tradeRoute.runcostLastUpdate.ToString("-#;+#;-0");
        netEarningsText.text = $"{tradeRoute.netEarningsLastUpdate}";
        for (; index < tradeRoute.waypoints.Count; index++)
        {
            waypointUIs[index].SetFor(tradeRoute, index, tradeResults);
            waypointUIs[index].gameObject.SetActive(true);
        }
        // The index carries on from the waypoint count and hides the leftover rows from a longer
        // route shown earlier.
        for ( ; index < waypointUIs.Count; index++)
        {
            waypointUIs[index].gameObject.SetActive(false);
        }
    }

    void Update()
    {        
        // Both a route and a merchant must be selected, but only the route is used for the
        // display.
        if(routesView.selectedRoute != null && routesView.selectedMerchant != null)
        {
            UpdateFor(routesView.selectedRoute);
        }
        else
        {
            ClearAll();
        }
    }
}
