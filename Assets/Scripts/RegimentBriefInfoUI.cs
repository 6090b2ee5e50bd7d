/*
 * Shows up to three recruit sprites and a name tooltip for one regiment, and on click selects and
 * focuses that regiment if it belongs to the local player.
 */
using Aoiti.Traits;
using Aoiti.Parties;
using Aoiti.UI;
using Aoiti;

using System.Linq;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using PrivaDex;

public class RegimentBriefInfoUI : MonoBehaviour, IPointerClickHandler
{
	public Image[] recImages;
	private Regiment regiment;
	public ToolTipUI toolTip;
	public void OnPointerClick(PointerEventData eventData)
	{
		// Relies on UpdateForRegiment having stored regiment first.
		if(regiment.party.faction == GameManager.main.localPlayer)
		{
			TestMoveArmy.main.selectedRegiment = regiment;
			FollowSelectedRegiment.main.StartFocus(regiment);
		}
	}

    public void UpdateForRegiment(Regiment regiment)
	{
        this.regiment = regiment;

        Recruit[] recruits = regiment.recruits;
        for(int i = 0; i < recruits.Length; i++){
            recImages[i].color = recruits[i].renderer.color;
            recImages[i].sprite = recruits[i].renderer.sprite;
            recImages[i].SetNativeSize();
            recImages[i].enabled = true;
        }

        // Slots past the recruit count are hidden, so two recruits disable slot 2; recImages needs
        // at least three entries.
        for (int i = recruits.Length; i < 3; i++)
        {
            recImages[i].enabled = false;
        }	
        // Null, dead and typeless recruits are left out of the newline-separated translated names.
        toolTip.overrideText = string.Join("\n", recruits.Where(x => x != null && !x.died && x.type != null).Select(x => x.type.recruitName.SKTranslateFromString()));
    }
}
