/*
 * Shows details of the map cell under the mouse and highlights that cell. Each OnGUI call returns
 * early while the pointer is over a UI element. Otherwise it stores the hovered cell and fills the
 * text fields from the local player's perceived map: terrain, improvements, roads and river,
 * resource output, owning town, logistics level, defense bonus and visibility. Cells the player
 * has not visited show "undiscovered terrain" and dashes instead. LateUpdate draws the highlight
 * quad at whatever cell OnGUI last stored, so the two methods communicate only through
 * hoveredCell.
 */
using System;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using PrivaDex;
using TMPro;
using UnityEngine;

namespace Aoiti.UI
{
    public class InfoWindow : MonoBehaviour
    {
        [SerializeField] TextMeshProUGUI topologyInfoText;
        [SerializeField] TextMeshProUGUI improvementInfoText;
        [SerializeField] TextMeshProUGUI productionInfoText;
        [SerializeField] TextMeshProUGUI ownershipInfoText;
        [SerializeField] TextMeshProUGUI logisticText;
        [SerializeField] TextMeshProUGUI defenseBonusText;
        [SerializeField] TextMeshProUGUI visiblityText;
        [SerializeField] TextMeshProUGUI RegimentInfo;

        /// <summary>
        /// Passed with scale to UIManager.GenerateQuad as the quad's x and y offsets; scale
        /// supplies its width and height.
        /// </summary>
        [SerializeField] Vector2 offset;
        [SerializeField] Vector2 scale;
        private Mesh quadMesh;

        // Start is called before the first frame update
        void Start()
        {
        }

        /// <summary>
        /// Shared between OnGUI, which writes it, and LateUpdate, which draws there; while the
        /// pointer is over UI it keeps its last value, so the highlight stays on the last map cell.
        /// </summary>
        Vector3Int hoveredCell = new Vector3Int();
        void OnGUI()
        {
            // Returning here also leaves every text field showing the previous cell's data.
            if (UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject()) return; //If GUI, cancel

            hoveredCell = Map.main.MouseToCell();
            Vector3 v3 = Map.main.CellToWorld(hoveredCell);

            Faction PLFaction = GameManager.main.localPlayer;

            // Details come only from the player's own visited set, so unexplored cells reveal
            // nothing.
            if (PLFaction.perceptedMap.visitedMap.Contains(hoveredCell))
            {
                topologyTile topology = Map.main.GetTopologyTile(hoveredCell);
                roadTile road = Map.main.GetRoadTile(hoveredCell);
                riverTile river = Map.main.GetRiverTile(hoveredCell);
                improvementTileBase improvement = Map.main.GetImprovementTile(hoveredCell);
                Town ownedByTown = Map.main.GetCellOwnerTown(hoveredCell);
                // Read through the player's perceived map, so this can be null even where the real
                // map has a resource.
                ResourceType resource = Map.main.GetResourceAt(hoveredCell, PLFaction.perceptedMap);
                int baseProduction = 0; int bonusProduction = 0;
                bool mismatching = false;
                bool noVisibleResource = false;
                // Production figures stay 0 and mismatching stays false when no resource is seen.
                if (resource)
                {
                    Map.main.GetBaseProductionAt(hoveredCell, out var _, out baseProduction);
                    bonusProduction = Map.main.GetBonusProductionAt(hoveredCell, resource);
                    // Flags an extraction site whose pastureCollections has no entry for the
                    // resource on this cell.
                    mismatching = improvement is extractionSiteTile && !((extractionSiteTile)improvement).pastureCollections.ContainsKey(resource);
                }
                // Set even when no resource is seen, so an extraction site on an empty-looking
                // cell gets its own warning.
                noVisibleResource = improvement is extractionSiteTile && resource == null;

                Regiment regiment = Regiment.GetRegimentAt(hoveredCell);
                if (!PLFaction.perceptedMap.visibleRegiments.Contains(regiment)) regiment = null;

                topologyInfoText.text = (string)new SmartString($"{topology?.definition ?? "Unknown".SKTranslateFromString()}");
                // The separators depend on which parts exist: improvement, road and river give
                // "definition, roads, river"; only a river gives "river"; none of them gives "-".
                improvementInfoText.text = (string)new SmartString($"{(improvement ? improvement.definition : "")}{(improvement && road ? ", " : "")}{(road ? "roads".SKTranslateFromString() : "")}{(river && (road || improvement) ? ", " : "")}{(river ? "river".SKTranslateFromString() : "")}{(river || road || improvement ? "" : "-")}");
                // With base 2 and bonus 1 on a mismatched site this reads "Name: 2+1 mismatched
                // building", with only the last two words in red.
                productionInfoText.text = (string)new SmartString((RawString)(resource ? $"{resource.name.SKTranslateFromString()}: {baseProduction}+{(mismatching ? new SmartString($"{bonusProduction} <color=red>mismatched building</color>").ToString(false) : (object)bonusProduction)}" : noVisibleResource ? "<color=red>no visible resource</color>".SKTranslateFromString() : "-"));
                ownershipInfoText.text = (string)new SmartString((RawString)(ownedByTown ? ownedByTown.name + ", " + ownedByTown.ownerFaction.naming.noun.SKTranslateFromString() : "-"));
                logisticText.text = $"{(ownedByTown ? $"{ownedByTown.logistics.level}" : $"-")}";
                defenseBonusText.text = $"{Map.main.GetDefensiveBonusAt(hoveredCell)}";
                // The fog value is shown inverted, to at most three decimals: fog 0.25 shows
                // "0.75", and a cell missing from FOWMap defaults to 1 and shows "0".
                visiblityText.text = $"{(1 - PLFaction.perceptedMap.FOWMap.GetValueOrDefault(hoveredCell, defaultValue: 1)):0.###}";
            }
            else
            {
                topologyInfoText.text = "undiscovered terrain".SKTranslateFromString();
                improvementInfoText.text = "-";
                productionInfoText.text = "-";
                ownershipInfoText.text = "-";
                logisticText.text = "-";
                defenseBonusText.text = "-";
                visiblityText.text = "-";
            }
        }

        private void LateUpdate()
        {
            // The quad is rebuilt every LateUpdate from the current scale and offset fields.
            quadMesh = UIManager.GenerateQuad(scale.x, scale.y, offset.x, offset.y);
            // Graphics.DrawMesh draws only for the current frame, so this call has to run every
            // frame to keep the highlight visible.
            Graphics.DrawMesh(quadMesh, Map.main.CellToWorld(hoveredCell), UnityEngine.Quaternion.identity, material: UIManager.main.hoveredCellMaterial, layer: 0);
        }
    }
}
