/*
 * Shows one resource's market row: current price with a rise or fall arrow, the local player's
 * stock, and flag icons for each faction offering or demanding the resource. A faction's
 * tradeOffersDemands value sets its stance: positive means offering, negative means demanding,
 * zero means neither. The two Switch methods change the local player's stance, the pointer
 * handlers reveal the offer and demand buttons on hover, and SetUp redraws the row.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class Book_ResourceTraderFactionsUI : MonoBehaviour, 
			IPointerEnterHandler, IPointerExitHandler
{
	public System.Collections.Generic.List <Image>		exporterImages;
	public System.Collections.Generic.List <Image>		importerImages;
	public Image							resourceImage;
	public Aoiti.Industry.ResourceType					resourceType;
	public Image							backgroundImage;
	public Image							demandImage;
	public Image							offerImage;
	public TextMeshProUGUI					priceText;
	public TextMeshProUGUI					availableCount;

	/// <summary>
	/// When set, a row that no faction offers or demands is hidden entirely.
	/// </summary>
	public bool hideIfUnused;

	public Image priceChangeImage;
	public Sprite priceUpSprite;
	public Sprite priceDownSprite;

	public void OnPointerEnter(PointerEventData eventData)
	{
		// On hover the offer button appears if the player holds stock or already offers; the
		// demand button always appears.
		this.offerImage.enabled = GameManager.main.localPlayer.warehouse[this.resourceType] > 0 || GameManager.main.localPlayer.tradeOffersDemands.GetValueOrDefault(this.resourceType) > 0;
		this.demandImage.enabled = true;
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		// Outside hover each button shows only the stance currently in place.
		this.offerImage.enabled = GameManager.main.localPlayer.tradeOffersDemands.GetValueOrDefault(this.resourceType) > 0;
		this.demandImage.enabled = GameManager.main.localPlayer.tradeOffersDemands.GetValueOrDefault(this.resourceType) < 0;
	}

	/// <summary>
	/// Toggles between 1 and 0; from a demand of -1 it goes straight to 1, so one value can never
	/// mean both offering and demanding.
	/// </summary>
	public void SwitchOffers()
	{
		if(GameManager.main.localPlayer.tradeOffersDemands[this.resourceType] == 1)
		{
			GameManager.main.localPlayer.tradeOffersDemands[this.resourceType] = 0;
		}
		else
		{
			GameManager.main.localPlayer.tradeOffersDemands[this.resourceType] = 1;
		}
	}
	public void SwitchDemands()
	{
		if(GameManager.main.localPlayer.tradeOffersDemands[this.resourceType] == -1)
		{
			GameManager.main.localPlayer.tradeOffersDemands[this.resourceType] = 0;
		}
		else
		{
			GameManager.main.localPlayer.tradeOffersDemands[this.resourceType] = -1;
		}
	}

	public void SetUp()
	{
		var priceInfo = GameManager.main.market.prices[this.resourceType];
		this.priceText.text = priceInfo.regular.ToString();
		// Pressure above 1 shows the up arrow and below -1 the down arrow; anything from -1 to 1
		// hides the arrow.
		if(priceInfo.pressure > 1)
		{
			this.priceChangeImage.enabled = true;
			this.priceChangeImage.sprite = priceUpSprite;
		}
		else if(priceInfo.pressure < -1)
		{
			this.priceChangeImage.enabled = true;
			this.priceChangeImage.sprite = priceDownSprite;
		}
		else
		{
			this.priceChangeImage.enabled = false;
		}
		this.availableCount.text = GameManager.main.localPlayer.warehouse[this.resourceType].ToString();
		
		int exporterImageCount = 0;
		int importerImageCount = 0;
		foreach(var faction in GameManager.main.allFactions)
		{
			int offersDemands;
			// A faction with no entry leaves offersDemands at 0 and gets no flag.
			faction.tradeOffersDemands.TryGetValue(this.resourceType, out offersDemands);
			if(offersDemands > 0)
			{
				// Flag images are pooled: a new one is cloned from element 0 when the list runs
				// out, so each list needs at least one authored image.
				if(exporterImages.Count < exporterImageCount+1)
				{
					exporterImages.Add(GameObject.Instantiate(exporterImages[0].gameObject, exporterImages[0].transform.parent).GetComponent<Image>());
				}
				exporterImages[exporterImageCount].sprite = faction.UI_FlagSprite;
				exporterImages[exporterImageCount].gameObject.SetActive(true);
				exporterImageCount += 1;
			}
			else if(offersDemands < 0)
			{
				if(importerImages.Count < importerImageCount+1)
				{
					importerImages.Add(GameObject.Instantiate(importerImages[0].gameObject, importerImages[0].transform.parent).GetComponent<Image>());
				}
				importerImages[importerImageCount].sprite = faction.UI_FlagSprite;
				importerImages[importerImageCount].gameObject.SetActive(true);
				importerImageCount += 1;
			}
		}
		if(this.hideIfUnused)
		{
			if(exporterImageCount + importerImageCount == 0)
			{
				// Returning here leaves leftover flags as they were; they are hidden together with
				// the row.
				this.gameObject.SetActive(false);
				return;
			}
			else
			{
				this.gameObject.SetActive(true);
			}
		}
		// Flags left over from an earlier call with more traders are hidden, not destroyed.
		for(int i=exporterImageCount; i<exporterImages.Count; ++i)
		{
			exporterImages[i].gameObject.SetActive(false);
		}
		for(int i=importerImageCount; i<importerImages.Count; ++i)
		{
			importerImages[i].gameObject.SetActive(false);
		}

	}
}
