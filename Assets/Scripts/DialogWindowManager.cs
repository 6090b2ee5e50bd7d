/*
 * Holds the single active instance and creates dialog windows from the given prefabs under one
 * parent, then fills in their controller's content, image, title and button actions before calling
 * SetupWindow.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class DialogWindowManager : MonoBehaviour {
	public static DialogWindowManager main { get; private set; }

	public GameObject TitledClosableWindowPrefab, TitledWindowPrefab, UntitledClosableWindowPrefab, UntitledWindowPrefab;

	[SerializeField] Transform WindowsParentObject;

	private void Awake() {
		// A newer instance destroys the previous component (not its GameObject) and takes its
		// place.
		if(main != null && main != this) Destroy(main);
		main = this;
	}

	public DialogWindowController NewWindow(GameObject windowPrefab, Dictionary<string, UnityEngine.Events.UnityAction> buttons, string title, string content, Texture image) {
		GameObject windowGO = Instantiate(windowPrefab, WindowsParentObject);
		// The prefab must have a DialogWindowController on its root or a child, and SetupWindow
		// runs only after every field is assigned.
		DialogWindowController dwc = windowGO.GetComponentInChildren<DialogWindowController>();
		dwc.content = content;
		dwc.image = image;
		dwc.title = title;
		dwc.buttonActions = buttons;
		dwc.SetupWindow();
		return dwc;
	}
}
