/*
 * Fills one town's row in the recruits view: name, capital mark, population, training indicator,
 * building icons and recruit icons. Clicks mark the town as selected in a static field shared with
 * the view. The two icon lists act as growable buffers, cloning their first image when a town
 * needs more and hiding the surplus. A separate static routine slides a camera toward a town over
 * several frames.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Maps;
using Aoiti.Parties;
using System.Linq;
using Aoiti;
using UnityEngine.UI;
using System;
using EasyButtons;
using UnityEngine.EventSystems;
using TMPro;

using System.Threading.Tasks;

using UnityEngine.Assertions;

public class Book_TownRecruitsUI : MonoBehaviour, IPointerClickHandler
{
    public Town town;

    [SerializeField]
    private Image capitalImage;
    [SerializeField]
    private TextMeshProUGUI townNameLabel;
    public TextMeshProUGUI townPopulationLabel;

    [SerializeField]
    private List<Image> buildingImages;

    [SerializeField]
    private Image shade;
    [SerializeField]
    private Button selectionButton;
    [SerializeField]
    private Image selectionIndicator;

    [SerializeField]
    private List<Image> recruitImages;

    [SerializeField]
    private Image trainingInProgress;

    public void SetupForTown(Town town)
    {
        this.town = town;
        // Optional labels are skipped when unassigned in the inspector.
        if (townNameLabel)
        {
            townNameLabel.text = town.name;
        }
        if (capitalImage)
        {
            capitalImage.gameObject.SetActive(town.isCapital);
        }
        if (townPopulationLabel)
        {
            townPopulationLabel.text = town.population.ToString();
        }
        if (trainingInProgress)
        {
            trainingInProgress.enabled = town.queuedRecruitment != null;
        }
        // The selection mark shows only for the selected town, and only while the local player
        // owns it.
        selectionIndicator.enabled = Book_TownRecruitsView.selectedTown == town && town.ownerFaction == GameManager.main.localPlayer;
        {
            int bufferSize = buildingImages.Count;
            int requiredSize = town.buildings.Count;
            // Example: with 2 images and 4 buildings, images 0-1 are reused and two clones are
            // appended; a later town with 1 building hides images 1-3. Growing needs at least one
            // image in the list to clone.
            for (int i = 0; i < requiredSize; i++)
            {
                if (i < bufferSize)
                {
                    buildingImages[i].sprite = town.buildings[i].sprite;
                    buildingImages[i].gameObject.SetActive(true);
                }
                else
                {
                    var x = Instantiate(buildingImages[0], buildingImages[0].transform.parent);
                    buildingImages.Add(x);
                    bufferSize++;
                    x.sprite = town.buildings[i].sprite;
                    x.gameObject.SetActive(true);
                }
            }
            for (int i = requiredSize; i < bufferSize; i++)
            {
                buildingImages[i].gameObject.SetActive(false);
            }
        }

        var baseAgentTrait = GameManager.main.All.BaseAgentTrait;
        var baseUnitTrait = GameManager.main.All.BaseUnitTrait;
        // Lazy query: Count and every ElementAt below re-run the filter from the start.
        var allRelevantRecruits = town.allRecruits.Where(x => x.HasTrait(baseUnitTrait) || x.HasTrait(baseAgentTrait));
        {
            int bufferSize = recruitImages.Count();
            int requiredSize = allRelevantRecruits.Count();
            for (int i = 0; i < requiredSize; i++)
            {
                if (i < bufferSize)
                {
                    var recruit = allRelevantRecruits.ElementAt(i);
                    recruitImages[i].sprite = recruit.type.sprite;
                    recruitImages[i].gameObject.SetActive(true);
                }
                else
                {
                    var x = Instantiate(recruitImages[0], recruitImages[0].transform.parent);
                    recruitImages.Add(x);
                    bufferSize++;
                    var recruit = allRelevantRecruits.ElementAt(i);
                    x.sprite = recruit.type.sprite;
                    x.gameObject.SetActive(true);
                }
            }
            for (int i = requiredSize; i < bufferSize; i++)
            {
                recruitImages[i].gameObject.SetActive(false);
            }
        }
        
    }

    /// <summary>
    /// Each step moves the camera 30% of the remaining distance and yields so the next step runs
    /// later; patience caps it at 100 steps. Example: from 10 units away the gap is 10·0.7^n, which
    /// falls under the 1e-5 tolerance of Vector3 inequality after about 39 steps.
    /// </summary>
    public static async void LerpToTown(Camera cam, Town town)
    {
        if (cam == null || cam.transform == null || town == null)
        {
            return;
        }

        int patience = 100;

        var targetPos = town.locatedCell.CellToCellCenter();
        // Keeps the camera's own depth so only x and y move.
        targetPos.z = cam.transform.position.z;

        while (patience > 0 && cam.transform.position != targetPos)
        {
            patience--;

            cam.transform.position = Vector3.Lerp(cam.transform.position, targetPos, 0.3f);

            await Task.Yield();

            // The camera or town may be destroyed while waiting, so the checks are repeated after
            // every yield.
            if (cam == null || cam.transform == null || town == null)
            {
                return;
            }
        }
    }

    public void MoveCameraToTown()
    {
        if (Camera.main != null && town != null)
        {
            // Not awaited; the move continues on its own across frames.
            LerpToTown(Camera.main, town);
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        Book_TownRecruitsView.selectedTown = this.town;
    }
}
