/*
 * Builds one row per resource by cloning a template row, and each frame refreshes every row and
 * copies the local player's automatic export and import flags into two toggles. The two handlers
 * at the end write those flags back to the player and then ask it to recheck its automated trade
 * offers and bids.
 */
using Aoiti.Industry;
using CoreExtentions;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Book_ResourceTraderFactionsView : MonoBehaviour
{
    public GameObject referenceUI;
    public List<ResourceType> resources;
    public List<Book_ResourceTraderFactionsUI> resourceUIs;
    public Toggle automateExportsToggle;
    public Toggle automateImportsToggle;

    void Start()
    {
        // An unset or empty inspector list falls back to every resource type except the gold
        // resource type.
        if (resources == null || resources.Count == 0)
        {
            resources = GameManager.main.All.ResourceTypes.Except(GameManager.main.All.goldResourceType).ToList();
        }

        foreach(var res in resources)
        {
            var UIResource = Instantiate(referenceUI, referenceUI.transform.parent);
            var component = UIResource.GetComponent<Book_ResourceTraderFactionsUI>();
            component.resourceImage.sprite = res.sprite;
            component.resourceType = res;
            resourceUIs.Add(component);
        }

        // The template is hidden only after the loop, so the clones, which are copied while it is
        // still active, stay visible.
        referenceUI.SetActive(false);
    }

    void Update()
    {
        int index = 0;
        foreach (var resourceUI in resourceUIs)
        {
            resourceUI.SetUp();
            // Rows at even positions (0, 2, 4 and so on) get a fully transparent background, which
            // gives alternating row shading. This runs after SetUp on every frame.
            if(index++ % 2 == 0)
            {
                resourceUI.backgroundImage.color = new Color(1, 1, 1, 0);
            }
        }

        var player = GameManager.main.localPlayer;
        // SetIsOnWithoutNotify updates the toggles without invoking their change listeners, so
        // this per-frame sync does not trigger the Enable handlers below.
        automateExportsToggle.SetIsOnWithoutNotify(player.automateExports);
        automateImportsToggle.SetIsOnWithoutNotify(player.automateImports);
    }

    public void EnableAutoExports(bool enable)
    {
        var player = GameManager.main.localPlayer;
        player.automateExports = enable;
        player.CheckAutomateTradeOffersBids();
    }


    public void EnableAutoImports(bool enable)
    {
        var player = GameManager.main.localPlayer;
        player.automateImports = enable;
        player.CheckAutomateTradeOffersBids();
    }
}
