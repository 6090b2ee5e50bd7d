/*
 * Provides a left/right selector that steps through labelled options and shows the current label
 * in a text field. The buttons call SwitchUp and SwitchDown. These move the index by one, wrap or
 * clamp it, refresh the label and invoke the option's event and OnSwitchEvent with the new index.
 * The interactable property enables both buttons together and recolours the label. Labels pass
 * through a localization step on each refresh, including locale changes while the component is
 * enabled.
 */
using System;
using PrivaDex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class SwitchUI : MonoBehaviour
{
    [SerializeField] Button rightButton;
    [SerializeField] Button leftButton;
    public Option[] options;
    [Serializable] public class Option
    {
        public string text;
        public UnityEvent onSelectionEvent;
    }
    
    [SerializeField] TextMeshProUGUI text;

    [SerializeField] Color normalTextColor;
    [SerializeField] Color disabledTextColor;

	[SerializeField] bool _interactable = true;
	[Tooltip("Can go to the other end when limits are exceeded")]
	public bool traversable = true;

	public UnityEvent<int> OnSwitchEvent;
	[SerializeField] int _value = 0;
	/// <summary>
	/// Only this class can move the index.
	/// </summary>
	public int value { get { return _value; } private set { _value = value; } }
    void OnEnable()
    {
        // The listener is held only while enabled, so disabled selectors skip locale refreshes.
        if (LocalizationSettings.instance != null)
        {
            LocalizationSettings.instance.OnLocaleChanged.AddListener(RefreshText);
        }
    }

    void OnDisable()
    {
        if (LocalizationSettings.instance != null)
        {
            LocalizationSettings.instance.OnLocaleChanged.RemoveListener(RefreshText);
        }
    }
    /// <summary>
    /// This indexes options directly and throws when options is empty.
    /// </summary>
    public string selection { get { return options[value].text; } }

	public bool applyOnStart = false;
	public bool applyOnInteractable = false;

	void Start()
	{
		rightButton.onClick.AddListener(SwitchUp);
		leftButton.onClick.AddListener(SwitchDown);
		// Start writes the buttons and colour directly instead of through the property, so
		// applyOnInteractable cannot fire here.
		text.color = interactable ? normalTextColor : disabledTextColor;

		rightButton.interactable = interactable;
		leftButton.interactable = interactable;

		// An out-of-range serialized index resets to 0; the label is shown without invoking any
		// events.
		switchWithoutNotify(0);
		if (applyOnStart) { Apply(); }
	}

    public bool interactable
    {
        get
        {
            return _interactable;
        }
        set
        {
            // Apply runs only on a false-to-true change, before _interactable is updated.
            if (applyOnInteractable && !_interactable && value)
            {
                Apply();
            }
            rightButton.interactable = value;
            leftButton.interactable = value;
            text.color = value ? normalTextColor : disabledTextColor;
            _interactable = value;
        }
    }

	private void Apply()
	{
        options[value].onSelectionEvent?.Invoke();
        OnSwitchEvent?.Invoke(value);
	}

	public void SwitchUp()
	{
		Switch(1);
	}
	public void SwitchDown()
	{
		Switch(-1);
	}

	public void Switch(int direction = 1)
	{
		// With no options, switching does nothing and fires no events.
		if (options.Length == 0) { return; }

		if (direction != 0)
		{
			value += direction;
			if (traversable)
			{
				// With 3 options, Switch(1) from index 2 gives 3, which wraps to 0; from 0,
				// Switch(-1) gives -1, which wraps to 2.
				if (value >= options.Length) { value -= options.Length; }
				else if (value < 0) { value += options.Length; }
			} else
			{
				// Without wrapping, those cases stay at 2 and 0.
				if (value >= options.Length) { value = options.Length - 1; }
				else if (value < 0) { value = 0; }
			}

			// Events still fire when clamping leaves the index unchanged.
			RefreshText();
            options[value].onSelectionEvent?.Invoke();
			OnSwitchEvent?.Invoke(value);
		}
	}

	public void switchWithoutNotify(int direction = 1)
	{
		if (options.Length == 0) { return; }
		if (value >= options.Length) { value = 0; }

		RefreshText();
	}
    void RefreshText()
    {
        if (!text)
            return;

		var translated = GetLocalizedOptionText();
        // Null means no valid option, so the label keeps its previous text.
        if (translated == null) return;
		text.text = translated;
    }

    string GetLocalizedOptionText()
    {
        if (options == null ||
            options.Length == 0 ||
           value < 0 ||
           value >= options.Length)
            return null;

        var raw = options[value]?.text;

        // Blank text is returned unchanged, skipping localization.
        if (string.IsNullOrWhiteSpace(raw))
            return raw;

        // Apply localization
        return (string)new SmartString((RawString)raw, null, false);
    }
}
