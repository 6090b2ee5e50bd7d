/*
 * Fills a Unity panel's labels, toggles, tooltips and harvest icons from one town's population,
 * logistics and harvest data. ActivateAndUpdateForTown is the entry point: it shows the panel,
 * stores the town, then redraws each section that its show flag turns on. The upgrade and
 * downgrade toggles write a pending logistic-level change into the town's logistics through
 * UpPendingLogistics and DownPendingLogistics. The next ActivateAndUpdateForTown call reads that
 * change back to set the toggles and the pending label. LerpToTown moves a camera toward the town
 * over several frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Aoiti.Debugging;
using Aoiti.Dates;
using Aoiti.Industry;
using Aoiti.Strings;
using Aoiti.Maps;
using Aoiti.Maps.Effects;
using Aoiti.Enumerables;
using Aoiti.Factions;
using TMPro;
using GameMaster;
using Aoiti.Parties;
using PrivaDex;

namespace Aoiti.UI
{
    public class LogisticsInfoUI : MonoBehaviour
    {
        /// <summary>
        /// Assigned by ActivateAndUpdateForTown and read by the toggle handlers and
        /// MoveCameraToTown. The toggle handlers dereference it without a check, so it must be set
        /// before they run.
        /// </summary>
        public Town town;

        public TextMeshProUGUI townNameLabel;

        public TextMeshProUGUI vesselLabel;
        public TextMeshProUGUI wagonLabel;
        public TextMeshProUGUI popLabel;
        public TextMeshProUGUI suppliedLabel;
        public TextMeshProUGUI supplyCapLabel;
        public TextMeshProUGUI selfSufficiencyLabel;
        public TextMeshProUGUI laborContributionLabel;
        public TextMeshProUGUI laborContributionCapLabel;
        public TextMeshProUGUI logisticLabel;

        public TextMeshProUGUI popGrowthLabel;
        public Image popGrowthFillerImage;
        public ToolTipUI popGrowthTooltip;

        public Image townCapitalImage;

        /// <summary>
        /// ActivateAndUpdateForTown sets isOn on these toggles from the stored pending change, and
        /// sets interactable from whether the neighbouring level is eligible.
        /// </summary>
        public Toggle upgradeLogisticLevelButton;
        public Toggle downgradeLogisticLevelButton;

        public ToolTipUI upgradeToolTip;
        public ToolTipUI downgradeToolTip;

        public TextMeshProUGUI pendingChangeLabel;

        /// <summary>
        /// A pool of icon slots whose image's parent object is the slot that gets shown or hidden.
        /// When a town has more harvests than slots, entry 0 is cloned, so the list needs at least
        /// one entry in that case.
        /// </summary>
        public List<ImageTextPair> harvestImages;

        /// <summary>
        /// An empty set shows every harvest. A non-empty set keeps only the resource types listed
        /// in it.
        /// </summary>
        public SerializableHashSet<ResourceType> harvestsToShow = new SerializableHashSet<ResourceType>();
        public Image offeredResourceImage;
        public Image soughtResourceImage;

        /// <summary>
        /// These three flags decide which sections ActivateAndUpdateForTown redraws. Sections left
        /// off keep whatever they last showed.
        /// </summary>
        public bool showHarvests = false;
        public bool showLogistics = false;
        public bool showPopulation = false;

        [Serializable]
        public struct ImageTextPair
        {
            public Image image;
            public TextMeshProUGUI text;

            public ImageTextPair(Image image, TextMeshProUGUI text)
            {
                this.image = image;
                this.text = text;
            }
        }

        void Awake()
        {
        }

        /// <summary>
        /// Both toggles write the same field, so whichever handler runs last decides the value.
        /// Turning this one off writes 0 even if the downgrade toggle had just stored -1.
        /// </summary>
        public void UpPendingLogistics (bool on)
        {
            if (on)
                town.logistics.pendingLogisticLevelChange = 1;
            else
                town.logistics.pendingLogisticLevelChange = 0;
        }

        public void DownPendingLogistics(bool on)
        {
            if (on)
                town.logistics.pendingLogisticLevelChange = -1;
            else
                town.logistics.pendingLogisticLevelChange = 0;
        }

        /// <summary>
        /// Each step moves the camera 30% of the remaining distance. Unity's Vector3 inequality is
        /// approximate, so from 10 units away the loop ends after about 39 steps (10·0.7^n under
        /// 1e-5). The 100-step limit stops it in any case.
        /// </summary>
        public static async void LerpToTown(Camera cam, Town town)
        {
            // Unity's overloaded null check also catches destroyed camera or town objects.
            if (cam == null || cam.transform == null || town == null) return;

            int patience = 100;
            var targetPos = town.locatedCell.CellToCellCenter();
            // Copying the camera's own z means only x and y move, so the camera keeps its depth.
            targetPos.z = cam.transform.position.z;
            while (patience > 0 && cam.transform.position != targetPos)
            {
                patience--;
                cam.transform.position = Vector3.Lerp(cam.transform.position, targetPos, 0.3f);
                // Yielding lets each step run in a later continuation instead of all steps running
                // in one frame.
                await Task.Yield();

                // The camera or town may have been destroyed while the method was waiting, so they
                // are checked again before the next step.
                if (cam == null || cam.transform == null || town == null) return;
            }
        }

        public void MoveCameraToTown()
        {
            // The async void call is fire-and-forget: this method returns at once while the camera
            // keeps moving.
            LerpToTown(Camera.main, town);
        }

        public void ActivateAndUpdateForTown(Town town)
        {
            gameObject.SetActive(true);

            this.town = town;

            // Cast to int so the neighbouring levels (level ± 1) and the supply-cap lookup can use
            // plain integers.
            int level = (int)town.logistics.level;
            int supplied = town.population;
            bool isCapital = town.isCapital;

            // UPDATE CAPITAL STAR
            // ====================================================================================================

            if (showPopulation)
            {
                if (townCapitalImage)
                {
                    // The star follows the faction's CapitalTown rather than the town's isCapital
                    // flag.
                    townCapitalImage.enabled = (town.ownerFaction.CapitalTown == town);
                }

                // UPDATE TOWN INFO
                // ====================================================================================================
                if (townNameLabel) townNameLabel.text = town.name;
                if (popLabel) popLabel.text = supplied.ToString();
                if (popGrowthLabel)
                {
                    // The custom format shows a sign in every case: 5 gives "+5", -3 gives "-3",
                    // and 0 gives "+0".
                    popGrowthLabel.text = $"{town.popGrowthChangeNextTurn:+#;-#;+0}";
                    popGrowthTooltip.overrideText = (string)new SmartString($"population growth\n{town.popGrowth}/100", null, true);
                    // popGrowth is read as a value out of 100, so 40 gives a fill of 0.4.
                    popGrowthFillerImage.fillAmount = town.popGrowth / 100f;
                    // Moves the filler down by the unfilled share of its height. With a height of
                    // 50 and a fill of 0.4, y becomes -30.
                    popGrowthFillerImage.GetComponent<RectTransform>().anchoredPosition = new Vector2(0, -popGrowthFillerImage.rectTransform.sizeDelta.y * (1 - popGrowthFillerImage.fillAmount));
                }
            }

            // Computed once and shared by the logistics and harvest sections. The harvest filter
            // later only reassigns this local variable.
            town.GetHarvests(out Dictionary<ResourceType, Town.ResourceBalance> harvests);

            // UPDATE LOGISTICS INFO
            if (showLogistics)
            {
                // If the level has no entry, TryGetValue leaves supplyCap at 0. A capital's cap is
                // then set to its population, so the cap checks never flag it.
                town.ownerFaction.LOGISTIC_LEVEL_TO_SUPPLIABLE_CITIZENS.TryGetValue(level, out int supplyCap);
                if (isCapital)
                    supplyCap = supplied;

                int laborProductionCap = town.laborProductionCap;
                int laborContribution = town.laborContribution;
                int laborContributionCap = town.laborContributionCap;

                int selfSufficiency = Town.GetSelfSufficiency(harvests);

                // A capital shows placeholders for transport and white supply figures. Only the
                // labor contribution can turn red.
                if (town.isCapital)
                {
                    //UPDATE PRODUCTIONS
                    if (selfSufficiencyLabel) selfSufficiencyLabel.text = 0.ToString();
                    if (vesselLabel) vesselLabel.text = "-";
                    if (wagonLabel) wagonLabel.text = "-";
                    if (suppliedLabel)
                    {
                        suppliedLabel.text = supplied.ToString();
                        suppliedLabel.color = Color.white;
                    }
                    if (supplyCapLabel)
                    {
                        supplyCapLabel.text = supplyCap.ToString();
                        supplyCapLabel.color = Color.white;
                    }
                    if (laborContributionCapLabel)
                    {
                        laborContributionCapLabel.text = laborContributionCap.ToString();
                        laborContributionCapLabel.color = Color.white;
                    }
                    if (laborContributionLabel)
                    {
                        laborContributionLabel.text = laborContribution.ToString();
                        // The label turns red when the contribution cap is below the production
                        // cap.
                        laborContributionLabel.color = laborContributionCap < laborProductionCap ? MoreColors.warningRed : Color.white;
                    }
                }
                else
                {
                    //UPDATE PRODUCTIONS
                    if (selfSufficiencyLabel)
                    {
                        selfSufficiencyLabel.text = $"{selfSufficiency}";
                        // The label turns red when self-sufficiency plus supply cap falls short of
                        // population. For example, 3 + 10 < 15 turns it red.
                        selfSufficiencyLabel.color = (selfSufficiency + supplyCap) < supplied ? MoreColors.warningRed : Color.white;
                    }
                    if (vesselLabel) vesselLabel.text = $"{town.logistics.assigned_vessels}";
                    if (wagonLabel) wagonLabel.text = $"{town.logistics.assigned_wagons}";
                    if (suppliedLabel)
                    {
                        // The text shows the number of consuming recruits, while the colour
                        // compares the supply cap with the population.
                        suppliedLabel.text = $"{town.consumingRecruits.Count()}";
                        suppliedLabel.color = supplyCap < supplied ? MoreColors.warningRed : Color.white;
                    }
                    if (supplyCapLabel)
                    {
                        supplyCapLabel.text = supplyCap.ToString();
                        supplyCapLabel.color = supplyCap < supplied ? MoreColors.warningRed : Color.white;
                    }
                    if (laborContributionCapLabel)
                    {
                        laborContributionCapLabel.text = laborContributionCap.ToString();
                        laborContributionCapLabel.color = laborContributionCap < laborProductionCap ? MoreColors.warningRed : Color.white;
                    }
                    if (laborContributionLabel)
                    {
                        laborContributionLabel.text = laborContribution.ToString();
                        laborContributionLabel.color = laborContributionCap < laborProductionCap ? MoreColors.warningRed : Color.white;
                    }
                }

                // A blockade takes precedence and shows a red X whatever the level is. Level 0 is
                // shown in orange.
                if (town.logistics.isBlockadedSinceLastUpdate)
                {
                    if (logisticLabel) logisticLabel.text = "<color=\"red\">X";
                }
                else if (level == 0)
                {
                    if (logisticLabel) logisticLabel.text = $"<color=\"orange\">{level}";
                }
                else if (level == 4)
                {
                    if (logisticLabel) logisticLabel.text = level.ToString();
                }
                else
                {
                    if (logisticLabel) logisticLabel.text = level.ToString();
                }

                //UPDATE UPGRADE AND DOWNGRADE INFO
                if (town.logistics.IsEligableToChangeTo(level + 1))
                {
                    // Only the out values are used here; the returned bool is ignored. The values
                    // are negated before formatting, so vesselsNeeded 2 shows "-2", -3 shows "+3",
                    // and 0 shows "-0".
                    town.logistics.HasResourcesToChangeTo(level + 1, out int vesselsNeeded, out int wagonsNeeded);
                    if (upgradeToolTip) upgradeToolTip.overrideText = (string)new SmartString($"{-vesselsNeeded:+#;-#;-0} vessels/{-wagonsNeeded:+#;-#;-0} wagons", null, true);
                    if (upgradeLogisticLevelButton) upgradeLogisticLevelButton.interactable = true;
                }
                else
                {
                    if (upgradeToolTip) upgradeToolTip.overrideText = "-/-";
                    if (upgradeLogisticLevelButton) upgradeLogisticLevelButton.interactable = false;
                }

                if (town.logistics.IsEligableToChangeTo(level - 1))
                {
                    // Uses the same negation as the upgrade tooltip, so vesselsRecovered -1 shows
                    // "+1".
                    town.logistics.HasResourcesToChangeTo(level - 1, out int vesselsRecovered, out int wagonsRecovered);
                    if (downgradeToolTip) downgradeToolTip.overrideText = (string)new SmartString($"{-vesselsRecovered:+#;-#;-0} vessels/{-wagonsRecovered:+#;-#;-0} wagons", null, true);
                    if (downgradeLogisticLevelButton) downgradeLogisticLevelButton.interactable = true;
                }
                else
                {
                    if (downgradeToolTip) downgradeToolTip.overrideText = "-/-";
                    if (downgradeLogisticLevelButton) downgradeLogisticLevelButton.interactable = false;
                }

                // The stored change is -1, 0 or +1 as set by the toggle handlers.
                var pendingLevel = level + town.logistics.pendingLogisticLevelChange;
                if (pendingLevel == level)
                {
                    if (pendingChangeLabel) pendingChangeLabel.text = "";
                    // With no pending change, both toggles are cleared so the display matches the
                    // stored state.
                    if (upgradeLogisticLevelButton) upgradeLogisticLevelButton.isOn = false;
                    if (downgradeLogisticLevelButton) downgradeLogisticLevelButton.isOn = false;
                }
                else
                {
                    if (pendingLevel > level)
                    {
                        if (upgradeLogisticLevelButton) upgradeLogisticLevelButton.isOn = true;
                    }
                    else if (downgradeLogisticLevelButton) downgradeLogisticLevelButton.isOn = true;

                    // Checks the resources for the pending level. When they fall short, the label
                    // turns red and gets a "!".
                    if (town.logistics.HasResourcesToChangeTo(pendingLevel, out _, out _))
                    {
                        // A pending change of +1 shows "(+1)" and -1 shows "(-1)".
                        if (pendingChangeLabel) pendingChangeLabel.text = $"({pendingLevel - level:+#;-#})";
                    }
                    else //this is pretty much impossible
                    {
                        if (pendingChangeLabel) pendingChangeLabel.text = $"<color=\"red\">({pendingLevel - level:+#;-#}!)";
                    }
                }
            }

            // harvest
            if (showHarvests)
            {
                // sought
                if (soughtResourceImage)
                {
                    // Capitals never show a sought resource.
                    if (isCapital)
                        soughtResourceImage.gameObject.SetActive(false);
                    else
                    {
                        ResourceType soughtResource = town.GetSoughtResource(harvests);
                        // If the result tests false, the icon is hidden instead of showing an old
                        // sprite.
                        if (soughtResource)
                        {
                            soughtResourceImage.sprite = soughtResource.sprite;
                            soughtResourceImage.gameObject.SetActive(true);
                        }
                        else
                            soughtResourceImage.gameObject.SetActive(false);
                    }
                }

                // resource
                if (harvestsToShow.Count > 0)
                    harvests = harvests.Where(x => harvestsToShow.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value);

                // count is captured before the loop, so slots cloned during the loop are not
                // hidden by the loop below.
                int i = 0, count = harvestImages.Count;
                foreach (var harvest in harvests)
                {
                    // Slots that already exist are reused: the sprite is set, the slot is shown
                    // and its text is refreshed.
                    if (i < count)
                    {
                        harvestImages[i].image.sprite = harvest.Key.sprite;
                        harvestImages[i].image.transform.parent.gameObject.SetActive(true);

                        int transported = harvest.Value.transported;
                        int harvested = harvest.Value.harvested;
                        int transportCap = harvest.Value.transportCapacity;

                        // For 4 transported out of 6 harvested, this shows "4" followed by a
                        // smaller "/6".
                        harvestImages[i].text.text = $"{transported}<size=67%>/{harvested}";
                        // The text turns orange when transport exceeds capacity, for example 12
                        // transported against a capacity of 10.
                        harvestImages[i].text.color = transported > transportCap ? new Color(1, 0.6f, 0) : Color.white;
                    }
                    else
                    {
                        // Clones slot 0's parent under the same container. The clone's text is set
                        // from harvest.Value.ToString() with no colour; it gets the
                        // transported/harvested format on a later call, once it falls within
                        // count.
                        var newImage = Instantiate(harvestImages[0].image.transform.parent, harvestImages[0].image.transform.parent.parent).GetComponentInChildren<Image>();
                        var newText = newImage.GetComponentInChildren<TextMeshProUGUI>();
                        newImage.sprite = harvest.Key.sprite;
                        newText.text = harvest.Value.ToString();

                        harvestImages.Add(new ImageTextPair(newImage, newText));
                    }
                    i++;
                }

                // Hides the slots left over after the harvests were laid out. For example, 5 slots
                // and 3 harvests hide slots 3 and 4.
                for (int j = i; j < count; j++)
                {
                    harvestImages[j].image.transform.parent.gameObject.SetActive(false);
                }
            }
        }
    }
}
