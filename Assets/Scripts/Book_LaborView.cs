/*
 * Shows the local player's unemployed, employed and training labor counts, refreshed every frame.
 */
using Aoiti.Factions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Book_LaborView : MonoBehaviour, IBook_Content
{
    [SerializeField] TextMeshProUGUI unemployedLaborText;
    [SerializeField] TextMeshProUGUI employedLaborText;
    [SerializeField] TextMeshProUGUI trainedLaborText;
    private void Update()
    {
        UpdateForFaction(GameManager.main.localPlayer);
    }
    public void UpdateForFaction(Faction faction)
    {
        // Employed labor comes from the production queue, and trained labor from the recruitment
        // queue.
        unemployedLaborText.text = $"{faction.availableLabor}";
        employedLaborText.text = $"{faction.GetLaborInProductionQueue()}";
        trainedLaborText.text = $"{faction.GetLaborInRecruitmentQueue()}";
    }
}
