/*
 * Drives the new-game setup screen. The player picks a faction with a switch widget, can build a
 * hotseat roster of several factions, and then launches the game. Start either hides the screen,
 * when the static flag is off, or fills the switch options and shows the current faction.
 * SwitchPlayer keeps the portrait, flag, starter text, demo blockers and GameManager's local
 * player in step with the selection. LaunchGame commits the roster and hides the screen. It then
 * grants every faction its starter resources, techs and recruits and reveals map areas around the
 * first turn. The hotseat button pool is created in Start, so AddToHotSeat depends on Start having
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aoiti;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using Aoiti.UI;
using PrivaDex;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class NewGameSetup : MonoBehaviour
{
	public List<Faction> playableFactions;
	public Faction demoFaction;
	[SerializeField] private Image PlayerPortrait;
	[SerializeField] private Image PlayerFlag;
	[SerializeField] private TextMeshProUGUI starterTechsText;
	[SerializeField] private SwitchUI playerSwitchUI;
	[SerializeField] private Minimap minimap;
	[SerializeField] private Image[] notAvailInDemoBlockers;
	[SerializeField] private Image notAvailFactionInDemoBlocker;
	[SerializeField] private Button[] LaunchGameButtons;
	[SerializeField] private CanvasGroup TutorialLadyCanvasGroup;
	[SerializeField] private Button WesternHemisphereRegenButton;
	[SerializeField] private Button EasternHemisphereRegenButton;
	/// <summary>
	/// Each resource maps to an inclusive amount range. AddStarterResourcesToPlayer tolerates min
	/// and max being given in reverse order.
	/// </summary>
	[SerializeField] private SerializableDictionary<ResourceType, MinMaxInt> StartingResources;
	[SerializeField] private GameObject hotseatPlayerButtonReference;

	public bool hotseatMode { get; private set; }
	[SerializeField] private List<Faction> hotseatPlayers = new();
	private goPool<Button> hotseatPlayerButtonsPool;

	/// <summary>
	/// Turning hotseat off resets GameManager's roster to just the local player. Turning it on
	/// changes no roster, and the hotseatPlayers list is kept either way.
	/// </summary>
	public void SetHotSeatMode(bool value)
	{
		hotseatMode = value;
		if (!hotseatMode)
		{
			if (GameManager.main?.localPlayer != null)
			{
				GameManager.main.hotseatFactions = new[] { GameManager.main.localPlayer };
			}
		}
	}

	public void AddToHotSeat()
	{
		// Adds the faction currently shown on the switch, at most once. A duplicate returns before
		// any pooled button is taken.
		if (hotseatPlayers.Contains(GameManager.main.localPlayer)) { return; }
		var player = GameManager.main.localPlayer;
		hotseatPlayers.Add(player);

		var newButton = hotseatPlayerButtonsPool.Get();
		newButton.gameObject.SetActive(true);
		// A pooled button may still carry a listener from its previous faction. Clearing it first
		// makes the click remove only the faction captured here.
		newButton.onClick.RemoveAllListeners();
		newButton.onClick.AddListener(() => { RemoveFromHotSeat(newButton, player); });
		newButton.image.sprite = player.flagSpriteCollection[Aoiti.Animations.FlagState.Static].frames[0].sprite;
	}

	public void RemoveFromHotSeat(Button button, Faction faction)
	{
		hotseatPlayers.Remove(faction);
		button.gameObject.SetActive(false);
		hotseatPlayerButtonsPool.Release(button);
	}

	/// <summary>
	/// Read once in Start. When it is false, the setup screen deactivates itself and runs no setup.
	/// </summary>
	public static bool START_NEW_GAME = true;

	private void Start()
	{
		if (!START_NEW_GAME)
		{
			gameObject.SetActive(false);
			return;
		}
		gameObject.SetActive(true);
		SetupOptions();

		playerSwitchUI.OnSwitchEvent.AddListener(SwitchPlayer);
		// Applies the switch's current value right away, so the display and GameManager's local
		// player match it before any switch event.
		SwitchPlayer(playerSwitchUI.value);

		// The pool exists only from here on, so AddToHotSeat or RemoveFromHotSeat called earlier
		// would find it null.
		hotseatPlayerButtonsPool = new goPool<Button>(hotseatPlayerButtonReference, 3);
	}

	private void SetupOptions()
	{
		// Options are built in playableFactions order, so the index the switch reports maps
		// straight back into that list.
		playerSwitchUI.options = playableFactions.Select(x => new SwitchUI.Option() { text = x.naming.noun }).ToArray();
	}

	public void AddStarterResourcesToPlayer(Faction faction)
	{
		if (faction == null || faction.warehouse == null || StartingResources == null) { return; }
		foreach (var resourceDef in StartingResources)
		{
			var resType = resourceDef.Key;
			if (resType == null) { continue; }

			var range = resourceDef.Value;
			// Example: a range of min 5 and max 2 becomes 2..5. Because the integer Random.Range
			// excludes its upper bound, max + 1 makes 5 reachable. Results of zero or less add
			// nothing.
			var min = Mathf.Min(range.min, range.max);
			var max = Mathf.Max(range.min, range.max);
			var amountToAdd = UnityEngine.Random.Range(min, max + 1);
			if (amountToAdd > 0) { faction.warehouse[resType] += amountToAdd; }
		}
	}

	/// <summary>
	/// Returns the first neighbour that is in bounds, has no regiment and has a traversable tile,
	/// which must also be land when required. Otherwise it falls back to the capital's own cell, so
	/// both return paths give a value.
	/// </summary>
	private static Vector3Int? PickStartingRegimentCellNearCapital(Town capital, bool mustBeLand = true)
	{
		foreach (var cell in capital.locatedCell.Neighbours(true, true))
		{
			if (!Map.main.bounds.Contains(cell)) { continue; }
			if (Regiment.GetRegimentAt(cell) != null) { continue; }

			var topoTile = Map.main.GetTopologyTile(cell);
			if (topoTile == null) { continue; }
			if (mustBeLand && !topoTile.isLand) { continue; }
			if (!topoTile.isTraversable) { continue; }

			return cell;
		}
		return capital.locatedCell;
	}

	/// <summary>
	/// Subscribed in LaunchGame. It moves the camera only while two or more hotseat factions exist
	/// and the active player is one of them.
	/// </summary>
	private static void MoveCameraToHotseatCapitalOnTurnBegin()
	{
		var gm = GameManager.main;
		if (gm.hotseatFactions == null) { return; }
		if (gm.hotseatFactions.Length <= 1) { return; }
		if (!gm.hotseatFactions.Contains(gm.activePlayer)) { return; }
		if (gm.activePlayer.CapitalTown == null) { return; }
		if (CameraController.main == null) { return; }

		CameraController.main.SetCameraPos(gm.activePlayer.CapitalTown);
	}

	public void LaunchGame(bool regenerate = false)
	{
		// An empty roster skips this block, leaving the roster that SwitchPlayer set to the single
		// selected faction.
		if (hotseatMode && hotseatPlayers.Any())
		{
			var firstPlayer = hotseatPlayers.First();
			SwitchPlayer(firstPlayer);
			GameManager.main.hotseatFactions = hotseatPlayers.ToArray();
			GameManager.main.activePlayer = firstPlayer;
			GameManager.main.localPlayer = firstPlayer;

			if (hotseatPlayers.Count > 1)
			{
				TutorialLadyCanvasGroup.enabled = false;
				TutorialLadyCanvasGroup.gameObject.SetActive(false);
				// Removing before adding keeps exactly one subscription even if LaunchGame runs
				// more than once.
				GameManager.main.OnGameTurnBegin -= MoveCameraToHotseatCapitalOnTurnBegin;
				GameManager.main.OnGameTurnBegin += MoveCameraToHotseatCapitalOnTurnBegin;
			}
		}

		if (regenerate)
		{
			// Regeneration reuses the hemisphere buttons' own click handlers, and only those still
			// interactable.
			if (WesternHemisphereRegenButton.interactable) { WesternHemisphereRegenButton.onClick.Invoke(); }
			if (EasternHemisphereRegenButton.interactable) { EasternHemisphereRegenButton.onClick.Invoke(); }
		}

		gameObject.SetActive(false);
		// Fires before the starter grants below, so those grants follow whatever this event sets
		// up.
		GameManager.main.OnGameTurnCycleComplete.Invoke();

		RevealStartingTownVicinityResourcesForAllFactions();

		foreach (var faction in GameManager.main.allFactions)
		{
			AddStarterResourcesToPlayer(faction);
			ApplyStarterTechs(faction);
			ApplyStarterRecruits(faction);
		}
		if (GameManager.main.localPlayer.CapitalTown) { CameraController.main.SetCameraPos(GameManager.main.localPlayer.CapitalTown); }

		// Must run before OnGameTurnBegin, so the first turn begins on a hotseat faction rather
		// than an AI one.
		CycleToLocalPlayer();
		GameManager.main.OnGameTurnBegin.Invoke();

		// Runs after the turn-begin event, so these visited cells are in place when the local
		// player's view is redrawn on the next line.
		RevealEasternNonDesertNonMountainLandVicinityForAllFactions();
		Map.main.UpdateMapView(GameManager.main.localPlayer.perceptedMap);
	}

	private static void ApplyStarterTechs(Faction f)
	{
		foreach (var t in f.starterTechs)
		{
			if (t == null || f == null) { continue; }
			var techIndex = f.techtree.FindTechIndex(t);
			// A negative index means the tech is not in this faction's tree, and the tech is
			// skipped.
			if (techIndex < 0) { continue; }
			f.techtree.tree[techIndex].ApplyTechNode(f);
		}
	}

	/// <summary>
	/// Creates one regiment, in its own new party, for each starter recruit type. Each recruit is
	/// bred from a random living capital recruit whose type is in the growth pick list, then
	/// trained into the starter type.
	/// </summary>
	private static void ApplyStarterRecruits(Faction f)
	{
		if (f == null || f.CapitalTown == null) { return; }

		foreach (var recruitType in f.starterRecruits)
		{
			if (recruitType == null) { continue; }

			// Each placed regiment occupies its cell, so later picks move to other neighbours.
			// Once all are taken, later picks fall back to the capital cell.
			var cell = PickStartingRegimentCellNearCapital(f.CapitalTown);
			if (!cell.HasValue) { return; }

			var source = f.CapitalTown.allRecruits
				.Where(r => r != null && !r.died && GameManager.main.growthSettings.recruitTypesToPickFrom.ContainsKey(r.type))
				.GetRandomItem();

			// With no eligible source, all remaining starter types are abandoned. A failed
			// CreateNewCitizen on the next line skips only the current type.
			if (source == null) { return; }

			if (!GameManager.main.growthSettings.CreateNewCitizen(source, out Recruit recruit)) { continue; }

			recruit.ConvertTo(recruitType, method: Recruit.ConvertMethod.Training);
			Regiment.CreateRegiment(Party.CreateParty(f), (Vector3Int)cell, new List<Recruit> { recruit });
		}
	}

	private void CycleToLocalPlayer()
	{
		if (!hotseatMode) { return; }
		if (GameManager.main.hotseatFactions == null) { return; }
		if (!GameManager.main.hotseatFactions.Any()) { return; }
		// Capped at allFactions.Count steps, so the loop ends even if no hotseat faction ever
		// becomes active.
		for (int i = 0; !GameManager.main.hotseatFactions.Contains(GameManager.main.activePlayer) && i < GameManager.main.allFactions.Count; i++)
		{
			GameManager.main.ActivateNextFaction();
		}
	}

	private void RevealStartingTownVicinityResourcesForAllFactions()
	{
		if (Map.main == null) { return; }
		foreach (var town in Town.allTowns.Values)
		{
			var faction = town?.ownerFaction;
			if (faction?.perceptedMap?.visibleResourceMap == null) { continue; }

			// Only resources on the town's neighbouring cells become visible, and only to the
			// faction that owns that town.
			foreach (var cell in town.locatedCell.Neighbours(true, false))
			{
				var res = Map.main.GetResourceAt(cell);
				if (res == null) { continue; }
				faction.perceptedMap.visibleResourceMap.AddRange(cell, new[] { res });
			}
		}
	}

	private void RevealEasternNonDesertNonMountainLandVicinityForAllFactions()
	{
		if (Map.main == null || GameManager.main == null) { return; }

		var eastMap = Map.main;
		// Eastern qualifying land cells are widened by Expand(2) and clipped to the map. The
		// HashSet drops overlaps, so each cell is added only once per faction.
		var fullExpandedEastHex = eastMap.allCellPositions
			.Where(IsEasternNonDesertNonMountainLand)
			.Expand(2)
			.Where(cell => Map.main.IsWithinMap(cell))
			.ToHashSet();

		foreach (var faction in GameManager.main.allFactions)
		{
			if (faction?.perceptedMap?.visitedMap == null) { continue; }

			foreach (var cell in fullExpandedEastHex)
			{
				faction.perceptedMap.visitedMap.Add(cell);
			}
		}
	}

	private bool IsEasternNonDesertNonMountainLand(Vector3Int cell)
	{
		var eastMap = Map.main;
		var topologyTile = eastMap.GetTopologyTile(cell);
		// A cell qualifies when it lies east of the separating longitude, is land, and its tile
		// has neither the mountain bit nor the desert bit set.
		return cell.x > eastMap.hemisphereSeparatingLongitude
			   && topologyTile != null
			   && topologyTile.isLand
			   && (topologyTile.topologyType & TopologyType_enum.mountain) == 0
			   && (topologyTile.subClimate & SubClimate_enum.desert) == 0;
	}

	private void SwitchPlayer(int index)
	{
		var f = playableFactions[index];
		SwitchPlayer(f);
	}

	private void SwitchPlayer(Faction f)
	{
		PlayerFlag.sprite = f.flagSpriteCollection[Aoiti.Animations.FlagState.Static].frames[0].sprite;
		PlayerPortrait.sprite = f.kingInfo.portrait;

		// The roster is overwritten with only this faction unless a hotseat roster is being built.
		if (!hotseatMode || !hotseatPlayers.Any()) { GameManager.main.hotseatFactions = new[] { f }; }
		GameManager.main.localPlayer = f;
		minimap.highlightedFaction = f;
		starterTechsText.text = $"{GetStarterRecruitText(f)}\n{string.Join("\n", f.techtree.GetImpactBullets(f.starterTechs))}";
		starterTechsText.ForceMeshUpdate();

		// A demo build is recognised by "demo" in the version string. In such a build only
		// demoFaction can be launched, and the blockers show why.
		var isDemoBuild = Application.version.Contains("demo");
		var isDemoFaction = f == demoFaction;
		foreach (var blocker in notAvailInDemoBlockers) { blocker.gameObject.SetActive(isDemoBuild); }
		notAvailFactionInDemoBlocker.gameObject.SetActive(isDemoBuild && !isDemoFaction);
		foreach (var LaunchGameButton in LaunchGameButtons) { LaunchGameButton.interactable = !isDemoBuild | isDemoFaction; }
	}

	private static string GetStarterRecruitText(Faction f)
	{
		// An empty result still goes before the tech bullets joined after it, so the text then
		// starts with a blank line.
		if (f?.starterRecruits == null || f.starterRecruits.Count == 0)
		{
			return "";
		}
		return (string)new SmartString((RawString)"Starting specialists:", null, true) + string.Join(", ".SKTranslateFromString(null, true),
				f.starterRecruits
					.Where(r => r != null)
					.Select(r => r.recruitName.SKTranslateFromString(null, true)));
	}
}
