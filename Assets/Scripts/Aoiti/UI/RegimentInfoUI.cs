/*
 * Draws one regiment's per-recruit bars (hit, action, and optionally discipline points) and greys
 * out exhausted recruits. OnGUI hides the canvas unless the local player's perceived map lists the
 * regiment as visible, and refreshes only visible regiments. Bar slot i belongs to recruit i.
 */
using Aoiti.Parties;
using UnityEngine;

namespace Aoiti.UI{
public class RegimentInfoUI : MonoBehaviour
{
    [SerializeField] RectTransform[] HPsprites;
    [SerializeField] RectTransform[] APsprites;
    [SerializeField] RectTransform[] DPsprites;
    [SerializeField] bool showDP;
    [SerializeField] Regiment regiment;
    [SerializeField] Canvas canvas;
    /// <summary>
    /// Full bar width; each bar is its stat's fraction of this.
    /// </summary>
    const float UI_BAR_START_SIZE = 18f;

    private void Awake() {
        // Overrides any Inspector-assigned canvas with the first one found on this object or its
        // children.
        canvas = GetComponentInChildren<Canvas>();
    }

    private void Start() {
        
    }

    public void UpdateSiluetteColors(){
        foreach (Recruit recruit in regiment.recruits) {
            // Recruits with no action points left are tinted grey; all others are reset to white,
            // so the tint clears once points return.
            if (recruit.remainingActionPoints==0){
                recruit.renderer.color = new Color(0.75f,0.75f,0.75f);
            }
            else{
                recruit.renderer.color = Color.white;
            }
        }
    }

    public void UpdateBars(){
        Recruit[] recruits = regiment.recruits;
        int numrecruits = recruits.Length;
        for (int i = 0; i < numrecruits; i++){
            // Width is remaining/base × 18, capped at 18 but not floored: 2 of 4 points gives 9,
            // while 12 of 10 gives 21.6, clamped to 18. Height is kept.
            APsprites[i].sizeDelta = new Vector2(Mathf.Min(UI_BAR_START_SIZE,(float)recruits[i].remainingActionPoints/recruits[i].type.baseActionPoints*UI_BAR_START_SIZE),APsprites[i].sizeDelta.y);
            HPsprites[i].sizeDelta = new Vector2(Mathf.Min(UI_BAR_START_SIZE,(float)recruits[i].remainingHitpoints/recruits[i].type.maxHitpoints*UI_BAR_START_SIZE),HPsprites[i].sizeDelta.y);
            if (showDP){
                DPsprites[i].sizeDelta = new Vector2(Mathf.Min(UI_BAR_START_SIZE,(float)recruits[i].remainingDisciplinePoints/recruits[i].type.maxDisciplinePoints*UI_BAR_START_SIZE),DPsprites[i].sizeDelta.y);
            }
            HPsprites[i].gameObject.SetActive(true);
            APsprites[i].gameObject.SetActive(true);
            if (showDP){
                DPsprites[i].gameObject.SetActive(true);
            }
        }
        // Slots from the recruit count up to index 2 are switched off, so each sprite array needs
        // at least three entries; with one recruit, slots 1 and 2 hide.
        for (int i = numrecruits; i < 3; i++){
            APsprites[i].gameObject.SetActive(false);
            HPsprites[i].gameObject.SetActive(false);
            if (showDP){
                DPsprites[i].gameObject.SetActive(false);
            }
        }
    }
    
    private void OnGUI() {
        bool isRegimentVisible = GameManager.main.localPlayer.perceptedMap.visibleRegiments.Contains(regiment);
        canvas.enabled = isRegimentVisible;
        if (isRegimentVisible){
            UpdateBars();
            UpdateSiluetteColors();
        }
    }

    private void DrawByMesh(){
        Recruit[] recruits = regiment.recruits;
        int numrecruits = recruits.Length;
        foreach (var recruit in recruits){
            Vector2 pos = Camera.main.WorldToScreenPoint(recruit.transform.position);
            Rect apBar = new Rect(pos.x, Camera.main.pixelHeight - pos.y, 16, 16);
        }
    }
}
}
