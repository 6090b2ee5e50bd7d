/*
 * Each GUI pass, fills a town inspection panel for the town selected in TestMoveArmy.main,
 * building one pooled citizen row per recruit found under that town. When the selection changes,
 * the town sound starts and row toggles are reset; otherwise the checked toggles gather recruits
 * that AssembleSelected forms into a party. Renaming, logistics and assembly controls are enabled
 * only when the town's owner faction is the local player. Clearing the selection hides the panel
 * and stops the sound.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Aoiti.Parties;
using Aoiti.UI;
using Aoiti.Maps;
using Aoiti.Extensions;
using PrivaDex;
using System.Linq;
using System.Collections.Generic;

public class TownAnalysisUI : MonoBehaviour
{
    [SerializeField] CitizenAnalysisUI referenceCitizenAnalysisUI;
    [SerializeField] Button AssemblyButton;
    [SerializeField] TextMeshProUGUI AssemblyCountText;

    Aoiti.goPool<CitizenAnalysisUI> pool;

    RectTransform thisRectTransform;

    /// <summary>
    /// Rebuilt on every OnGUI pass from the checked toggles, so it can hold more than three
    /// recruits.
    /// </summary>
    List<Aoiti.Parties.Recruit> selectedRecruits = new();

    [SerializeField] GameObject CityUIPanel;

    [SerializeField] TMP_InputField CityNameText;

    [SerializeField] LogisticsInfoUI logisticsInfoUI;

    [SerializeField] Image CityOwnerFlagImage;
    [SerializeField] Aoiti.UI.ToolTipUI FactionNameToolTipUI;

    [SerializeField] InfluencesUI influencesUI;
    [SerializeField] TownSoundsHandler soundsHandler; // Sound handler for town ambience

    /// <summary>
    /// The town shown on the previous pass, or null when none was shown, used to detect a change of
    /// selection.
    /// </summary>
    Aoiti.Maps.Town selectedTown;



    void Start()
    {
        pool = new Aoiti.goPool<CitizenAnalysisUI>(referenceCitizenAnalysisUI.gameObject, 3);
        thisRectTransform = this.GetComponent<RectTransform>();
    }

    public void RenameTown(string newName)
    {
        if(TestMoveArmy.main.selectedTown && TestMoveArmy.main.selectedTown.ownerFaction == GameManager.main.localPlayer)
            TestMoveArmy.main.selectedTown.name = newName;

    }
    public void AssembleSelected()
    {
        // Take(3) passes at most the first three checked recruits; with four checked, the fourth
        // is dropped.
        selectedRecruits.Take(3).AssemblePartyIfPossible(GameManager.main.localPlayer);
        // Unchecking every row means the next pass collects an empty list.
        pool.activeObjects.ForEach(x=> x.AssembleToggle.isOn = false);
    }

    void OnGUI()
    {
        pool.Clear();

        if (TestMoveArmy.main.selectedTown)
        {
            bool wasNoTownBeforeAndTownIsNow = false;
            // A null previous town also counts as a change, so the first selection plays the
            // sound.
            if(selectedTown != TestMoveArmy.main.selectedTown)
            {
                wasNoTownBeforeAndTownIsNow = true;
                soundsHandler.HandleTownSound(TestMoveArmy.main.selectedTown); // Handle town sound
            }


            selectedTown = TestMoveArmy.main.selectedTown;

            selectedRecruits.Clear();

            foreach (var item in selectedTown.GetComponentsInChildren<RecruitBase>(true))
            {
                CitizenAnalysisUI neuAnalysis = pool.Get();
                neuAnalysis.gameObject.SetActive(true);
                neuAnalysis.UpdateForRecruit(item);
                // After a change, toggles left checked for the previous town's rows are cleared
                // rather than carried over to the new town's recruits.
                if (wasNoTownBeforeAndTownIsNow)
                    neuAnalysis.AssembleToggle.isOn = false;
                else
                if (neuAnalysis.AssembleToggle.isOn)
                        selectedRecruits.Add(item as Aoiti.Parties.Recruit);

            }
            
            CityUIPanel.SetActive(true);
            
            CityNameText.interactable = selectedTown.ownerFaction == GameManager.main.localPlayer;
            
            CityNameText.text = selectedTown.name;

            CityOwnerFlagImage.sprite = selectedTown.ownerFaction.diplomacyFlagSprite;
            FactionNameToolTipUI.overrideText = selectedTown.ownerFaction.naming.adjective.SKTranslateFromString();
            
            
            
            influencesUI.DisplayInfluences(selectedTown);
            if(selectedTown.ownerFaction == GameManager.main.localPlayer)
            {
                
                logisticsInfoUI.ActivateAndUpdateForTown(selectedTown);
                logisticsInfoUI.gameObject.SetActive(true);
                // The button appears once one recruit is checked but is clickable only up to
                // three; two checked shows "2/3".
                AssemblyButton.gameObject.SetActive(selectedRecruits.Count > 0);
                AssemblyButton.interactable = selectedRecruits.Count <= 3;
                AssemblyCountText.text = $"{selectedRecruits.Count}/3";
            }
            else
            {
                logisticsInfoUI.gameObject.SetActive(false);
                AssemblyButton.gameObject.SetActive(false);
            }
        }
        else
        {
            CityUIPanel.gameObject.SetActive(false);
            AssemblyButton.gameObject.SetActive(false);
            // The sound is stopped only when a town was shown before, not on every empty pass.
            if(selectedTown != null)
            {
                soundsHandler.StopTownSound(); // Stop town sound when no town is selected
            }
            selectedTown = null;
        }

        foreach (var item in pool.pooledObjects)
            item.gameObject.SetActive(false);


        // The number of rows can change from pass to pass, so the layout is marked for rebuild.
        LayoutRebuilder.MarkLayoutForRebuild(thisRectTransform);
    }




}
