/*
 * Keeps a screen-space label in step with one town. Each GUI pass repositions the label against
 * the town's world position and, while it is in view, refreshes the name, population, flag,
 * capital and logistics marks, pooled trait icons and the sought-resource icon. The static offsets
 * are shared by every label, and clicking a label selects its town for army movement.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Aoiti.Industry;
using Aoiti.Maps;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Aoiti.UI{
public class TownInfoUI : MonoBehaviour, IPointerClickHandler
{   
    /// <summary>
    /// When true, every label is shifted by its town's relative screen position on top of its
    /// starting position.
    /// </summary>
    public static bool RELATIVE_MOVEMENT = true;
    public static Vector2 POSITION_OFFSET = new(0,0);
    public static float Y_POSITION_OFFSET = 0;
    [SerializeField] TextMeshProUGUI nameText;
    [SerializeField] TextMeshProUGUI popText;
    [SerializeField] TextMeshProUGUI logisText;
    [SerializeField] Town town;
    [SerializeField] Image factionImage;
    [SerializeField] Image capitalImage;
    [SerializeField] Image logisticsImage;

    goPool<TownTraitInfoUI> traitSymbolsPool;
    [SerializeField] Image referenceTraitSymbol;
    [SerializeField] Image offeredResourceImage;
    [SerializeField] Image soughtResourceImage;
    [SerializeField] Image trainingImage;
    [SerializeField] const float CAPITALOFFERDEMANDSPRITECHANGEFREQ = 3f;

    Vector2 originalUIPosition;


    public void OnPointerClick(PointerEventData eventData)
    {
        TestMoveArmy.main.selectedTown = town;
    }

	private void Awake() {
        traitSymbolsPool = new goPool<TownTraitInfoUI>(referenceTraitSymbol.gameObject, 2);
	}

	private void Start() {
        // The starting position is kept so each pass sets an absolute position instead of adding
        // to the last one, which would make the label drift.
        originalUIPosition = (Vector2)transform.localPosition;
	}

	private void OnGUI() {
        Vector2 relpos = MapExtentions.WorldToRelativePositionOnScreen(transform.position);
        // Towns outside the view are neither moved nor refreshed; OnGUI can run several times per
        // frame, so this work repeats for each GUI event.
        if (!MapExtentions.IsInView(relpos)){
            return;
        }
        transform.localPosition = originalUIPosition + new Vector2(0,Y_POSITION_OFFSET) + (RELATIVE_MOVEMENT? relpos : Vector2.zero);

        UpdateUI();
        
        UpdateTraits();
        UpdateOfferedSought();
    }

    public void UpdateTraits(){
        traitSymbolsPool.Clear();

		IEnumerable<KeyValuePair<Aoiti.Traits.Trait, int>> groupedTraits = town.GetTraitsInTown();
		List<Aoiti.Traits.Trait> keyListInOrder = new List<Aoiti.Traits.Trait>();
		List<int> maxAgeList = new List<int>();
        List<int> cntList = new List<int>();
		// Merges repeated traits, keeping each trait's first-seen order, its largest value and its
		// count. Example: A=3, B=1, A=5 gives A with max 5 and count 2, then B with max 1 and
		// count 1.
		foreach (KeyValuePair<Aoiti.Traits.Trait, int> keyValuePair in groupedTraits) {
            int oldPosInTraitList = keyListInOrder.IndexOf(keyValuePair.Key);
			if (oldPosInTraitList > -1) {
                if (maxAgeList[oldPosInTraitList] < keyValuePair.Value) { maxAgeList[oldPosInTraitList] = keyValuePair.Value; };
                cntList[oldPosInTraitList] ++;
            } else {
				keyListInOrder.Add(keyValuePair.Key);
                maxAgeList.Add(keyValuePair.Value);
                cntList.Add(1);
			}
        }     

		TownTraitInfoUI traitInfoUI;
        for (int i = 0; i < keyListInOrder.Count; i++){
            traitSymbolsPool.Get(out traitInfoUI);
            Aoiti.Traits.Trait key = keyListInOrder[i];
            switch(key.showTownUIInfo){
                case  Aoiti.Traits.Trait.ShowTownUIInfo.existingTurns:
                    traitInfoUI.Set(key.sprite16, $"{maxAgeList[i]}",TextAlignmentOptions.CenterGeoAligned); break;
                case  Aoiti.Traits.Trait.ShowTownUIInfo.remainingTurns:
                    // Remaining turns are the expected maximum age minus the oldest instance,
                    // floored at zero, so expected 10 with oldest 12 shows 0.
                    traitInfoUI.Set(key.sprite16, $"\u2144{math.max(0, key.expectedMaxAge - maxAgeList[i])}",TextAlignmentOptions.CenterGeoAligned); break;
                case  Aoiti.Traits.Trait.ShowTownUIInfo.totalCountInTown:
                    traitInfoUI.Set(keyListInOrder[i].sprite16, $"\u0023{cntList[i]}",TextAlignmentOptions.CenterGeoAligned); break;
                default:
                    traitInfoUI.Set(key.sprite16); break;
            }
        }

        traitSymbolsPool.SetAllActiveAndInactive();
    }

	public void UpdateUI(){
        nameText.text = town.name;
        popText.text = town.population.ToString();
        if (town.ownerFaction?.UI_FlagSprite != null) {
            this.factionImage.sprite = town.ownerFaction.UI_FlagSprite;
        }
        // With no owner this compares null with the town and is false, so the capital mark is
        // hidden and the logistics marks are shown.
        capitalImage.enabled = town.ownerFaction?.CapitalTown == town;
        logisticsImage.enabled = ! capitalImage.enabled;
        this.logisText.enabled = ! capitalImage.enabled;
        var lgslvl = town.logistics.level;
        // A positive level shows the number; otherwise TextMeshPro colour tags show a red X when
        // blockaded since the last update and an orange 0 when not.
        if (lgslvl > 0) {
            logisText.text = lgslvl.ToString();
        }
        else{
            if (town.logistics.isBlockadedSinceLastUpdate){
                logisText.text = "<color=\"red\">X";
            }
            else{
                logisText.text = "<color=\"orange\">0";
            }
        }
    }

    public void UpdateOfferedSought(){
        // Shown only for the local player's towns that have a recruitment queued.
        this.trainingImage.enabled = GameManager.main.localPlayer == town.ownerFaction && town.queuedRecruitment != null;
        if (town.isCapital){
            offeredResourceImage.enabled = false;
            soughtResourceImage.enabled = false;
            
            List<ResourceType> capitalDemandingResources = new();
            // Negative entries in the owner's trade map count as demands, and a capital shows
            // these instead of a need based on its harvests.
            foreach(var rt_offerOrDemand in town.ownerFaction.tradeOffersDemands){
                if (rt_offerOrDemand.Value < 0) capitalDemandingResources.Add(rt_offerOrDemand.Key);
            }
            
            if (capitalDemandingResources.Count>0){
                // Each demanded resource shows for one second in turn. Example: three resources at
                // time 7.5 give 7.5/3 = 2.5, fraction 0.5, times 3 = 1.5, so index 1.
                soughtResourceImage.sprite = capitalDemandingResources[(int)((Time.time/(capitalDemandingResources.Count))%1 * capitalDemandingResources.Count)].sprite;
                soughtResourceImage.enabled = true;
            }
            else{
                soughtResourceImage.enabled = false;
            }
            return;
        }

        town.GetHarvests(out var harv);
        // Other towns derive their sought resource from current harvests, and a falsy result hides
        // the image.
        ResourceType townSeeksResource = town.GetSoughtResource(harv);
        if (townSeeksResource){
            soughtResourceImage.sprite = townSeeksResource.sprite;
            soughtResourceImage.enabled = true;
        }
        else{
            soughtResourceImage.enabled = false;
        }
    }

	[ContextMenu("Associate with children")]
	public void AssociateChildren() {
        // The first two TextMeshPro children in hierarchy order become the name and population
        // text, so at least two must exist.
        TextMeshProUGUI[] components = GetComponentsInChildren<TextMeshProUGUI>();
        nameText = components[0];
        popText = components[1];
	}

}
}
