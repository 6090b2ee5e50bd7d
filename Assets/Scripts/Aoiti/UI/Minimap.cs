/*
 * Draws a live minimap into a UI RawImage and lets the pointer use it. Start takes one texture
 * from the map, and LateUpdate then redraws that same texture on a timer through UpdateMinimap.
 * Each redraw repaints the map, blinks any highlighted faction, outlines the camera view and
 * resizes the rect to the texture's shape. Moving the pointer looks up the faction colour under it
 * for the tooltip, while clicks and drags turn the position into a map cell and move the camera
 * there.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


namespace Aoiti.UI{
public class Minimap : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerMoveHandler {

    /// <summary>
    /// Set in Awake only by an instance flagged mainMinimap; a later flagged instance destroys the
    /// earlier one's component and takes over.
    /// </summary>
    public static Minimap main;
    [SerializeField] int MINIMAPUPDATEFREQUENCY_MS = 250;
    [SerializeField] float MINIMAPUPDATEFREQUENCY = 0.25f;

    public float aspectRatioMultiplier = 1.73f;

    [SerializeField] bool showCameraView = true;
    [SerializeField] bool drawUnits = true;
    [SerializeField] bool evaluateFOW = true;

    public bool moveCameraOnClick = true;
    public bool TooltipFactions = true;

    RawImage image;
    Texture2D minimapTex;
    float aspectRatio;

    RectTransform rectTransform;
    public FilterMode minimapFiltermode;
    Canvas canvas;
    [SerializeField] bool mainMinimap;

    public Faction highlightedFaction;

    [SerializeField] ToolTipUI toolTipUI;

    private void Awake() {
        image = GetComponent<RawImage>();
        rectTransform = GetComponent<RectTransform>();
        canvas = GetComponentInParent<Canvas>();
        if (mainMinimap) {
            if (main != null) {
                DestroyImmediate(main);
            }
            main = this;
        }
    }

    private void Start() {
        Texture.allowThreadedTextureCreation = true;
        // The texture comes from Map.main, so the map must exist before this Start runs.
        minimapTex = Map.main.GenerateMinimapTexture();
        minimapTex.filterMode = minimapFiltermode;
        image.texture = minimapTex;
    }

    /// <summary>
    /// Holds seconds, and LateUpdate multiplies by 1000 before comparing with the millisecond
    /// period. At 60 fps with a 250 ms period, the redraw fires on about the sixteenth frame and
    /// the count restarts at zero.
    /// </summary>
    float msSinceLastUpdate = 0;
    public void LateUpdate() {
        msSinceLastUpdate += Time.deltaTime;
        // While unfocused, time keeps accumulating, so the first focused frame redraws at once.
        if (msSinceLastUpdate*1000 > MINIMAPUPDATEFREQUENCY_MS && Application.isPlaying && Application.isFocused) {
            msSinceLastUpdate = 0;
            UpdateMinimap();
            minimapTex.Apply();
        }
    }

    /// <summary>
    /// Attempts to convert a screen position to a pixel coordinate on the minimap texture.
    /// </summary>
    /// <param name="screenPos">The screen position (e.g., from PointerEventData.position).</param>
    /// <param name="pixelX">The resulting pixel X coordinate on the texture.</param>
    /// <param name="pixelY">The resulting pixel Y coordinate on the texture.</param>
    /// <returns>True if the screen position is within the minimap rect, otherwise false.</returns>
    private bool TryGetMinimapPixelFromScreenPos(Vector2 screenPos, out int pixelX, out int pixelY)
    {
        pixelX = pixelY = 0;
        if (minimapTex == null)
        {
            return false;
        }

        Vector2 localPoint;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, screenPos, canvas.worldCamera, out localPoint))
        {
            return false;
        }

        Rect rect = rectTransform.rect;
        if (localPoint.x < rect.xMin || localPoint.x > rect.xMax ||
            localPoint.y < rect.yMin || localPoint.y > rect.yMax)
        {
            return false;
        }

        // Normalising against the rect's own bounds makes pivot and anchors irrelevant. Example:
        // 100 units into a 200-wide rect gives 0.5, which is pixel 64 of 128; a point exactly on
        // xMax gives 128 and is clamped to 127.
        float normalizedX = (localPoint.x - rect.xMin) / rect.width;
        float normalizedY = (localPoint.y - rect.yMin) / rect.height;

        pixelX = Mathf.Clamp(Mathf.FloorToInt(normalizedX * minimapTex.width), 0, minimapTex.width - 1);
        pixelY = Mathf.Clamp(Mathf.FloorToInt(normalizedY * minimapTex.height), 0, minimapTex.height - 1);
        return true;
    }

    /// <summary>
    /// Updates the tooltip with the faction color under the pointer.
    /// </summary>
    public void OnPointerMove(PointerEventData eventData)
    {
        if (!TooltipFactions) return;

        if (!TryGetMinimapPixelFromScreenPos(eventData.position, out int pixelX, out int pixelY))
        {
            return;
        }

        // Only RGB is compared, against each faction in order, and the first match wins; a pixel
        // that matches no faction clears the override to an empty string.
        Color32 pixelColor = minimapTex.GetPixel(pixelX, pixelY);
        if (GameManager.main.allFactions.FirstOrNot(f => ((Color32)f.color).CompareRGB(pixelColor), out var faction))
        {
            toolTipUI.overrideText = faction.naming.noun;
        }
        else
        {
            toolTipUI.overrideText = "";
        }
    }

    [Obsolete("Abandoned for map update in LastUpdate.")]
    public async Task StartAsyncUpdateMinimap(){
        Texture.allowThreadedTextureCreation = true;
        minimapTex = Map.main.GenerateMinimapTexture();
        minimapTex.filterMode = minimapFiltermode;
        image.texture = minimapTex;
        while (Application.isPlaying){
            if (Application.isFocused){
                UpdateMinimap();
                minimapTex.Apply();
            }
            await Task.Delay(MINIMAPUPDATEFREQUENCY_MS);
        }
    }

    bool _blinkState = false;
    void UpdateMinimap(){
        // The colour is scaled by 1.2 and 0.8 on alternate redraws, so with a 250 ms period the
        // highlight pulses twice a second.
        if (highlightedFaction){
            Map.main.RedrawMinimapTexture(ref minimapTex,
                DrawUnits:drawUnits,
                highlightedFaction:highlightedFaction,
                highlightColor: _blinkState? highlightedFaction.color*1.2f : highlightedFaction.color*0.8f,
                evaluateFOW);
            _blinkState = ! _blinkState;
        }
        else{
            Map.main.RedrawMinimapTexture(ref minimapTex, DrawUnits:drawUnits, evaluateFOW:evaluateFOW);
        }
        if (showCameraView){
            DrawCameraOnMinimap(ref minimapTex);
        }
        ResetAspectRatioForMap(minimapTex);
    }

    void ResetAspectRatioForMap(Texture2D minimapTex){
        // Example: a 100x50 texture with multiplier 1.73 gives 50/173 ≈ 0.289, so a rect 300 wide
        // becomes about 86.7 tall; only the height changes.
        aspectRatio = (float)minimapTex.height/(minimapTex.width * aspectRatioMultiplier);
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x,rectTransform.sizeDelta.x*aspectRatio);
    }

    void DrawCameraOnMinimap(ref Texture2D minimapTex){
        // Screen corners become map cells shifted by the map origin, so the origin cell is pixel
        // (0,0).
        Vector3Int bottomLeft = Map.main.WorldToCell(Camera.main.ScreenToWorldPoint(Vector2.zero)) - Map.main.origin;
        Vector3Int topRight = Map.main.WorldToCell(Camera.main.ScreenToWorldPoint(new Vector2(Camera.main.pixelWidth,Camera.main.pixelHeight))) - Map.main.origin;

        // Horizontal edges stop short of topRight.x, but the vertical loop runs through topRight.y
        // on both columns, so all four corners are filled.
        for (int i = bottomLeft.x; i < topRight.x; i++){
            minimapTex.SetPixel(i,bottomLeft.y,Color.black);
            minimapTex.SetPixel(i,topRight.y,Color.black);
        }
        for (int i = bottomLeft.y; i < topRight.y+1; i++){
            minimapTex.SetPixel(bottomLeft.x,i,Color.black);
            minimapTex.SetPixel(topRight.x,i,Color.black);
        }
        minimapTex.Apply();
    }

    public void OnPointerDown(PointerEventData eventData){
        if (!moveCameraOnClick){
            return;
        }
        Vector2 relpos;
        // The local point is treated as lying between minus the size and zero, so adding sizeDelta
        // and dividing by it gives 0..1. Example: width 200 and x -50 give 0.75, which is pixel 96
        // of 128 before the origin offset.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform,eventData.position,canvas.worldCamera,out relpos);

        if (relpos.x < -rectTransform.rect.width || relpos.y < -rectTransform.rect.height){
            return;
        }

        relpos.x += rectTransform.sizeDelta.x;
        relpos.y += rectTransform.sizeDelta.y;

        relpos.x /= rectTransform.sizeDelta.x;
        relpos.y /= rectTransform.sizeDelta.y;

        relpos.x *= minimapTex.width;
        relpos.y *= minimapTex.height;

        CameraController.main.SetCameraPos(Map.main.origin + new Vector3Int((int)relpos.x,(int)relpos.y,0));
    }

    public void OnDrag(PointerEventData eventData){
        // Dragging repeats the click handling, so the camera follows the pointer.
        OnPointerDown(eventData);
    }
}
}
