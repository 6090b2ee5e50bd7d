/*
 * Builds one trade row per resource type from a template at startup. Each row's counter writes
 * into tradeOffersDemands of the faction chosen in factionSelector, or of the local player when
 * there is no selector. Each frame, the shown faction's stored counter, stock and market price are
 * pushed back into every row. Counters can only be changed while the shown faction is the local
 * player.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Industry;
using Aoiti.Factions;

public class Book_TradeSellBuyView : MonoBehaviour
{
    public Book_TradeSellBuyUI reference;
    public List<Book_TradeSellBuyUI> resourceUIs;
    public Book_FactionScrollView factionSelector;

    private void Start()
    {

        foreach (ResourceType r in GameManager.main.All.ResourceTypes)
        {
            var go = Instantiate(reference.gameObject, reference.transform.parent);
            Book_TradeSellBuyUI rui = go.GetComponent<Book_TradeSellBuyUI>();
            rui.SetFor(r);

            resourceUIs.Add(go.GetComponent<Book_TradeSellBuyUI>());


            if (factionSelector != null)
            {
                // The lambda reads factionSelector.selected when the counter changes, so each edit
                // goes to whichever faction is selected at that moment.
                rui.counterToggle.onCounterChanged.AddListener(x => factionSelector.selected.tradeOffersDemands[rui.resourceType] = x);
            }
            else
            {
                rui.counterToggle.onCounterChanged.AddListener(x => GameManager.main.localPlayer.tradeOffersDemands[rui.resourceType] = x);
            }
        }
        // The template is hidden only after the loop, so the clones made from it start active.
        reference.gameObject.SetActive(false);
    }

    private void Update()
    {
        if (factionSelector != null)
        {
            UpdateForFaction(factionSelector.selected);
        }
        else
        {
            UpdateForFaction(GameManager.main.localPlayer);
        }
    }

    void UpdateForFaction (Faction faction)
    {
        if (faction == null)
        {
            return;
        }
        foreach (Book_TradeSellBuyUI rui in resourceUIs)
        {
            // A resource missing from the warehouse leaves available at 0.
            faction.warehouse.TryGetValue(rui.resourceType, out int available);

            rui.counterToggle.Counter = faction.tradeOffersDemands[rui.resourceType];
            rui.counterToggle.UpdateCounter();
            rui.counterToggle.interactable = GameManager.main.localPlayer == faction;
            // The counter range is -1..1 with stock on hand, -1..0 with none, and -1..-1 if the
            // stock is negative.
            rui.counterToggle.Boundaries = new Vector2Int(-1, Math.Sign(available));
            // Stock figures are shown only for the local player's own faction.
            rui.availableText.text = GameManager.main.localPlayer == faction ? $"{available}" : "";
            rui.availableText.alpha = available == 0 ? 0f : 1f; 
            // The price is quoted between the local player and the shown faction.
            rui.priceText.text = GameManager.main.market.GetCurrentPriceFor(rui.resourceType, GameManager.main.localPlayer, faction, out _, false).ToString();
        }
    }
}
