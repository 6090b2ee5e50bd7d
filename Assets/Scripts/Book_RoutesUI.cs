/*
 * One row in the routes list for a merchant and its route. It shows the merchant's portrait, the
 * faction flag, the town names joined by a step sprite, a selection highlight, and markers for the
 * quack trait and smuggling. Clicking writes the merchant and route into the view's selection, and
 * the route detail view reads that selection each frame.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using CoreExtentions;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_RoutesUI : MonoBehaviour
{
    public Book_RoutesView associatedRoutesView;
    public Recruit merchant;
    public ChainedRoute route;
    public TextMeshProUGUI townsText;
    public Image recruitImage;
    public Image recruitFlagImage;
    public Button routeButton;
    public Image SelectionGraphic;
    public Image isQuackImage;
    public Image isSmugglingImage;

    public void SetFor(Recruit merchant, ChainedTradeRoute route)
    {
        this.merchant = merchant;
        this.route = route;
        recruitImage.sprite = merchant.type.sprite;
        routeButton.interactable = true;
        recruitFlagImage.sprite = merchant.faction.UI_FlagSprite;
        var goods = " <sprite name=routeStep> ";
        var townsString = string.Join(goods, route.waypoints?.Select(x => x.town?.name));
        townsText.text = townsString;
        // Sizes the text rect to the preferred size of the whole joined string and resets its
        // position, so the rect matches the new chain of towns.
        townsText.rectTransform.sizeDelta = townsText.GetPreferredValues(townsString);
        townsText.rectTransform.anchoredPosition = Vector3.zero;
        // The highlight compares the merchant only, not the route.
        SelectionGraphic.enabled = associatedRoutesView.selectedMerchant == merchant;
        isQuackImage.enabled = merchant.HasTrait(GameManager.main.tradeManager.QuackTrait);
        isSmugglingImage.enabled = route.isSmuggling;
    }

    public void OnSelection()
    {
        associatedRoutesView.selectedMerchant = merchant;
        associatedRoutesView.selectedRoute = route;
    }

}
