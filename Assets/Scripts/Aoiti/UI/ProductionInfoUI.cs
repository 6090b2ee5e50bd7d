/*
 * Drives one row of a production list: a Production's input and output resources, its labor cost
 * and how many are queued. Setup has to run first. It condenses the production's resource lists
 * into resource and count pairs, clones the template icon slots as needed and hides any surplus
 * slots. SetTexts is then called to refresh the row. It scales amounts by the queued count and
 * colours each input by comparing warehouse stock plus incoming against what the queues already
 * consume. It also locks the up button when one more unit cannot be afforded, sizes the scrollbar
 * and reorders the row among its siblings. AddProduction and RemoveProduction forward to the local
 * player's queue.
 */
using System.Collections.Generic;
using Unity.Mathematics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;

namespace Aoiti.UI
{
    using Industry;
    public class ProductionInfoUI : MonoBehaviour
    {
        public Image shade;
        public TextMeshProUGUI laborCostText;
        public Production production;

        [SerializeField]
        public struct Shorthand_Production
        {
            /// <summary>
            /// Every field is filled by the constructor, which Setup calls.
            /// </summary>
            public Production production;
            public List<KeyValuePair<ResourceType, int>> inputs;
            public List<KeyValuePair<ResourceType, int>> outputs;
            public int laborcost;

            public Shorthand_Production(Production production)
            {
                // Collapses duplicates into counts, e.g. inputs [Wood, Wood, Iron] become (Wood,
                // 2) and (Iron, 1).
                inputs = production.inputs.ToHashSet().Select(x => new KeyValuePair<ResourceType, int>(x, production.inputs.Count(y => y == x))).ToList();
                outputs = production.outputs.ToHashSet().Select(x => new KeyValuePair<ResourceType, int>(x, production.outputs.Count(y => y == x))).ToList();
                laborcost = production.laborCost;
                this.production = production;
            }
        }
        /// <summary>
        /// Built by Setup; SetTexts reads it, so SetTexts depends on a prior Setup call.
        /// </summary>
        public Shorthand_Production sp;

        public List<Image> inputs;
        public List<Image> inputsPluses;
        public List<TextMeshProUGUI> inputTexts;
        public List<TextMeshProUGUI> inputMultiplierTexts;

        public List<Image> outputs;
        public List<Image> outputPluses;
        public List<TextMeshProUGUI> outputTexts;
        public List<TextMeshProUGUI> outputMultiplierTexts;

        public TMPro.TextMeshProUGUI productionCountText;

        public Button upButton, downButton;

        public Scrollbar scrollbar;
        public RectTransform scrollbarSlidingArea;
        public RectTransform scrollbarHandleForIncomingMet;

        public List<Image> plusImagesToHide;

        [SerializeField] Image noLaborerWarningImage;
        [SerializeField] Image noResourceForExistingProductionWarningImage;      

