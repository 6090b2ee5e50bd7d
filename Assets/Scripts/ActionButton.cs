/*
 * Runs an ability on a list of commands when the button is clicked, after clearing the selected
 * regiment's last move command. A toggle adds the ability to, or removes it from, that regiment's
 * automated abilities. Pointer events track whether the button is being held down.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Aoiti.UI;
using Aoiti;
using Aoiti.Traits;
using UnityEngine.Events;
using UnityEngine.EventSystems;

public class ActionButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    public Button button;
    public TextMeshProUGUI text;
    public bool isPressed { get; private set; }
    public Image image;

    public Toggle repeatToggle;

    public Animator animator;
    public ToolTipUI toolTipUI;
    public ActionAbility ability;
    public int countOfRecs;

    public int listenerCount;

    public List<Command> commands = new List<Command>();

    void Start()
    {
        button = GetComponent<Button>();
        // Start replaces the button field with this object's Button component before adding the
        // click listener.
        button.onClick.AddListener(ButtonAction);
        repeatToggle.onValueChanged.AddListener(x =>
        {
            // The regiment is looked up when the toggle changes, so this affects whichever
            // regiment is selected at that moment.
            if (x)
            {
                TestMoveArmy.main.selectedRegiment.AutomatedActionAbilities.Add(ability);
            }
            else
            {
                TestMoveArmy.main.selectedRegiment.AutomatedActionAbilities.Remove(ability);
            }
        });
    }
    public void ButtonAction()
    {

        TestMoveArmy.main.selectedRegiment.LastMoveCommand = null;
        // Commands run in list order. An empty list only clears the last move command.
        commands.ForEach(c => ability.CommandAction(c));
    }

    public void OnEnable()
    {
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Moving the pointer off the button counts as a release, even while it is still held down.
        isPressed = false;
    }

    public void SetupAnimationState()
    {
        // Only one bool is set to true, and neither is ever cleared here.
        if (button.interactable) { animator.SetBool("Normal", true); }
        if (!button.interactable) { animator.SetBool("Disabled", true); }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        isPressed = true;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isPressed = false;
    }
}
