/*
 * Shows a text tooltip beside the mouse while the pointer is over a UI element, drawn with
 * immediate-mode GUI on a dark box. The text is preText, overrideText and postText joined
 * together. For every infoType except other, overrideText is found by matching the element's Image
 * sprite against game data and then translated. Entering the element schedules the show after a
 * delay, or at once when the shared showing flag is set; leaving it clears that flag only after
 * the same delay, so moving between elements skips the wait.
 */
using System.Linq;
using PrivaDex;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Aoiti.UI {
	/// <summary>
	/// Add to any gui element to show a tooltip
	/// </summary>
	public class ToolTipUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

		/// <summary>
		/// Placed before overrideText in the shown text.
		/// </summary>
		public string preText = "";
		/// <summary>
		/// Enter a text to show as tooltip. Leave empty if automatic.
		/// </summary>
		[Tooltip("Enter a text to show as tooltip. Leave empty if automatic")]
		[Multiline]
		public string overrideText = "";
		/// <summary>
		/// Add this string to the end of tooltip text.
		/// </summary>
		[Tooltip("Add this string to the end of tooltip text")]
		public string postText = "";
		/// <summary>
		/// Used both as the wait before the first show and as the wait before the shared showing
		/// flag is cleared on exit.
		/// </summary>
		private const float TOOLTIPDELAY_SEC = 0.7f;
		/// <summary>
		/// Is tooltip showing right now?
		/// </summary>
		private static bool showing;

        /// <summary>
        /// Kept because OnGUI overwrites style.fontSize with a scaled size, and scaling that value
        /// again would compound.
        /// </summary>
        private int originalFontSize;

		private bool showGUI = false;

		public GUIStyle style;

		[SerializeField] private Image image;

		private static Texture2D bkg;

		public Vector2 offset;

		public SerializableDictionary<Sprite,string> spriteDictionary;

		public enum_infoType infoType = enum_infoType.other;

		private Rect tooltipRect;

		private void Start () {
            originalFontSize = style.fontSize;

            // Only the first instance to start creates the shared one-pixel background.
            if (bkg == null) {
				bkg = new Texture2D (1, 1);
				bkg.SetPixel (0, 0, new Color (0.05f, 0.05f, 0.05f, 0.95f));
				bkg.Apply ();
			}
			// Falls back to an Image on the same object.
			if (!image) {
				image = GetComponent<Image> ();
			}

			UpdateTooltipText ();
		}

		/// <summary>
		/// When set, the text is recomputed on each OnGUI call, so sprite changes show up.
		/// </summary>
		[SerializeField] private bool @dynamic;
		private void OnDisable () {
			showGUI = false;
		}

		public enum enum_infoType { other, resource, recruit, recruitPortrait, local_sprite_dictionary, trait, flag, building };

		/// <summary>
		/// A FirstOrDefault lookup with no match sets overrideText to null.
		/// </summary>
		private void UpdateTooltipText () {

			if (infoType == enum_infoType.resource) {

				overrideText = GameManager.main.All.ResourceTypes.FirstOrDefault (     x => x.sprite == image.sprite)?.name.SKTranslateFromString();
			}
			if (infoType == enum_infoType.recruitPortrait) {
				overrideText = GameManager.main.All.RecruitTypes.FirstOrDefault (     x => x.portrait == image.sprite)?.recruitName.SKTranslateFromString();
			}
			if (infoType == enum_infoType.recruit) {
					overrideText = GameManager.main.All.RecruitTypes.FirstOrDefault (     x => x.sprite == image.sprite)?.recruitName.SKTranslateFromString();
			}
			if (infoType == enum_infoType.local_sprite_dictionary) {
				overrideText = spriteDictionary[image.sprite].SKTranslateFromString();
			}
			if (infoType == enum_infoType.trait) {
				overrideText = _TraitTooltip( GameManager.main.All.traits.FirstOrDefault (x => x.sprite16 == image.sprite));
			}
			if (infoType == enum_infoType.flag) {
				overrideText = GameManager.main.allFactions.FirstOrDefault (     x => x.diplomacyFlagSprite == image.sprite)?.naming.noun.SKTranslateFromString();
			}
			if (infoType == enum_infoType.building) {
				overrideText = GameManager.main.All.buildingTypes.FirstOrDefault (     x => x.sprite == image.sprite)?.name.SKTranslateFromString();
			}
		}

		/// <summary>
		/// A null trait gives an empty string. A trait with info gives its name between '=' marks,
		/// then a newline, then the info.
		/// </summary>
		private string _TraitTooltip (Aoiti.Traits.Trait t) {
			if (t == null) {
				return "";
			}
			if (t.info != "") {
				return (string)new SmartString($"={t.name.SKTranslateFromString()}=\n{t.info.SKTranslateFromString()}");
			}
			return t.name.SKTranslateFromString();
		}

		private void OnGUI () {
			if ( showGUI ) {
				showing = true;
				if (@dynamic) {
					UpdateTooltipText();
				}

				string gui = (string)new SmartString(false, "{0}{1}{2}", new object[] { preText, overrideText, postText });
				// A null or blank result draws nothing.
				if (string.IsNullOrWhiteSpace(gui))
					return;

				// For example, a base size of 14 at a canvas scale of 1.5 gives 21.
				style.fontSize = (int) (UIManager.main.canvas.scaleFactor * originalFontSize);

				var guiSize = style.CalcSize (new GUIContent (gui));
				// Input measures y from the bottom and GUI from the top, hence the flip. If the
				// mouse is at x 1800 with offset 10, width 200 and screen width 1920, the rect
				// overhangs by 90 and moves to x 1720.
				tooltipRect = new Rect (Input.mousePosition.x + offset.x, Screen.height - Input.mousePosition.y - offset.y, guiSize.x, guiSize.y);
				if (Input.mousePosition.x + offset.x + guiSize.x > Screen.width) {
					tooltipRect.x -= Input.mousePosition.x + offset.x + guiSize.x - Screen.width;
				}

				
				// Widening first and then lowering xMin/yMin pads the box 5 pixels left and above
				// and 10 right and below.
				Rect boxRect = tooltipRect;
				boxRect.width += 10;
				boxRect.height += 10;
				boxRect.xMin -= 5;
				boxRect.yMin -= 5;
				GUI.DrawTexture (boxRect, bkg);
				GUI.Label (tooltipRect, gui, style);

			}
		}

		public void OnPointerEnter (PointerEventData eventData) {
			Invoke ("_delayedShow", showing ? 0 : TOOLTIPDELAY_SEC);
		}

		void _delayedShow () {
			showGUI = true;
			showing = true;
		}

		void _delayedHide () {
			showGUI = false;
		}

		void _revokeShowing () {
			showing = false;
		}

		public void OnPointerExit (PointerEventData eventData) {
			showGUI = false;
			// Drops a show still pending, so a quick pass over the element shows nothing.
			CancelInvoke ("_delayedShow");
			Invoke ("_revokeShowing", TOOLTIPDELAY_SEC);
		}
	}

}
