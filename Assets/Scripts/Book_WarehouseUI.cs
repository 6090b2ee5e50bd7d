/*
 * Clones a template row for each listed resource and, every frame, fills each row with the local
 * player's faction figures. Rows call OnSelection so only one stays marked. Scroll finds the row
 * whose resource sprite matches an image, tweens the scroll view to it and flashes a highlight
 * there. Both rely on the row list built in Start.
 */
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.UI;
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using static AoitiExtensions;
public class Book_WarehouseUI : MonoBehaviour, IBook_Content
{
    public List<ResourceType> resources;
    public ResourceInfoUI template;
    List<ResourceInfoUI> resourceInfos;
    [SerializeField] ScrollRect scrollRect;
    [SerializeField] RectTransform highlight;
    ResourceInfoUI selectedUI;
    /// <summary>
    /// Reads the row last passed to OnSelection, so it needs a selection first.
    /// </summary>
    public ResourceType selection { get { return selectedUI.resourceType; } }
    public void OnSelection(ResourceInfoUI resourceUI)
    {
        selectedUI = resourceUI;
        foreach (ResourceInfoUI riui in resourceInfos)
            if (riui != selectedUI) riui.SetSelection(false);
        resourceUI.SetSelection(true);
    }

    public void Scroll(Image image)
    {
        ResourceInfoUI targetInfo;
        if (resourceInfos.FirstOrNot(x => x.resourceType.sprite == image.sprite, out targetInfo))
        {
            RectTransform target = targetInfo.transform as RectTransform;
            float y = target.localPosition.y;

            // Rows sit below the content's top at negative local y, so negating gives a scroll
            // offset: a row at -300 with a 40-high highlight gives 260, which is then clamped
            // between 0 and content height minus viewport height.
            y = -y - highlight.rect.height;
            y = Mathf.Clamp(y, 0, scrollRect.content.sizeDelta.y - scrollRect.transform.GetComponent<RectTransform>().rect.height);

            scrollRect.content.LeanMoveLocalY(y, .5f).setEaseInOutCubic();
            // Stops any running fade so that the new one restarts at 0.25 alpha.
            highlight.LeanCancel();
            highlight.transform.position = target.transform.position;
            LeanTween.alpha(highlight, 0, 2f).setFrom(.25f).setEaseInCubic();
        }
    }
    private void Start()
    {
        foreach (ResourceType resourceType in resources)
            GameObject.Instantiate(template.gameObject, template.transform.parent).
                GetComponent<ResourceInfoUI>().
                resourceType = resourceType;
        template.gameObject.SetActive(false);

        // Runs after the template is deactivated, because GetComponentsInChildren without
        // includeInactive then leaves the template out of the list.
        resourceInfos = gameObject.GetComponentsInChildren<ResourceInfoUI>().ToList();
    }

    void Update()
    {
        UpdateForFaction(GameManager.main.localPlayer);
    }

    public void UpdateForFaction(Faction faction)
    {
        if (faction == null)
            return;

        List<ResourceType> consumptions = faction.GetConsumptions();
        Dictionary<ResourceType, int> assignments = faction.GetLogisticAssignments();
        List<ResourceType> harvests = faction.GetHarvests();
        Dictionary<ResourceType, int> balance = faction.CountTradeBalance();

        // The second figure adds production outputs and one per harvest entry. The third adds
        // production and recruitment inputs, one per consumption entry and the logistic
        // assignment. Missing dictionary keys count as 0.
        foreach (ResourceInfoUI riui in resourceInfos)
            riui.SetText(faction.warehouse[riui.resourceType],
                faction.CountOutputsInProductionQueue(riui.resourceType) +
                harvests.Count(x => x == riui.resourceType),
                faction.CountInputsInProductionQueue(riui.resourceType) +
                faction.CountInputsInRecruitmentQueue(riui.resourceType) +
                consumptions.Count(x => x == riui.resourceType) +
                assignments.GetValueOrDefault(riui.resourceType, 0),
                balance.GetValueOrDefault(riui.resourceType, 0));
    }
}
