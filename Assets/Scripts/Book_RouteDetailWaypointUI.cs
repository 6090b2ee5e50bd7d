/*
 * Fills one waypoint row of the route detail. The town name is prefixed with a start, step or end
 * sprite tinted by the diplomatic relation between the town's owner and the merchant's faction.
 * The row also shows the owner flag, capital marker and trade-rights icon. When tradeResults holds
 * an entry for the town, the row shows what was bought and sold there, with prices, sale tax and a
 * net-earnings line. Otherwise the price fields are emptied and only the waypoint's configured
 * resource is offered as a purchase. SetSoughtImage picks the sought icon and cycles through the
 * demands at capitals.
 */
using Aoiti.Diplomacy;
using Aoiti.Industry;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_RouteDetailWaypointUI : MonoBehaviour
{
    public TextMeshProUGUI townName;
    public Image townOwnerImage;
    public Image soldImage;
    public TextMeshProUGUI sellPriceText;
    public Image soughtImage;
    public Image boughtImage;
    public TextMeshProUGUI buyPriceText;
    public TextMeshProUGUI saleTaxText;
    public Image animatedTransportedImage;
    public Image backgroundImage;
    public Image isCapital;
    public Image isDemandedSign;
    public Image isAlreadyProduced;
    public TextMeshProUGUI netEarningsText;
    public Image noExportSign;

    public SerializableDictionary<TradeRelation, Image> relationToImage;
    public SerializableDictionary<DiplomaticRelation, Color> relationToColor;

    /// <summary>
    /// Enables only the image keyed by the given relation. A relation with no entry leaves every
    /// image off.
    /// </summary>
    private void SetTradeRights(TradeRelation tradeRelation)
    {
        foreach (var kvp in this.relationToImage)
        {
            kvp.Value.enabled = kvp.Key == tradeRelation;
        }
    }

    public void SetFor(Aoiti.Maps.ChainedRoute route, int index, System.Collections.Generic.IDictionary<Aoiti.Maps.Town, Aoiti.Maps.ChainedRoute.RouteStepResult> tradeResults)
    {
        var town = route.waypoints[index].town;
        Color relationColor = new Color();
        // If the owner faction has no relation entry for the merchant's faction, the row falls
        // back to Regulated trade rights and the Neutral colour.
        if (town.ownerFaction.relations.TryGetValue(route.merchant.faction, out var relation))
        {
            relationColor = relationToColor[relation.diplomatic];
            SetTradeRights(relation.trade);
        }
        else
        {
            SetTradeRights(TradeRelation.Regulated);
            relationColor = relationToColor[DiplomaticRelation.Neutral];
        }
        // The first stop gets the start sprite, the last stop gets the end sprite and the others
        // get the step sprite. A single-stop route takes the start branch. The tint is written as
        // hex RGB with no alpha.
        townName.text = 
            index == 0                          ? "<sprite name=\"routeStartVertical\" color=#" + ColorUtility.ToHtmlStringRGB(relationColor) + ">      " + town.name :
            index == route.waypoints.Count - 1  ? "<sprite name=\"routeEndVertical\" color=#" + ColorUtility.ToHtmlStringRGB(relationColor) + ">      " + town.name :
                                                  "<sprite name=\"routeStepVertical\" color=#" + ColorUtility.ToHtmlStringRGB(relationColor) + ">      " + town.name;
        townOwnerImage.sprite = town.ownerFaction.UI_FlagSprite;
        isCapital.enabled = town.isCapital;
        // Only rows at even indices show a background, which gives alternating shading.
        backgroundImage.enabled = index % 2 == 0;

        if (tradeResults.TryGetValue(town, out var result))
        {
            // The first stop has no earlier stop to carry goods from, so its net-earnings text is
            // blank.
            if (index > 0)
            {
                //go over previous and find the last one of them that is not null bought (so we know the previous' previous for sold and buy price..)
                int lastNotNull = index - 1;
                Aoiti.Maps.ChainedRoute.RouteStepResult noNullBought;
                // Walks backwards from the previous stop until it finds a result with a non-null
                // bought resource or has passed stop 0. For example, at index 3, if stop 2 bought
                // nothing and stop 1 bought something, stop 1's buy price is used. If nothing is
                // found, whatever the last lookup produced is used.
                do
                {
                    var noNullBof = route.waypoints[lastNotNull].town;
                    tradeResults.TryGetValue(noNullBof, out noNullBought);
                    lastNotNull--;
                } while (noNullBought.bought == null && lastNotNull >= 0); //is null when before current route owner had traded there
                // The final figure is the sell price minus the sale tax minus that earlier buy
                // price. For example, 30 - 5 - 10 = 15.
                netEarningsText.text = $"{result.sellPrice} {-result.saleTax:+#;-#;-0} {-noNullBought.buyPrice::+#;-#;-0}\n= {result.sellPrice - result.saleTax - noNullBought.buyPrice}";
            }
            else
            {
                netEarningsText.text = "";
            }
            // A sought resource can only be shown from the second stop onward, because the first
            // stop receives no sale.
            SetSoughtImage(town, result.sought, index > 0);
              
            if(result.bought != null)
            {
                boughtImage.sprite = result.bought.sprite;
                boughtImage.gameObject.SetActive(true);
                buyPriceText.text = result.buyPrice.ToString();
                noExportSign.enabled = false;
                animatedTransportedImage.sprite = result.bought.sprite;
                animatedTransportedImage.gameObject.SetActive(true);
            }
            else
            {
                // canBuy is false only at the last stop. At any other stop where nothing was
                // bought, the no-export sign is shown along with the waypoint's configured
                // resource icon.
                bool canBuy = route.waypoints.Count - 1 != index;
                var resource = route.waypoints[index].resource;
                if (resource)
                {
                    boughtImage.sprite = resource.sprite;
                    boughtImage.gameObject.SetActive(canBuy);
                }
                else
                {
                    boughtImage.gameObject.SetActive(false);
                }
                noExportSign.enabled = canBuy;
                animatedTransportedImage.gameObject.SetActive(false);
                buyPriceText.text = "";
            }
            if (result.sold != null)
            {
                soldImage.sprite = result.sold.sprite;
                soldImage.gameObject.SetActive(true);
                sellPriceText.text = result.sellPrice.ToString();
                // Uses the same format as the running cost, so a tax of 5 shows "-5".
                saleTaxText.text = result.saleTax.ToString("-#;+#;-0");
                isAlreadyProduced.enabled = result.alreadyProduced;
                isDemandedSign.enabled = result.demanded;
            }
            else
            {
                soldImage.gameObject.SetActive(false);
                sellPriceText.text = "";
                saleTaxText.text = "";
                isAlreadyProduced.enabled = false;
                isDemandedSign.enabled = false;
            }
        }
        else
        {
            // There is no result for this town, so the sale, price and earnings fields are
            // cleared. The configured resource is still offered at every stop except the last.
            animatedTransportedImage.gameObject.SetActive(false);
            soldImage.gameObject.SetActive(false);
            isAlreadyProduced.enabled = false;
            isDemandedSign.enabled = false;
            SetSoughtImage(town, null, index > 0);
            sellPriceText.text = "";
            saleTaxText.text = "";
            buyPriceText.text = "";
            netEarningsText.text = "";
            bool canBuy = route.waypoints.Count - 1 != index;
            noExportSign.enabled = route.waypoints.Count - 1 != index;
            if (route.waypoints[index].resource)
            {
                boughtImage.sprite = route.waypoints[index].resource.sprite;
                boughtImage.gameObject.SetActive(canBuy);
            }
            else
            {
                boughtImage.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Hides the icon at the first stop. At a capital, it cycles through the owner faction's
    /// demands. Anywhere else, it shows the given sought resource or hides the icon when there is
    /// none.
    /// </summary>
    private void SetSoughtImage(Aoiti.Maps.Town town, ResourceType sought, bool canReceiveSale)
    {
        if(!canReceiveSale)
        {
            soughtImage.enabled = false;
        }
        else if (town != null && town.isCapital)
        {
            // Demands with a negative value count as sought, and null keys are skipped. A null
            // owner or a null demand collection yields null, which hides the icon.
            var soughtResources = town.ownerFaction?.tradeOffersDemands?.Where(x => x.Key != null && x.Value < 0).Select(x => x.Key).ToList();
            if(soughtResources != null && soughtResources.Count > 0)
            {
                // The index is frac(time / n) * n, which shows each entry for one second in turn.
                // For example, with n = 3 and time 7.5: 7.5 / 3 = 2.5, the fraction is 0.5, and
                // 0.5 * 3 = 1.5, giving index 1.
                soughtImage.sprite = soughtResources[(int)(Time.time / soughtResources.Count % 1 * soughtResources.Count)].sprite;
                soughtImage.enabled = true;
            }
            else
            {
                soughtImage.enabled = false;
            }

        }
        else if (sought)
        {
            soughtImage.sprite = sought.sprite;
            soughtImage.enabled = true;
        }
        else
        {
            soughtImage.enabled = false;
        }
    }
}
