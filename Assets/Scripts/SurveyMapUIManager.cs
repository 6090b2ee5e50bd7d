/*
 * Picks which resource types the survey tilemap highlights and refreshes the visible survey tiles
 * when that choice or the game step changes. Start fills option defaults and builds the dropdown
 * and its tooltips; each LateUpdate then either applies an option auto-activated by the selected
 * regiment's traits or restores the last option the player chose. Index 0 means no filter.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Aoiti.Maps;
using System;
using static GameManager;
using UnityEngine.Tilemaps;
using System.Linq;
using Aoiti.Industry;
using UnityEngine.UI;
using PrivaDex;
using Aoiti.Traits;
using Aoiti.UI;

public class SurveyMapUIManager : MonoBehaviour {

	public Tilemap surveyTilemap;

	[Serializable] public class option {
		public string optionName;
		public Sprite sprite;
		public ResourceType[] resources;
		public Trait[] autoactivationTraits;
	}

	private ResourceType[] _targetResourceType;

	public TMP_Dropdown dropdown;
	public Image label;
	[SerializeField] List<option> allOptions;
	[SerializeField] int _lastActiveOption;

	void Start() {
		foreach (var item in allOptions) {
			// A missing sprite or empty name falls back to the first resource's sprite or name.
			if (item.sprite == null && item.resources != null && item.resources.Length > 0) item.sprite = item.resources[0].sprite;
			if (item.optionName == "") item.optionName = item.resources[0].name;
		}
		dropdown.AddOptions(allOptions.Select(x => x.sprite).ToList());

		var itemImage_tooltip = dropdown.itemImage.GetComponent<ToolTipUI>();
		// Option sprites must be distinct, as ToDictionary throws on duplicate keys.
		itemImage_tooltip.spriteDictionary = new SerializableDictionary<Sprite, string>(allOptions.ToDictionary(o=>o.sprite,o=>o.optionName.SKTranslateFromString()));
		GameManager.main.OnGameStep += UpdateSurveyMap;
	}

	public void UpdateTargetResource(int value) {
		if (value == 0) targetResourceType = null;
		else targetResourceType = allOptions[value].resources;
	}

	public ResourceType[] targetResourceType {
		get => _targetResourceType;
		set {
			_targetResourceType = value;
			// Passes the types to surveyTile and redraws the visible cells at once.
			surveyTile.resourceTypes = value;
			UpdateSurveyMap();

		}
	}

	private void OnDestroy() {
		GameManager.main.OnGameStep -= UpdateSurveyMap;
	}

	void LateUpdate() {
		var selectedRegiment = TestMoveArmy.main?.selectedRegiment;
		if(selectedRegiment) {
			var selectedTraits = selectedRegiment.recruits.SelectMany(r => r.allTraits);

			// Only a match above index 0 counts; the dropdown value is left alone so the player's
			// choice comes back once no trait matches.
			var autoActivatingOption_no = allOptions.FindIndex(x => x.autoactivationTraits.Intersect(selectedTraits).Any());

			if(autoActivatingOption_no > 0) {
				UpdateTargetResource(autoActivatingOption_no);
			} else {
				dropdown.value = _lastActiveOption;
				UpdateTargetResource(dropdown.value);
				label.SetNativeSize();
			}
		} else {
			dropdown.value = _lastActiveOption;
			label.SetNativeSize();
			UpdateTargetResource(dropdown.value);
			return;
		}
	}

	void UpdateSurveyMap() {
		foreach (var cell in CameraController.EnumerateVisibleCells()) surveyTilemap.RefreshTile(cell);
	}

	public void UpdateLastSelectedOption(int optionNo) {
		_lastActiveOption = optionNo;
	}
}
