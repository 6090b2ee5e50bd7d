/*
 * Shows a modal panel with a message, an optional image and a variable set of buttons, then waits
 * asynchronously until a button click stores its index in response, hides the panel and returns
 * that index. The three ShowModal overloads share the response field and the buttons list. Each
 * call resets response to -1, grows the list by cloning its first button when more labels are
 * given, and hides buttons without a label. SetupButton wires each visible button to SetResponse
 * with its own index, which ends the polling loop.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using System.Threading.Tasks;
using Aoiti.Pooling;
using Aoiti.UI;
using Globals;
using PrivaDex;

namespace Aoiti.UI {
public class ModalWindow : MonoBehaviour {

	public GameObject modalBase;
	public TextMeshProUGUI textContent;
	public List<Button> buttons;
	public Image modalImage;

	/// <summary>
	/// A value of -1 means no answer yet; the ShowModal loops keep waiting while response equals
	/// -1, so any other value set through SetResponse ends the wait.
	/// </summary>
	public int response = -1;
	public bool startInactive = true;

	void Awake() {
		// The panel is hidden only when Awake runs within 0.1 s of the level loading, so windows
		// created later keep whatever active state they have.
		if (startInactive && Time.timeSinceLevelLoad < 0.1f) {
			modalBase.SetActive(false);
		}
	}

	public void SetResponse(int response){
		this.response = response;
	}

	public void SetResponseBySiblingIndex() {
		// This is the index of this component's own transform among its parent's children.
		this.response = transform.GetSiblingIndex();
	}

	public void ChangeText(string message) {
		textContent.SetText(message, true);
		// The rect is resized to the measured preferred size of the new text.
		var x = textContent.GetPreferredValues();
		textContent.rectTransform.sizeDelta = x;
	}

	/// <summary>
	/// Only the first buttonTexts.Length buttons are changed and the list is not grown, so there
	/// must be no more labels than buttons; later buttons keep their state.
	/// </summary>
	public void ResetButtons(params string[] buttonTexts) {
		for (int i = 0; i < buttonTexts.Length; i++) {
			SetupButton(i, buttonTexts[i]);
		}
	}

	public void SetNativeSize(Image image, float scaler) {
		var sprite = image.sprite;
		if (sprite != null) {
			// Example: a sprite 200 px wide with pixelsPerUnit 100 and scaler 2 gives w = 200 /
			// 100 * 2 = 4.
			float w = sprite.rect.width / image.pixelsPerUnit * scaler;
			float h = sprite.rect.height / image.pixelsPerUnit * scaler;
			// With both anchors at one point, sizeDelta becomes the full width and height.
			image.rectTransform.anchorMax = image.rectTransform.anchorMin;
			image.rectTransform.sizeDelta = new Vector2(w, h);
			image.SetAllDirty();
		}
	}

	public async Task<int> ShowModal(string message, Sprite image = null, float scale = 1f, params string[] buttonTexts) {
		if (image == null) {
			modalImage.gameObject.SetActive(false);
		} else {
			modalImage.gameObject.SetActive(true);
			modalImage.sprite = image;
			if (modalImage.TryGetComponent<AspectRatioFitter>(out var arf)) {
				arf.aspectMode = AspectRatioFitter.AspectMode.HeightControlsWidth;
				// HeightControlsWidth makes the width follow the height; for example, a 300×150
				// sprite gives a ratio of 2.
				arf.aspectRatio = image.rect.width / image.rect.height;
			}
			modalImage.SetNativeSize();
			// The native size is scaled on both axes; for example, a scale of 0.5 halves it.
			if (scale != 1f) modalImage.rectTransform.sizeDelta *= scale;
		}
		// As the last sibling, the panel is drawn above the other children of its parent.
		modalBase.transform.SetAsLastSibling();
		modalBase.SetActive(true);
		textContent.SetText(message, true);
		var x = textContent.GetPreferredValues();
		textContent.rectTransform.sizeDelta = x;
		response = -1;
		// The first button is cloned under the same parent, so the list needs at least one button.
		while (buttons.Count < buttonTexts.Length) {
			buttons.Add(Instantiate(buttons.First(), buttons.First().transform.parent));
		}
		for (int i = 0; i < buttons.Count; i++) {
			if (i < buttonTexts.Length) {
				SetupButton(i, buttonTexts[i]);
			} else {
				SetupButton(i, null);
			}
		}
		// Task.Yield lets frames run between checks, until a button listener sets response.
		while (response == -1) {
			await Task.Yield();
		}
		modalBase.SetActive(false);
		return response;
	}

	public async Task<int> ShowModal(string message, Sprite image = null, params string[] buttonTexts) {
		if (image == null) {
			modalImage.gameObject.SetActive(false);
		} else {
			modalImage.gameObject.SetActive(true);
			modalImage.sprite = image;
			modalImage.SetNativeSize();
		}
		modalBase.transform.SetAsLastSibling();
		modalBase.SetActive(true);
		textContent.SetText(message, true);
		var x = textContent.GetPreferredValues();
		textContent.rectTransform.sizeDelta = x;
		response = -1;
		while (buttons.Count < buttonTexts.Length) {
			buttons.Add(Instantiate(buttons.First(), buttons.First().transform.parent));
		}
		for (int i = 0; i < buttons.Count; i++) {
			if (i < buttonTexts.Length) {
				SetupButton(i, buttonTexts[i]);
			} else {
				SetupButton(i, null);
			}
		}
		while (response == -1) {
			await Task.Yield();
		}
		modalBase.SetActive(false);
		return response;
	}

	public void HideModal() {
		modalBase.gameObject.SetActive(false);
	}
	public void SetTooltips(params string[] tooltips) {
		for (int i = 0; i < tooltips.Length; i++) {
			// Each indexed button needs a ToolTipUI component, and there must be no more tooltips
			// than buttons.
			buttons[i].GetComponent<ToolTipUI>().overrideText = tooltips[i];
		}
	}
	/// <summary>
	/// This variant leaves modalImage in whatever state the previous call left it.
	/// </summary>
	public async Task<int> ShowModal(string message, params string[] buttonTexts) {
		modalBase.transform.SetAsLastSibling();
		modalBase.SetActive(true);
		textContent.SetText(message, true);
		var x = textContent.GetPreferredValues();
		textContent.rectTransform.sizeDelta = x;
		response = -1;
		while (buttons.Count < buttonTexts.Length) {
			buttons.Add(Instantiate(buttons.First(), buttons.First().transform.parent));
		}
		for (int i = 0; i < buttons.Count; i++) {
			if (i < buttonTexts.Length) {
				SetupButton(i, buttonTexts[i]);
			} else {
				SetupButton(i, null);
			}
		}
		while (response == -1) {
			await Task.Yield();
		}
		modalBase.SetActive(false);
		return response;
	}

	void SetupButton(int buttonIdx, string buttonText) {
		if (buttonText != null) {
			buttons[buttonIdx].gameObject.SetActive(true);
			buttons[buttonIdx].GetComponentInChildren<TextMeshProUGUI>().text = buttonText;
			// Clearing the listeners first stops a reused button from adding another SetResponse
			// call on each show.
			buttons[buttonIdx].onClick.RemoveAllListeners();
			// The lambda captures this call's buttonIdx, so each button reports its own position
			// in the list.
			buttons[buttonIdx].onClick.AddListener(() => { SetResponse(buttonIdx); });
		} else {
			buttons[buttonIdx].gameObject.SetActive(false);
		}
	}
}
}//namespace Aoiti.UI
