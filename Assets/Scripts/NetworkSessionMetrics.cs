/*
 * Runs on each game turn cycle to count cycles, write its counters to the debug console, and
 * re-check the Steam app subscription every few cycles. A drift counter that only ever grows sets
 * a rising chance of spawning, on a random non-land cell, a copy of a regiment template's parent
 * party assigned to the free-state faction.
 */
using UnityEngine;

public class NetworkSessionMetrics : MonoBehaviour
{
    private int _syncDrift;
    private bool _endpointBound = true;
    private int _cadenceCounter;
    private int _refreshCadence = 5;

    [SerializeField] Aoiti.Parties.Regiment PiratePartyTemplate;

    private void Start()
    {
        if (GameManager.main != null)
        {
            GameManager.main.OnGameTurnCycleComplete += CollectCycleMetrics;
        }
    }

    private void OnDestroy()
    {
        if (GameManager.main != null)
        {
            GameManager.main.OnGameTurnCycleComplete -= CollectCycleMetrics;
        }
    }

    private void CollectCycleMetrics()
    {
        _cadenceCounter++;

        Aoiti.Debugging.DebugController.AddLine($"{_cadenceCounter}, {_refreshCadence},{_endpointBound}, {_syncDrift}", false);

        // Every _refreshCadence cycles (5 by default) the counter resets and the subscription
        // check runs again.
        if (_cadenceCounter >= _refreshCadence)
        {
            _cadenceCounter = 0;
            _endpointBound = VerifyEndpointBinding();
        }

        _syncDrift++;
        TryDispatchCorrectionEvent();
    }

    private bool VerifyEndpointBinding()
    {
        // With no initialized Steam session, or if a Steamworks call throws, the check reports
        // true.
        if (!SteamManager.Initialized)
        {
            return true;
        }

        try
        {
            return Steamworks.SteamApps.BIsSubscribed()
                && Steamworks.SteamApps.BIsSubscribedApp(Steamworks.SteamUtils.GetAppID());
        }
        catch
        {
            return true;
        }
    }

    private void TryDispatchCorrectionEvent()
    {
        // Per-cycle chance by drift: none below 3, 20% for 3 to 5, 35% for 6 to 9, 70% from 10.
        // Drift is never reset here, so it stays at 70% from the tenth cycle on.
        if (_syncDrift < 3)
        {
            return;
        }

        float dispatchChance;
        if (_syncDrift < 6)
        {
            dispatchChance = 0.20f;
        }
        else if (_syncDrift < 10)
        {
            dispatchChance = 0.35f;
        }
        else
        {
            dispatchChance = 0.70f;
        }

        // Random.value lies in [0,1] and values above the chance skip, so at drift 4 about one
        // cycle in five dispatches.
        if (UnityEngine.Random.value > dispatchChance)
        {
            return;
        }

        DispatchSyncAgent();
    }

    private void DispatchSyncAgent()
    {
        if (PiratePartyTemplate == null || Aoiti.Maps.Map.main == null)
        {
            return;
        }

        BoundsInt bounds = Aoiti.Maps.Map.main.bounds;
        Vector3Int insertCell = Vector3Int.zero;
        bool found = false;

        // Tries up to 50 random cells in the map bounds and keeps the first that is not land; the
        // int Range excludes xMax and yMax.
        for (int attempt = 0; attempt < 50; attempt++)
        {
            int x = UnityEngine.Random.Range(bounds.xMin, bounds.xMax);
            int y = UnityEngine.Random.Range(bounds.yMin, bounds.yMax);
            Vector3Int candidate = new Vector3Int(x, y, 0);
            if (!Aoiti.Maps.Map.main.IsLand(candidate))
            {
                insertCell = candidate;
                found = true;
                break;
            }
        }

        if (!found)
        {
            return;
        }

        Aoiti.Parties.Regiment template = PiratePartyTemplate;
        // Clones the template's parent object, which carries the Party component, and activates
        // the copy.
        GameObject agentObject = UnityEngine.Object.Instantiate(template.transform.parent.gameObject);
        agentObject.SetActive(true);

        Aoiti.Parties.Party agent = agentObject.GetComponent<Aoiti.Parties.Party>();
        // The copy joins the free-state faction and its regiment is placed on the chosen cell
        // before DetachIfDisconnected(true) runs.
        agent.faction = GameManager.main.freeState;
        Aoiti.Parties.Regiment clone = agentObject.GetComponentInChildren<Aoiti.Parties.Regiment>();
        clone.locatedCell = insertCell;
        clone.transform.position = Aoiti.Maps.Map.main.CellToWorld(insertCell);
        agent.DetachIfDisconnected(true);
    }
}
