/*
 * Shows a modal that lays out upgrades as pooled buttons in columns by requirement depth, joins
 * each button to the buttons of its requirements with pipes, and sets up resource buttons.
 * ShowUpgradeModal resets upgradeResponse, fills both panels, then waits until a click listener,
 * SetResponse or CancelUpgrade changes that field. It then hides the modal and returns the
 * response with the chosen upgrade or resource. upgradeResponse, chosenUpgrade and chosenResource
 * carry the choice from the UI callbacks back to the waiting task.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Threading.Tasks;
using Aoiti;
using Aoiti.UI;
using Random = UnityEngine.Random;
using System.Linq;
using TMPro;
using Aoiti.Industry;
using Aoiti.Traits;
using PrivaDex;
using UnityEngine.UI;
using static UpgradeManagerActionAbility;

public class UpgradeWindow : ModalWindow
{
	public UpgradeManagerActionAbility upgradeAbility;
	/// <summary>
	/// Indexed by the value GetDepth returns, so it needs more entries than the deepest requirement
	/// chain has levels, or the lookup in UpdateForUpgradeAbility throws.
	/// </summary>
	[SerializeField] private RectTransform[] depth_parents;
	[SerializeField] private UpgradeOptionButton referenceButton;
	[SerializeField] private goPool<UpgradeOptionButton> upgradeButtonPool;
	[SerializeField] private Canvas canvas;
	[SerializeField] private List<UpgradeOptionButton> options;
	[SerializeField] private Button Cancel;
	[SerializeField] private float pipeShrink=10;

	public enum ResponseType { Upgrade, IntellectualGood, Cancel, None };

	public ResponseType upgradeResponse;
	private Upgrade? chosenUpgrade;
	private ResourceType chosenResource;
	[SerializeField] private SerializableDictionary<ResourceType,resourceButtonInfo> ResourceButtons = new SerializableDictionary<ResourceType, resourceButtonInfo>
	{
		
	};
	public void SetResponse(ResourceType resource)
	{
		chosenResource = resource;
		upgradeResponse = ResponseType.IntellectualGood;
	}

	public void CancelUpgrade()
	{
		upgradeResponse = ResponseType.Cancel;
	}

	private void Awake()
	{
		upgradeButtonPool = new goPool<UpgradeOptionButton>(referenceButton.gameObject, 8);
		referenceButton.gameObject.SetActive(false);
	}

	private void Update()
	{
		
	}

	/// <summary>
	/// Recursive height: a trait not listed in ability.upgrades gives 0, and a listed one gives 1
	/// plus the largest depth among its requirements. One with no requirements is -1+1=0, so if C
	/// requires B and B requires A, A is 0, B is 1 and C is 2.
	/// </summary>
	int GetDepth(Trait upgradeTrait, UpgradeManagerActionAbility ability)
	{
		int maxChildDepth = -1;
		if (ability.upgrades.FirstOrNot(x => x.upgrade == upgradeTrait, out var upgrade))
		{
			foreach (var trait in upgrade.requirements)
			{
				var childHeight = GetDepth(trait, ability);
				maxChildDepth = Mathf.Max(maxChildDepth, childHeight);
			}

			return maxChildDepth + 1;
		}
		else
		{
			return 0;
		}
	}

	[EasyButtons.Button]
	public void UpdateForUpgradeAbility(
		IEnumerable<Upgrade> availUpgrades,
		IEnumerable<Trait> presentTraits,
		UpgradeManagerActionAbility upgradeAbility)
	{
		List<Upgrade> ups = upgradeAbility.upgrades;
		upgradeButtonPool.Clear();

		int p = 0;;
		foreach (var up in ups)
		{
			var depth = GetDepth(up.upgrade, upgradeAbility);
			var butInst = upgradeButtonPool.Get();
			butInst.transform.SetParent(depth_parents[depth]);
			// These flags reach SetupFor as computed: the upgrade's own trait is present, any
			// blocker is present, and the upgrade is absent from availUpgrades.
			var canAfford = presentTraits.Contains(up.upgrade);
			var canUnlock = up.blockers.Any(x => presentTraits.Contains(x));
			var canUpgrade = !availUpgrades.Contains(up);
			butInst.SetupFor(up, canAfford, canUnlock, canUpgrade);
			// A recycled pool button can still hold a listener from an earlier fill, which would
			// report a stale upgrade.
			butInst.button.onClick.RemoveAllListeners();
			butInst.button.onClick.AddListener(() =>
			{
				upgradeResponse = ResponseType.Upgrade;
				chosenUpgrade = up;
			});
			p++;
		}

		upgradeButtonPool.SetAllActiveAndInactive();

		// Rebuilding now gives the buttons current positions and sibling order before the
		// reordering below relies on them.
		foreach (var rt in depth_parents)
		{
			LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
		}
		
		foreach (var but in upgradeButtonPool.activeObjects)
		{
			but.pipe_pool.Clear();
		}

		// A button with exactly one requirement pulls that requirement's button to the same
		// sibling index in its column, so the pair lines up. The second rebuild applies that order
		// before the pipe positions are read.
		foreach (var but in upgradeButtonPool.activeObjects)
		{
			if (but.upgrade.requirements.Length == 1)
			{
				var dependent = but.upgrade.requirements[0];
				if (upgradeButtonPool.activeObjects.FirstOrNot(x => x.upgrade.upgrade == dependent, out var ot))
					ot.transform.SetSiblingIndex(but.transform.GetSiblingIndex());
			}
		}

		foreach (var rt in depth_parents)
		{
			LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
		}
		
		foreach (var but in upgradeButtonPool.activeObjects)
		{
			foreach (var dependency in but.upgrade.requirements)
			{
				if (upgradeButtonPool.activeObjects.FirstOrNot(x => x.upgrade.upgrade == dependency, out var ot))
				{
					var inst = ot.pipe_pool.Get();
					// The width is |delta|·(1+pipeShrink) in world units divided by the canvas
					// scale. For example, delta 20, pipeShrink 10 and scaleFactor 2 give 220/2 =
					// 110, and a negative delta flips the pipe through its x scale.
					var delta = but.rectTransform.position.x - ot.rectTransform.position.x;
					Debug.Log(but.rectTransform.position.ToString() + " , " + ot.rectTransform.position.ToString() +
					          " , " + delta.ToString());
					inst.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
						(Math.Abs(delta) + pipeShrink * Mathf.Abs(delta)) / canvas.scaleFactor);

					inst.localScale = new Vector3(Mathf.Sign(delta), 1, 1);

					foreach (var img in inst.GetComponentsInChildren<Image>())
					{
						// A pipe is white when the requirement's button has alreadyHas set, and
						// gray otherwise.
						img.color = ot.alreadyHas ? Color.white : Color.gray;
					}
				}
			}
		}

		foreach (var but in upgradeButtonPool.activeObjects)
		{
			but.pipe_pool.SetAllActiveAndInactive();
		}
	}
	
	public void UpdateForResourceAbilities(List<(ResourceProducingAtUpgradePassiveAbility, Trait)> resourceProducingAtUpgradePassiveAbilities,int resourceCount)
	{
		// Every resource button gets the same count. Only interactable differs, depending on
		// whether some ability produces that button's resource type.
		foreach (var but in ResourceButtons)
		{
			if (resourceProducingAtUpgradePassiveAbilities.FirstOrNot(x => x.Item1.resourceTypeToProduceOnUpgrade == but.Key, out var ability))
			{
				but.Value.button.interactable = true;
				but.Value.text.text = (string)(new SmartString(false,but.Value.format,resourceCount));
			}
			else
			{
				but.Value.button.interactable = false;
				but.Value.text.text = (string)(new SmartString(false,but.Value.format,resourceCount));
			}
		}
	}

	[EasyButtons.Button]
	public async Task<(ResponseType,object)> ShowUpgradeModal(
		IEnumerable<Upgrade> upgrades,
		IEnumerable<Trait> presentTraits,
		List<(ResourceProducingAtUpgradePassiveAbility, Trait)> resourceProducingAtUpgradePassiveAbilities,
		int resourceProductionCount,
		
		UpgradeManagerActionAbility ability)
	{
		modalBase.transform.SetAsLastSibling();
		modalBase.SetActive(true);

		upgradeResponse = ResponseType.None;
		UpdateForUpgradeAbility( upgrades, presentTraits, ability);
		UpdateForResourceAbilities(resourceProducingAtUpgradePassiveAbilities,resourceProductionCount);
		// The loop yields and checks again on each resume, and it only ends once a callback
		// changes the response.
		while (upgradeResponse == ResponseType.None)
		{
			await Task.Yield();
		}

		Debug.Log(upgradeResponse);
		modalBase.SetActive(false);
		// The payload is the boxed Upgrade for Upgrade, the ResourceType for IntellectualGood, and
		// null for Cancel.
		return (upgradeResponse,
			upgradeResponse == ResponseType.Upgrade ? (object)chosenUpgrade.Value : upgradeResponse == ResponseType.IntellectualGood ? chosenResource :  null);

	}

	[Serializable]
	public struct resourceButtonInfo
	{
		public Button button;
		public TextMeshProUGUI text;
		public string format;
	}
}