        public void Setup(Production production)
        {
            this.production = production;
            sp = new Shorthand_Production(production);
            int i;
            for (i = 0; i < sp.inputs.Count; i++)
            {
                // Missing slots are cloned from the first slot, so each list needs at least one
                // template entry set in the inspector.
                if (inputs.Count < i + 1)
                {
                    GameObject copyi = Instantiate(inputs[0].gameObject, inputs[0].transform.parent);
                    inputs.Add(copyi.GetComponent<Image>());
                    TextMeshProUGUI[] copyi_texts = copyi.GetComponentsInChildren<TextMeshProUGUI>(includeInactive: true);
                    // The clone's first child text is taken as the amount text and the second as
                    // the multiplier text.
                    inputTexts.Add(copyi_texts[0]);
                    inputMultiplierTexts.Add(copyi_texts[1]);
                    // Places each clone at its input position among its siblings.
                    copyi.transform.SetSiblingIndex(i);
                }
                inputs[i].sprite = sp.inputs[i].Key.sprite;
                inputs[i].gameObject.SetActive(true);
                inputs[i].gameObject.SetActive(true);
                // The multiplier text appears only when an input is needed more than once.
                inputMultiplierTexts[i].gameObject.SetActive(sp.inputs[i].Value > 1);
                inputMultiplierTexts[i].text = string.Format(" x{0}", sp.inputs[i].Value);
            }
            // Hides slots left active by an earlier, larger production.
            for (; i < inputs.Count; i++)
            {
                inputs[i].gameObject.SetActive(false);
            }
            int j;
            for (j = 0; j < sp.outputs.Count; j++)
            {
                if (outputs.Count < j + 1)
                {
                    GameObject copyj = Instantiate(outputs[0].gameObject, outputs[0].transform.parent);
                    outputs.Add(copyj.GetComponent<Image>());
                    TextMeshProUGUI[] copyj_texts = copyj.GetComponentsInChildren<TextMeshProUGUI>(includeInactive: true);
                    outputTexts.Add(copyj_texts[0]);
                    outputMultiplierTexts.Add(copyj_texts[1]);
                    // By now i equals the total number of input slots, so the clone is placed
                    // after all of them plus one more sibling.
                    copyj.transform.SetSiblingIndex(j + i + 1);
                }
                outputs[j].sprite = sp.outputs[j].Key.sprite;
                outputs[j].gameObject.SetActive(true);
                outputMultiplierTexts[j].gameObject.SetActive(sp.outputs[j].Value > 1);
                outputMultiplierTexts[j].text = string.Format("x{0}", sp.outputs[j].Value);
            }
            for (; j < outputs.Count; j++)
            {
                outputs[j].gameObject.SetActive(false);
            }
            foreach (Image x in plusImagesToHide)
            {
                x.gameObject.SetActive(false);
            }
            laborCostText.text = string.Format("{0}", sp.laborcost);
        }

        public void AddProduction()
        {
            GameManager.main.localPlayer.AddToQueueIfPossible(production);
        }

        public void RemoveProduction()
        {
            GameManager.main.localPlayer.RemoveFromQueueIfPossible(production);
        }

