/*
 * Renders one recruitment option in a town's recruitment list as a toggle. Setup fills in the
 * icons, colours and a rich-text cost line from a Shorthand_Recruitment, and picks a tooltip that
 * gives the first reason the option is blocked. SetQueuedRecruitment passes either this button's
 * recruitment or null to InTownRecruitmentManager.SetRecruitment, so a town has at most one queued
 * recruitment. The pointer callbacks keep isPressed true only between a press and the next release
 * or exit.
 */
using Aoiti.Parties;
using Aoiti.UI;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using PrivaDex;

public class InTownRecruitmentButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public Toggle button;
    public TextMeshProUGUI text;
    public Image outputImage;
    public Image inputImage;
    public Image arrowImage;
    public Image checkBackgroundImage;
    public Animator animator;
    public ToolTipUI toolTipUI;

    public Color shadeColor;
    public Color normalFontColor;
    public Color unavailableFontColor;

    public Image unavailableInputRecCrossImage;
    public Recruitment recruitment;
    public bool isPressed { get; private set; }

    /// <summary>
    /// The manager calls this on every refresh with the shortfalls it has already worked out. The
    /// available flag drives all shading and interactability, but only missingRecruit drives the
    /// cross image. A queued recruitment forced to available can therefore still show the cross.
    /// </summary>
    public void Setup(InTownRecruitmentManager.Shorthand_Recruitment sp,
        bool available,
        bool isOn,
        List<Aoiti.Industry.ResourceType> missingResources,
        RecruitType missingRecruit,
        int missingWealth)
    {
        recruitment = sp.recruitment;

        outputImage.sprite = sp.outputRec?.sprite;
        outputImage.SetNativeSize();
        outputImage.color = available ? Color.white : shadeColor;

        inputImage.sprite = sp.inputRec?.sprite;
        inputImage.SetNativeSize();
        inputImage.color = available ? Color.white : shadeColor;

        arrowImage.color = available ? Color.white : shadeColor;
        checkBackgroundImage.enabled = available;
        // SetIsOnWithoutNotify sets the state from the town without notifying the toggle's
        // listeners.
        button.SetIsOnWithoutNotify(isOn);
        text.color = available ? normalFontColor : unavailableFontColor;
        button.interactable = available;
        unavailableInputRecCrossImage.enabled = missingRecruit != null;

        if (available)
        {
            // Example: inputResources [(Wood,2)] with goldcost 50 gives the second line "2 <sprite
            // name=Wood> 50 <sprite name=coin></color>". Names that are missing fall back to
            // "Unknown".
            text.text = (sp.outputRec?.recruitName.SKTranslateFromString() ?? "Unknown") + "\n<size=100%>" +
                string.Format("{0} {1} <sprite name=coin></color>",
                string.Join(" ", sp.inputResources.Select(x => string.Format("{0} <sprite name={1}>", x.Value, x.Key?.name))),
                sp.goldcost);
            toolTipUI.overrideText = (string)new SmartString($"Creates {sp.outputRec?.recruitName ?? "Unknown"} from {sp.inputRec?.recruitName ?? "Unknown"}");
        }
        else
        {
            text.text = (sp.outputRec?.recruitName.SKTranslateFromString() ?? "Unknown".SKTranslateFromString()) + "\n<size=100%>" +
                string.Format("{0} {1}{2} <sprite name=coin>",
                string.Join(" ", sp.inputResources.Select(x => string.Format("{0}{1} <sprite name={2}></color>", missingResources.Contains(x.Key) ? "<color=red>" : "", x.Value, x.Key?.name))),
                missingWealth > 0 ? "<color=red>" : "",
                sp.goldcost);

            // The tooltip gives one reason, in this priority: missing recruit, then missing
            // resources, then missing gold. If none of these applies, it falls back to a generic
            // "Unavailable".
            string str = missingRecruit ? new SmartString(false, "Requires {0}, none available", new object[] { recruitment.inputRecruitType?.recruitName ?? "Unknown" }).ToString(false) :
                (string)(missingResources.Any() ? new SmartString($"Insufficient {string.Join(", ", missingResources.Select(x => x.name.SKTranslateFromString()))}") :
                missingWealth > 0 ? new SmartString($"Insufficient gold {missingWealth} more required") : (SmartString)"Unavailable".SKTranslateFromString());
            toolTipUI.overrideText = str;
        }
    }

    public void SetQueuedRecruitment()
    {
        // Turning the toggle on queues this button's recruitment on the selected town. Turning it
        // off clears the queue, whatever was queued.
        if (button.isOn)
            InTownRecruitmentManager.SetRecruitment(recruitment);
        else
            InTownRecruitmentManager.SetRecruitment(null);
    }

    //// POINTER ////
    public void OnPointerEnter(PointerEventData eventData) { }
    /// <summary>
    /// Leaving the button counts as a release, so isPressed does not stay true when the pointer is
    /// dragged off before being lifted.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData) { isPressed = false; }

    //// Pointer - Animation ////
    public void SetupAnimationState()
    {
        // Sets one of the two animator flags to true, depending on interactability. Neither flag
        // is cleared here.
        if (button.interactable)
            animator.SetBool("Normal", true);
        if (!button.interactable)
            animator.SetBool("Disabled", true);
    }
    public void OnPointerDown(PointerEventData eventData) { isPressed = true; }
    public void OnPointerUp(PointerEventData eventData) { isPressed = false; }
}
