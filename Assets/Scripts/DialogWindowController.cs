/*
 * Builds a dialog's choice buttons from buttonActions and sizes the image box to the texture's
 * aspect; SetupWindow must run after image and buttonActions are set and before ActionOnChoice or
 * Close.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Aoiti.UI;

[RequireComponent(typeof(DragAndDropUI))]
public class DialogWindowController : MonoBehaviour {
	private DragAndDropUI dndui;

	[SerializeField] TextMeshProUGUI titleText, contentText;
	[SerializeField] RawImage rawImage;
	[SerializeField] RectTransform ImageContainer;

	[SerializeField] Button choiceButton0;
	List<Button> choiceButtons;

	public string title { get => titleText.text; set => titleText.text = value; }
	public string content { get => contentText.text; set => contentText.text = value; }
	public Texture image { get => rawImage.texture; set => rawImage.texture = value; }
	public Dictionary<string,UnityEngine.Events.UnityAction> buttonActions;

	public void SetupWindow() {

		// Keeps the container height and sets width to height times aspect: a 200 by 100 texture
		// in a box 100 high gets width 200.
		ImageContainer.sizeDelta = new Vector2(ImageContainer.sizeDelta.y * image.width / image.height, ImageContainer.sizeDelta.y);

		choiceButtons = new List<Button>();
		dndui = GetComponent<DragAndDropUI>();
		foreach (string buttonText in buttonActions. Keys) {
			GameObject buttonGO = Instantiate(choiceButton0.gameObject, choiceButton0.transform.parent);
			var buttonComp = buttonGO.GetComponent<Button>();
			buttonComp.onClick.AddListener(buttonActions[buttonText]);
			// Each clone runs its own action, then destroys the whole dialog root.
			buttonComp.onClick.AddListener(() => { Destroy(dndui.rootTransform.gameObject);});
			buttonGO.GetComponentInChildren<TextMeshProUGUI>().text = buttonText;
			buttonGO.SetActive(true);
			choiceButtons.Add(buttonComp);
		}
		// The template stays hidden so only the cloned buttons show.
		choiceButton0.gameObject.SetActive(false);
	}

	public void ActionOnChoice(UnityEngine.Events.UnityAction action) {
		foreach (var button in choiceButtons)	{
			button.onClick.AddListener(action);
		}
	}
	public void Close() {
		Destroy(dndui.rootTransform.gameObject);
	}
}
