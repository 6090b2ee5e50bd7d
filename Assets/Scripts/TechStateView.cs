/*
 * Draws the local player's recruitments, recruit starter traits and producible resources as pooled
 * icons every frame, and tints them to preview what the tech selected in Book_TechUI would add.
 * UpdateForFaction first fills the highlighted* collections from the selected tech, then walks the
 * faction's current data; each owned icon removes its match from those collections, and whatever
 * is left afterwards is drawn as new. Owned icons without a match stay normalColor, matched ones
 * get highlightExisting, and tech-only ones get highlightNew. LateUpdate pulses the two highlight
 * colours, and each pool is cleared before its Get calls and passed to SetAllActiveAndInactive
 * after them.
 */
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.Techs;
using Aoiti.Traits;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.GraphicsBuffer;

public class TechStateView : MonoBehaviour
{
    [SerializeField] Image capitalImage;
    [SerializeField] Image townCenterImage;
    [SerializeField] Image buildingToRecruitingsImageTemplate;
    [SerializeField] Image recruitingImageTemplate;
    /// <summary>
    /// Recruitment icons are parented under capitalImage, townCenterImage or a building icon taken
    /// from recruitingBuildingsImages; all pools are built in Start.
    /// </summary>
    Aoiti.goPool<Image> recruitingBuildingsImages;
    Aoiti.goPool<Image> recrutingImages;
    [SerializeField] Image recruitToTraitImageTemplate;
    [SerializeField] Image traitImageTemplate;
    Aoiti.goPool<Image> recruitToTraitImages;
    Aoiti.goPool<Image> traitImages;
    [SerializeField] Image productionTemplate;
    Aoiti.goPool<Image> productionImages;
    [SerializeField] Material highlightMaterial;
    [SerializeField] Material normalMaterial;
    /// <summary>
    /// highlightExisting and highlightNew are overwritten by LateUpdate every frame, so values set
    /// for them in the Inspector only last until the first frame.
    /// </summary>
    [SerializeField] Color highlightExisting;
    [SerializeField] Color highlightNew;
    [SerializeField] Color normalColor;
    /// <summary>
    /// alphaColor and alphablackColor are the two ends of the highlightNew pulse; alphablackColor
    /// also dims buildings the player does not have.
    /// </summary>
    [SerializeField] Color alphaColor;
    [SerializeField] Color alphablackColor;
    private void Start()
    {
        // Each pool is built from its scene template, and the template is then deactivated so the
        // template object does not show as an extra icon.
        recrutingImages = new Aoiti.goPool<Image>(recruitingImageTemplate.gameObject, 12);
        recruitingImageTemplate.gameObject.SetActive(false);
        recruitingBuildingsImages = new Aoiti.goPool<Image>(buildingToRecruitingsImageTemplate.gameObject, 5);
        buildingToRecruitingsImageTemplate.gameObject.SetActive(false);
        traitImages = new Aoiti.goPool<Image>(traitImageTemplate.gameObject, 25);
        traitImageTemplate.gameObject.SetActive(false);
        recruitToTraitImages = new Aoiti.goPool<Image>(recruitToTraitImageTemplate.gameObject, 6);
        recruitToTraitImageTemplate.gameObject.SetActive(false);
        productionImages = new Aoiti.goPool<Image>(productionTemplate.gameObject, 40);
        productionTemplate.gameObject.SetActive(false);
    }
    private void LateUpdate()
    {
        // The whole view is rebuilt every frame, so changes to the faction or to the selected tech
        // show up without any event wiring.
        UpdateForFaction(GameManager.main.localPlayer);
        // PingPong over twice the unscaled time makes n climb from 0 to 1 in half a second and
        // fall back in the next half; at 0.25 s n is 0.5, putting highlightExisting halfway
        // between normalColor and black. Unscaled time keeps the pulse going while timeScale is 0.
        float n = Mathf.PingPong(Time.unscaledTime * 2, 1f);
        highlightExisting = Color.Lerp(normalColor, Color.black, n);
        highlightNew = Color.Lerp(alphaColor, alphablackColor, n);
    }
    /// <summary>
    /// Passing false for useTechViewToHighlight skips the preview, so every highlight collection
    /// stays empty and all icons are drawn normalColor, except buildings the faction lacks, which
    /// are still dimmed.
    /// </summary>
    void UpdateForFaction(Faction localPlayer, bool useTechViewToHighlight = true)
    {
        // The highlight collections are members reused across frames; clearing them first drops
        // the previous frame's entries, including when no tech is selected any more.
        highlightedRecTrait.Clear();
        highlightedBuildingRecs.Clear();
        highlightedCapitalRecsList.Clear();
        highlightedTownRecsList.Clear();
        highlightedProductionsList.Clear();
        highlightedBuildings.Clear();
        if (useTechViewToHighlight)
        {
            if (Book_TechUI.selectedUI != null)
            {
                // Starter traits are copied without comparing them to the faction's traits;
                // matches are found later when trait icons are drawn. Null keys, lists and traits
                // are skipped, and a recruit type whose list ends up empty gets no entry.
                foreach (KeyValuePair<RecruitType, List<Trait>> kv in Book_TechUI.selectedUI.starterTraits)
                {
                    if (kv.Key == null || kv.Value == null)
                        continue;
                    List<Trait> newTraits = null;
                    foreach (Trait trait in kv.Value)
                    {
                        if (trait == null)
                            continue;
                        if (newTraits == null)
                            newTraits = new List<Trait>();
                        newTraits.Add(trait);
                    }
                    if (newTraits != null && newTraits.Count > 0)
                        highlightedRecTrait[kv.Key] = newTraits;
                }
                foreach (KeyValuePair<BuildingType, List<Recruitment>> kv in Book_TechUI.selectedUI.buildingDependentRecruitments)
                {
                    if (kv.Key == null || kv.Value == null)
                        continue;
                    // TryGetValue leaves currentRecs null when the faction has no recruitments for
                    // this building, and then every recruitment the tech lists counts as new.
                    localPlayer.building_dependent_recruitments.TryGetValue(kv.Key, out List<Recruitment> currentRecs);
                    List<Recruitment> newRecruitment = null;
                    foreach (Recruitment rec in kv.Value)
                    {
                        if (rec == null)
                            continue;
                        if (currentRecs == null || !currentRecs.Contains(rec))
                        {
                            if (newRecruitment == null)
                                newRecruitment = new List<Recruitment>();
                            newRecruitment.Add(rec);
                        }
                    }
                    if (newRecruitment != null && newRecruitment.Count > 0)
                        highlightedBuildingRecs[kv.Key] = newRecruitment;
                }
                // Capital and town recruitments enter the highlight lists only when the faction
                // does not already have them.
                foreach (Recruitment rec in Book_TechUI.selectedUI.capitalRecruitments)
                {
                    if (rec == null)
                        continue;
                    if (!localPlayer.capitalRecruitments.Contains(rec))
                        highlightedCapitalRecsList.Add(rec);
                }
                foreach (Recruitment rec in Book_TechUI.selectedUI.townRecruitments)
                {
                    if (rec == null)
                        continue;
                    if (!localPlayer.townRecruitments.Contains(rec))
                        highlightedTownRecsList.Add(rec);
                }
                // Outputs go into a HashSet, so a resource produced by several of the tech's
                // productions is stored once.
                foreach (Production production in Book_TechUI.selectedUI.productions)
                {
                    if (production == null)
                        continue;
                    if (!localPlayer.availableProductions.Contains(production))
                    {
                        if (production.outputs != null)
                            foreach (ResourceType resource in production.outputs)
                            {
                                if (resource == null)
                                    continue;
                                highlightedProductionsList.Add(resource);
                            }
                    }
                }
                foreach (Production production in Book_TechUI.selectedUI.productions)
                {
                    if (production == null)
                        continue;
                    if (production.outputs != null)
                        foreach (ResourceType resource in production.outputs)
                        {
                            if (resource == null)
                                continue;
                            highlightedProductionsList.Add(resource);
                        }
                }
                // Buildings the faction lacks are recorded so the building-dependent section can
                // tint their icons highlightNew.
                foreach (BuildingType building in Book_TechUI.selectedUI.buildings)
                {
                    if (building == null)
                        continue;
                    if (!localPlayer.AvailableBuildings.Contains(building))
                        highlightedBuildings.Add(building);
                }
            }
        }
        Image image;

        //highlight recruitings and store them from and to
        recruitingBuildingsImages.Clear();
        recrutingImages.Clear();
        // start at capital
        foreach (Recruitment rec in localPlayer.capitalRecruitments)
        {
            image = recrutingImages.Get();
            image.sprite = rec.outputRecruitType.sprite;
            image.SetNativeSize();
            // Passing false keeps the icon's local layout values under the new parent, and
            // SetAsLastSibling places it after the icons already there, so icons follow the order
            // they are drawn in.
            image.transform.SetParent(capitalImage.transform, false);
            image.transform.SetAsLastSibling();
            if (highlightedCapitalRecsList.Remove(rec))
            {
                image.color = highlightExisting;
            }
            else
            {
                image.color = normalColor;
            }
        }
        foreach (Recruitment rec in highlightedCapitalRecsList)
        {
            image = recrutingImages.Get();
            image.sprite = rec.outputRecruitType.sprite;
            image.SetNativeSize();
            image.transform.SetParent(capitalImage.transform, false);
            image.transform.SetAsLastSibling();
            image.color = highlightNew;
        }
        //town center
        foreach (Recruitment rec in localPlayer.townRecruitments)
        {
            image = recrutingImages.Get();
            image.sprite = rec.outputRecruitType.sprite;
            image.SetNativeSize();
            image.transform.SetParent(townCenterImage.transform, false);
            image.transform.SetAsLastSibling();
            if (highlightedTownRecsList.Remove(rec))
            {
                image.color = highlightExisting;
            }
            else
            {
                image.color = normalColor;
            }
        }
        foreach (Recruitment rec in highlightedTownRecsList)
        {
            image = recrutingImages.Get();
            image.sprite = rec.outputRecruitType.sprite;
            image.SetNativeSize();
            image.transform.SetParent(townCenterImage.transform, false);
            image.transform.SetAsLastSibling();
            image.color = highlightNew;
        }
        //build depended recs
        foreach (KeyValuePair<BuildingType, List<Recruitment>> kv in localPlayer.building_dependent_recruitments)
        {
            Image building = recruitingBuildingsImages.Get();
            building.sprite = kv.Key.sprite;
            // For example, a building in AvailableBuildings is drawn normalColor, one only the
            // selected tech adds is drawn highlightNew, and any other is dimmed with
            // alphablackColor while its recruitments still show.
            building.color = localPlayer.AvailableBuildings.Contains(kv.Key) ? normalColor : highlightedBuildings.Contains(kv.Key) ? highlightNew : alphablackColor;
            // newRecs stays null when the tech adds nothing for this building; otherwise matched
            // recruitments are removed from it and the rest are drawn as new below.
            highlightedBuildingRecs.TryGetValue(kv.Key, out List<Recruitment> newRecs);
            foreach (Recruitment rec in kv.Value)
            {
                image = recrutingImages.Get();
                image.sprite = rec.outputRecruitType.sprite;
                image.SetNativeSize();
                image.transform.SetParent(building.transform, false);
                image.transform.SetAsLastSibling();
                if (newRecs != null)
                    if (newRecs.Remove(rec))
                    {
                        image.color = highlightExisting;
                    }
                    else
                    {
                        image.color = normalColor;
                    }
                else
                    image.color = normalColor;
            }
            if (newRecs != null)
                foreach (Recruitment rec in newRecs)
                {
                    image = recrutingImages.Get();
                    image.sprite = rec.outputRecruitType.sprite;
                    image.SetNativeSize();
                    image.transform.SetParent(building.transform, false);
                    image.transform.SetAsLastSibling();
                    image.color = highlightNew;
                }
            // Dropping the key leaves highlightedBuildingRecs with only buildings the faction has
            // no recruitment entry for, which the next loop draws from the tech alone.
            highlightedBuildingRecs.Remove(kv.Key);
        }
        // Every recruitment under these buildings comes only from the tech, so all are drawn
        // highlightNew; a building with an empty list gets no icon.
        foreach (KeyValuePair<BuildingType, List<Recruitment>> kv in highlightedBuildingRecs)
        {
            if (kv.Value.Count == 0) continue;
            Image building = recruitingBuildingsImages.Get();
            building.sprite = kv.Key.sprite;
            foreach (Recruitment rec in kv.Value)
            {
                image = recrutingImages.Get();
                image.sprite = rec.outputRecruitType.sprite;
                image.SetNativeSize();
                image.transform.SetParent(building.transform, false);
                image.transform.SetAsLastSibling();
                image.color = highlightNew;
            }
        }
        // Runs only after every Get of the recruitment section for this frame.
        recruitingBuildingsImages.SetAllActiveAndInactive();
        recrutingImages.SetAllActiveAndInactive();

        //highlight traits
        recruitToTraitImages.Clear();
        traitImages.Clear();
        Image recruitImage;
        foreach (KeyValuePair<RecruitType, List<Trait>> kv in localPlayer.recruitType_dependent_starter_traits)
        {
            // All returns true for an empty list, so a recruit type with no traits or only hidden
            // traits gets no icon at all.
            if (kv.Value.All(x => x.hiddenInRecruitUI)) continue;
            highlightedRecTrait.TryGetValue(kv.Key, out List<Trait> newTraits);
            recruitImage = recruitToTraitImages.Get();
            recruitImage.sprite = kv.Key.sprite;
            recruitImage.SetNativeSize();
            foreach (Trait trait in kv.Value)
            {
                // Hidden traits are skipped here and again in the new-trait loop below, so they
                // never get an icon.
                if (trait.hiddenInRecruitUI) continue;
                image = traitImages.Get();
                image.sprite = trait.sprite16;
                image.transform.SetParent(recruitImage.transform, false);
                image.transform.SetAsLastSibling();
                if (newTraits != null)
                    if (newTraits.Remove(trait))
                    {
                        image.color = highlightExisting;
                    }
                    else
                    {
                        image.color = normalColor;
                    }
                else
                    image.color = normalColor;
            }
            if (newTraits != null)
                foreach (Trait trait in newTraits)
                {
                    if (trait.hiddenInRecruitUI) continue;
                    image = traitImages.Get();
                    image.sprite = trait.sprite16;
                    image.transform.SetParent(recruitImage.transform, false);
                    image.transform.SetAsLastSibling();
                    image.color = highlightNew;
                }
            // Removing the key leaves only recruit types the faction has no starter-trait entry
            // for, which the next loop draws entirely in highlightNew.
            highlightedRecTrait.Remove(kv.Key);
        }
        foreach (KeyValuePair<RecruitType, List<Trait>> kv in highlightedRecTrait)
        {
            if (kv.Value.All(x => x.hiddenInRecruitUI)) continue;
            recruitImage = recruitToTraitImages.Get();
            recruitImage.sprite = kv.Key.sprite;
            recruitImage.SetNativeSize();
            foreach (Trait trait in kv.Value)
            {
                if (trait.hiddenInRecruitUI) continue;
                image = traitImages.Get();
                image.sprite = trait.sprite16;
                image.transform.SetParent(recruitImage.transform, false);
                image.transform.SetAsLastSibling();
                image.color = highlightNew;
            }
        }
        recruitToTraitImages.SetAllActiveAndInactive();
        traitImages.SetAllActiveAndInactive();

        //high light productions
        productionImages.Clear();
        // producables is a member HashSet reused each frame; it merges the outputs of all
        // available productions, so a resource made by two productions gets one icon.
        producables.Clear();
        foreach (Production production in localPlayer.availableProductions)
        {
            foreach (ResourceType resouceouts in production.outputs)
                producables.Add(resouceouts);
        }
        foreach (ResourceType resource in producables)
        {
            image = productionImages.Get();
            image.sprite = resource.sprite;
            // Remove tells whether the tech also yields this resource; whatever stays in
            // highlightedProductionsList is drawn as new in the next loop.
            if (highlightedProductionsList.Remove(resource))
            {
                image.color = highlightExisting;
            }
            else
            {
                image.color = normalColor;
            }
        }
        foreach (ResourceType resource in highlightedProductionsList)
        {
            image = productionImages.Get();
            image.sprite = resource.sprite;
            image.color = highlightNew;
        }
        productionImages.SetAllActiveAndInactive();
    }
    /// <summary>
    /// Working sets kept as members so they are reused instead of reallocated each frame;
    /// UpdateForFaction clears them before filling them again.
    /// </summary>
    HashSet<ResourceType> producables = new HashSet<ResourceType>();
    Dictionary<RecruitType, List<Trait>> highlightedRecTrait = new Dictionary<RecruitType, List<Trait>>();
    Dictionary<BuildingType, List<Recruitment>> highlightedBuildingRecs = new Dictionary<BuildingType, List<Recruitment>>();
    List<BuildingType> highlightedBuildings = new List<BuildingType>();
    List<Recruitment> highlightedCapitalRecsList = new List<Recruitment>();
    List<Recruitment> highlightedTownRecsList = new List<Recruitment>();
    HashSet<ResourceType> highlightedProductionsList = new HashSet<ResourceType>();
}
