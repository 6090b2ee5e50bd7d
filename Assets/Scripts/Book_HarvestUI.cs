/*
 * Fills one row of a resource harvest table for a single resource type: site count, harvested
 * amount, transport capacity, trade balance and final yield. One Set overload reads parallel
 * per-resource dictionaries, and the other reads a town's ResourceBalance entries. Any label left
 * unassigned is skipped. Transport and yield turn warning red when transport capacity falls below
 * the harvest.
 */
using System.Collections.Generic;
using Aoiti.Industry;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_HarvestUI : MonoBehaviour
{
    public Image harvestImage;
    public TextMeshProUGUI transportCapLabel;
    public TextMeshProUGUI harvestCapLabel;
    public TextMeshProUGUI extractionSiteCountLabel;
    public TextMeshProUGUI tradeBalanceLabel;
    public TextMeshProUGUI final_YieldLabel;
    public ResourceType resourceType;
    public void Set(ResourceType res,
        Dictionary<ResourceType, int> final_yields,
        Dictionary<ResourceType, int> harvestCaps,
        Dictionary<ResourceType, int> transferCaps,
        Dictionary<ResourceType, int> tradeBalances,
        Dictionary<ResourceType, int> extractionSiteCounts)
    {
        // In this overload every dictionary except tradeBalances is indexed directly and must
        // contain res, or the lookup throws. tradeBalances falls back to 0.
        resourceType = res;
        harvestImage.sprite = res.sprite;
        // Activates the image's parent so the row becomes visible once it is filled.
        harvestImage.transform.parent.gameObject.SetActive(true);
        if (extractionSiteCountLabel)
        {
            extractionSiteCountLabel.text = $"{extractionSiteCounts[res]}";
        }
        if (harvestCapLabel)
        {
            harvestCapLabel.text = $"{harvestCaps[res]}";
        }
        if (transportCapLabel)
        {
            transportCapLabel.text = $"{transferCaps[res]}";
            // For example, a capacity of 4 against a harvest of 6 shows red, while 6 against 6
            // stays black.
            transportCapLabel.color = transferCaps[res] < harvestCaps[res] ? MoreColors.warningRed : Color.black;
        }
        if (tradeBalanceLabel)
        {
            var tradebalance = tradeBalances.GetValueOrDefault(res, 0);
            // Format sections are positive, negative and zero: 5 prints "+5", -3 prints "-3" and 0
            // prints "-0". A zero balance is also dimmed to 30% alpha.
            tradeBalanceLabel.text = tradebalance.ToString("+#;-#;-0");
            tradeBalanceLabel.alpha = tradebalance == 0 ? .3f : 1;
        }
        if (final_YieldLabel)
        {
            final_YieldLabel.text = $"{final_yields[res]}";
            final_YieldLabel.color = transferCaps[res] < harvestCaps[res] ? MoreColors.warningRed : Color.black;
        }
    }
    public void Set(ResourceType res,
        Dictionary<ResourceType, Aoiti.Maps.Town.ResourceBalance> harvests,
        Aoiti.Maps.Town town)
    {
        resourceType = res;
        harvests.TryGetValue(res, out var harvest);
        harvestImage.sprite = res.sprite;
        harvestImage.transform.parent.gameObject.SetActive(true);
        if (extractionSiteCountLabel)
        {
            extractionSiteCountLabel.text = $"{harvest.resourceSites}";
        }
        if (harvestCapLabel)
        {
            harvestCapLabel.text = $"{harvest.harvested}";
        }
        if (transportCapLabel)
        {
            transportCapLabel.text = $"{harvest.transportCapacity}";
            transportCapLabel.color = harvest.transportCapacity < harvest.harvested ? MoreColors.warningRed : Color.black;
        }
        if (tradeBalanceLabel)
        {
            var tradebalance = harvest.tradebalance;
            tradeBalanceLabel.text = tradebalance.ToString("+#;-#;-0");
            tradeBalanceLabel.alpha = tradebalance == 0 ? .3f : 1;
        }
        if (final_YieldLabel)
        {
            // Here the final yield shown is the amount actually transported.
            final_YieldLabel.text = $"{harvest.transported}";
            final_YieldLabel.color = harvest.transportCapacity < harvest.harvested ? MoreColors.warningRed : Color.black;
        }
    }
}
