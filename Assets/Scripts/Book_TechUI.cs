/*
 * Shows one researchable tech with its book and artwork costs, lets the local player pay for it,
 * and tracks which tech entry the pointer is over. A static hovered node is shared by all entries:
 * pointer events set or clear it. Each SetUpForTech call turns the highlight on only when that
 * node matches, so the highlight follows the pointer on the next refresh.
 */
using UnityEngine;
using UnityEngine.UI;
using Aoiti.Techs;
using TMPro;
using UnityEngine.EventSystems;
using PrivaDex;

using Aoiti.Industry;

public class Book_TechUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerMoveHandler
{
    [SerializeField]
    private Button researchButton;
    [SerializeField]
    private TextMeshProUGUI bookCostText;
    [SerializeField]
    private TextMeshProUGUI artworkCostText;
    [SerializeField]
    private TextMeshProUGUI techTitle;
    [SerializeField]
    private TextMeshProUGUI techInfo;
    [SerializeField]
    private Image techCategoryImage;

    [SerializeField]
    private Image highlight;

    /// <summary>
    /// Tech node under the pointer, shared by every entry; null when none is hovered.
    /// </summary>
    public static TechNode selectedUI;

    private TechNode techNode;

    [SerializeField]
    private SerializableDictionary<Tech.TechCategory, Sprite> techCategoryToSprite;

    public void SetUpForTech(TechNode techNode, int bookCount, int artworkCount)
    {
        var tech = techNode.tech;
        this.techNode = techNode;
        // The seed picks a fixed synonym per game, e.g. seed 7 with three synonyms shows synonym
        // 1.
        techTitle.text = tech.synonyms[(GameManager.main.seed % tech.synonyms.Length)].SKTranslateFromString();
        techInfo.text = tech.definition.SKTranslateFromString();
        techCategoryImage.sprite = techCategoryToSprite[tech.category];
        bookCostText.text = techNode.bookCost.ToString();
        artworkCostText.text = techNode.artworkCost.ToString();
        researchButton.interactable = bookCount >= techNode.bookCost && artworkCount >= techNode.artworkCost;
        highlight.enabled = selectedUI == this.techNode;
        // Moves this entry to the end of its parent's children, so entries end up in the order
        // they were set up.
        transform.SetAsLastSibling();
    }

    public void Research()
    {
        var faction = GameManager.main.localPlayer;
        var book = GameManager.main.All.bookType;
        var artwork = GameManager.main.All.artworkType;
        if (faction != null)
        {
            // Costs are checked again against the warehouse, not only through the button state,
            // before both are deducted.
            if (faction.warehouse[book] >= techNode.bookCost && faction.warehouse[artwork] >= techNode.artworkCost)
            {
                faction.warehouse[book] -= techNode.bookCost;
                faction.warehouse[artwork] -= techNode.artworkCost;

                bool ableToLearn = faction.discoveredTechs.Add(techNode.tech);
                techNode.ApplyTechNode(faction);
            }
        }
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        selectedUI = this.techNode;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Clears only when this entry still owns the hover, so leaving one entry after entering
        // another keeps the newer one.
        if (selectedUI == this.techNode)
        {
            selectedUI = null;
        }
    }

    public void OnPointerMove(PointerEventData eventData)
    {
        selectedUI = this.techNode;
    }
}
