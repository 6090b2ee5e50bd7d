/*
 * Keeps a row of faction toggles in step with the factions tradable through the UI, and tracks the
 * selected one. Each frame, Update clones the hidden reference row until there are enough rows. It
 * then rebinds the rows to factions in list order and destroys surplus rows from the end.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Book_FactionScrollView : MonoBehaviour
{
    [SerializeField] GameObject reference;
    [SerializeField] List<Book_FactionSelectionUI> factionToggles = new List<Book_FactionSelectionUI>();
    public Aoiti.Factions.Faction selected;
    private void Start()
    {
        reference.SetActive(false);
    }

    private void OnEnable()
    {
        foreach(var fac in factionToggles)
        {
            // On enable, only the local player's toggle is switched on, and the selection resets
            // to the local player.
            fac.toggle.isOn = fac.faction == GameManager.main.localPlayer;
        }
        selected = GameManager.main?.localPlayer;
    }
    void UpdateFactions()
    {
        var factions = GameManager.main.allFactions.Where(x => x.IsTradableThroughUI).ToList();
        while (factions.Count > factionToggles.Count)
        {
            var newFaction = Instantiate(reference, reference.transform.parent);
            factionToggles.Add(newFaction.GetComponent<Book_FactionSelectionUI>());
            newFaction.SetActive(true);
        }

        for (int i = 0; i < factions.Count; i++)
        {
            factionToggles[i].SetFor(factions[i]);
            // If several toggles are on, the last one in list order wins. If none is on, selected
            // keeps its previous value.
            if (factionToggles[i].IsOn) selected = factionToggles[i].faction;
        }
        while (factions.Count < factionToggles.Count)
        {
            Destroy(factionToggles.Last().gameObject);
            factionToggles.RemoveAt(factionToggles.Count - 1);
        }
    }
    private void Update()
    {
        UpdateFactions();
    }
}
