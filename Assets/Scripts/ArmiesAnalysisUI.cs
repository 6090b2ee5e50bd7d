/*
 * Lists one entry per regiment across the local player's parties, refilled from a pool on each GUI
 * call while enabled, and slides the scroll view in or out.
 */
using Aoiti;
using Aoiti.Factions;
using Aoiti.Parties;
using Aoiti.S3L;
using Aoiti.Troops;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static AoitiExtensions;

public class ArmiesAnalysisUI : MonoBehaviour
{
    goPool<RegimentBriefInfoUI> pool;
    public RegimentBriefInfoUI referenceInfoUI;
    public RectTransform scrollView;

    void Start()
    {
        pool = new goPool<RegimentBriefInfoUI>(referenceInfoUI.gameObject, 5);
        // Hidden after serving as the pool's template.
        referenceInfoUI.gameObject.SetActive(false);

    }
    void OnGUI()
    {
        pool.Clear();
        foreach (var party in GameManager.main.localPlayer.parties)
        {
            foreach (var regiment in party.regiments)
            {
                pool.Get(out var riui);
                riui.UpdateForRegiment(regiment);
            }
        }
        pool.SetAllActiveAndInactive();
    }

    public void ToggleScrollView(bool active)
    {
        if (active)
        {
            scrollView.LeanMoveLocalY(0, 1f).setEaseOutCubic();
            // Unity skips OnGUI on disabled components, so this toggle starts or stops the
            // refreshing.
            enabled = true;
        }
        else
        {
            // Offsetting by the view's own height slides it out of sight.
            scrollView.LeanMoveLocalY(scrollView.rect.height, 1f).setEaseOutCubic();
            enabled = false;
        }
    }
}