        /// <summary>
        /// count is how many of this production are already queued; incoming adds expected amounts
        /// to warehouse stock and counts as zero when null.
        /// </summary>
        public void SetTexts(int count, int availableLabor, Dictionary<ResourceType, int> incoming = null, bool sortByAvailability = false)
        {
            bool noInput = false;
            bool lockOption = false;
            // possibleAddition starts unbounded and shrinks per input; veryPossibleAddition starts
            // at count and considers incoming resources only.
            int possibleAddition = int.MaxValue, veryPossibleAddition = count;
            for (int i = 0; i < sp.inputs.Count; i++)
            {
                ResourceType resource = sp.inputs[i].Key;
                int needed = sp.inputs[i].Value;
                inputs[i].sprite = resource.sprite;

                // With nothing queued, each text shows the per-unit amount in brackets and is
                // dimmed below.
                if (count == 0)
                {
                    inputTexts[i].text = string.Format("({0})", sp.inputs[i].Value);
                }
                else
                {
                    inputTexts[i].text = string.Format("{0}", count * sp.inputs[i].Value);
                }

                int inStock = GameManager.main.localPlayer.warehouse[resource];
                int inIncoming = incoming is null ? 0 : incoming.GetValueOrDefault(resource, 0);
                int available = inStock + inIncoming;

                // This total also includes the inputs of this production's own queued units.
                int amountInQueue = GameManager.main.localPlayer.CountInputsInProductionQueue(resource) + GameManager.main.localPlayer.CountInputsInRecruitmentQueue(resource);

                if (count > 0 && available < amountInQueue) noInput = true;
                // This production's own queued use is added back and the result divided by the
                // per-unit need, giving the total units it could run. Example: available 10,
                // queued use 6 (4 of it from count 2 × needed 2) gives (10 − 6 + 4) / 2 = 4.
                possibleAddition = (int)math.min((float)possibleAddition, ((float)available - amountInQueue + needed * count) / needed);
                veryPossibleAddition = (int)math.min((float)veryPossibleAddition, ((float)inIncoming - amountInQueue + needed * count) / needed);
                // Red means one more unit cannot be afforded, which locks the up button. Orange
                // means incoming alone does not cover the queue, so stock is being drawn on.
                if (available < amountInQueue + needed)
                {
                    inputTexts[i].color = MoreColors.warningRed;
                    lockOption = true;
                }
                else if (inIncoming < amountInQueue)
                {
                    inputTexts[i].color = MoreColors.warningOrange;
                }
                else
                {
                    inputTexts[i].color = Color.black;
                }
                inputTexts[i].alpha = count == 0 ? 0.5f : 1f;
            }
            noResourceForExistingProductionWarningImage.enabled = noInput;

            // The warning shows only for productions that use labor, when available labor is
            // already negative.
            noLaborerWarningImage.enabled = sp.laborcost > 0 && availableLabor < 0;
            for (int i = 0; i < sp.outputs.Count; i++)
            {
                ResourceType resource = sp.outputs[i].Key;
                if (count == 0)
                {
                    outputTexts[i].text = string.Format("({0})", sp.outputs[i].Value);
                    outputTexts[i].alpha = 0.5f;
                }
                else
                {
                    outputTexts[i].text = string.Format("{0}", count * sp.outputs[i].Value);
                    outputTexts[i].alpha = 1f;
                }
                outputs[i].sprite = sp.outputs[i].Key.sprite;
            }
            if (count == 0)
            {
                productionCountText.text = "";
                productionCountText.alpha = 0.5f;
            }
            else
            {
                productionCountText.text = count.ToString();
                productionCountText.alpha = 1f;
            }
            // Labor caps the total too: count 3, labor 5 and cost 2 give 3 + 2.5 = 5.5, which
            // truncates to 5 if that is the smaller limit.
            if (sp.laborcost > 0) possibleAddition = (int)math.min(possibleAddition, count + (float)availableLabor / sp.laborcost);
            if (availableLabor < sp.laborcost && sp.laborcost > 0)
            {
                laborCostText.color = MoreColors.warningRed;
                lockOption = true;
            }
            else
            {
                laborCostText.color = Color.black;
            }
            if (count == 0)
            {
                laborCostText.text = string.Format("({0})", sp.laborcost);
                laborCostText.alpha = 0.5f;
            }
            else
            {
                laborCostText.text = string.Format("{0}", sp.laborcost * count);
                laborCostText.alpha = 1f;
            }
            upButton.interactable = !lockOption;
            // The shade marks a row that can't be started, but only when none of it is queued.
            shade.enabled = lockOption && count == 0;
            downButton.interactable = count != 0;
            if (scrollbar)
            {
                // The handle fraction is the queued share of the reachable total: count 2 with
                // possibleAddition 5 gives 0.4.
                scrollbar.size = count <= 0 ? 0 : (float)count / (float)Mathf.Max(count, possibleAddition);
                scrollbar.numberOfSteps = possibleAddition;
                // The second handle's width is the incoming-only reachable share of the sliding
                // area's width.
                scrollbarHandleForIncomingMet.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, count == 0 ? 0 : (float)veryPossibleAddition / (float)Mathf.Max(count, possibleAddition) * scrollbarSlidingArea.rect.width);
            }
            // Affordable rows move to the top and every other row to the bottom, so refreshing all
            // rows in turn groups them by availability.
            if (sortByAvailability && shade.enabled == false)
            {
                transform.SetAsFirstSibling();
            }
            else
            {
                transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Re-enables both buttons regardless of affordability or count, until the next SetTexts
        /// call overrides them.
        /// </summary>
        public void Enable()
        {
            upButton.interactable = true;
            downButton.interactable = true;
        }

        public void Disable()
        {
            upButton.interactable = false;
            downButton.interactable = false;
        }
    }
}
