/*
 * One resource row with stock, production, consumption, trade balance and optional local demand,
 * plus a net-change label, arrow sprite and tooltip. Both SetText overloads work from net =
 * expected - consumed + tradebalance (minus local demand in the longer one). They colour the stock
 * red when stock plus net would go below zero and orange when the stock is only shrinking. Each
 * label is optional and is skipped if unassigned.
 */
using Aoiti.Industry;
using PrivaDex;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Aoiti.UI
{
    public class ResourceInfoUI : MonoBehaviour
    {
        public ResourceType resourceType;
        public Image resourceImage;
        public TextMeshProUGUI warehouseContentLabel;
        public TextMeshProUGUI productionLabel;
        public TextMeshProUGUI consumptionLabel;
        public TextMeshProUGUI tradeBalanceLabel;
        public TextMeshProUGUI localDemandLabel;
        public TextMeshProUGUI expectedChangeLabel;
        [Header("Expected change graphics requires 3 sprites: positive, negative, and neutral. Any can be null")]
        public Image expectedChangeImage;
        /// <summary>
        /// Read as index 0 for a positive net change, 1 for negative and 2 for zero, so it needs at
        /// least three entries whenever expectedChangeImage is set.
        /// </summary>
        public Sprite[] expectedChangeSprites;
        public ToolTipUI toolTip;
        public Image selectionGraphic;
        public Color normalColor = Color.black;

        public void SetSelection(bool selected)
        {
            selectionGraphic.enabled = selected;
        }
        public void SetText(int warehouseCount, int expected, int consumed, int tradebalance)
        {
            if (warehouseContentLabel)
            {
                warehouseContentLabel.text = warehouseCount.ToString();
                // Red when stock plus net change is negative: stock 2, produced 2, consumed 5,
                // trade 0 gives 2 - 3 = -1.
                if (warehouseCount + expected - consumed + tradebalance < 0)
                {
                    warehouseContentLabel.color = MoreColors.warningRed;
                }
                else if (expected - consumed + tradebalance < 0)
                {
                    // Orange when the stock survives but the net is negative: stock 10 with the
                    // same flows gives 7, still falling by 3.
                    warehouseContentLabel.color = MoreColors.warningOrange;
                }
                else
                {
                    warehouseContentLabel.color = normalColor;
                }
            }
            if (productionLabel)
            {
                // "+#;-#;+0" writes 5 as "+5", -5 as "-5" and 0 as "+0"; a zero value is dimmed to
                // half alpha.
                productionLabel.text =
                    expected.ToString("+#;-#;+0");
                productionLabel.alpha = expected == 0 ? 0.5f : 1f;
            }
            if (consumptionLabel)
            {
                // Consumption is shown negated, and the zero section "-0" keeps the minus sign
                // even when nothing is consumed.
                consumptionLabel.text =
                    (-consumed).ToString("+#;-#;-0");
                consumptionLabel.alpha = consumed == 0 ? 0.5f : 1f;
            }
            if (tradeBalanceLabel)
            {
                tradeBalanceLabel.text =
                    tradebalance.ToString("+#;-#;+0");
                tradeBalanceLabel.alpha = tradebalance == 0 ? 0.5f : 1f;
            }
            if (expectedChangeLabel)
            {
                expectedChangeLabel.text =
                    (expected - consumed + tradebalance).ToString("+#;-#;+0");
            }

            if (expectedChangeImage)
            {
                if (expected - consumed + tradebalance > 0)
                {
                    expectedChangeImage.sprite = expectedChangeSprites[0];
                }
                else if (expected - consumed + tradebalance < 0)
                {
                    expectedChangeImage.sprite = expectedChangeSprites[1];
                }
                else
                {
                    expectedChangeImage.sprite = expectedChangeSprites[2];
                }
            }

            if (toolTip)
            {
                // The tooltip uses "0" for zero sections, so unlike the labels it shows no sign on
                // zero.
                toolTip.overrideText = (string)new SmartString(
                    $"(produced:{expected:+#;-#;0} consumed:{-consumed:+#;-#;0} trade balance:{tradebalance:+#;-#;0})",
                    null, true);
            }
        }
        
        /// <summary>
        /// Like the four-value overload but also takes local demand, shown negated and subtracted
        /// for the orange test and the net label. The red test ignores it, zeros dim to 0.3 alpha,
        /// and expectedChangeImage is not updated.
        /// </summary>
        public void SetText(int warehouseCount, int expected, int consumed, int tradebalance, int localDemand)
        {
            if (warehouseContentLabel)
            {
                warehouseContentLabel.text = warehouseCount.ToString();
                if (warehouseCount + expected - consumed + tradebalance < 0)
                {
                    warehouseContentLabel.color = MoreColors.warningRed;
                }
                else if (expected - consumed + tradebalance - localDemand < 0)
                {
                    // Example: stock 10, produced 4, consumed 2, trade 0, local demand 3 gives 2 -
                    // 3 = -1, so orange, while the red test sees 10 + 2 = 12.
                    warehouseContentLabel.color = MoreColors.warningOrange;
                }
                else
                {
                    warehouseContentLabel.color = normalColor;
                }
            }
            if (productionLabel)
            {
                productionLabel.text =
                    expected.ToString("+#;-#;+0");
                productionLabel.alpha = expected == 0 ? 0.3f : 1f;
            }
            if (consumptionLabel)
            {
                consumptionLabel.text =
                    (-consumed).ToString("+#;-#;-0");
                consumptionLabel.alpha = consumed == 0 ? 0.3f : 1f;
            }
            if (tradeBalanceLabel)
            {
                tradeBalanceLabel.text =
                    tradebalance.ToString("+#;-#;+0");
                tradeBalanceLabel.alpha =tradebalance==0? 0.3f : 1f;
            }
            if (localDemandLabel)
            {
                localDemandLabel.text =
                    (-localDemand).ToString("+#;-#;-0");
                localDemandLabel.alpha = localDemand==0? 0.3f :1f;
            }
            if (expectedChangeLabel)
            {
                expectedChangeLabel.text =
                    (expected - consumed + tradebalance - localDemand).ToString("+#;-#;+0");
            }


            if (toolTip)
            {
                toolTip.overrideText = (string)new SmartString(
                    $"(produced:{expected:+#;-#;0} consumed:{-consumed:+#;-#;0} trade balance:{tradebalance:+#;-#;0} local demand:{-localDemand:+#;-#;0})",
                    null, true);
            }
        }

        /// <summary>
        /// With no resource type assigned, the sprite set in the inspector stays.
        /// </summary>
        public void Start()
        {
            if (resourceType == null)
            {
                return;
            }
            resourceImage.sprite = resourceType.sprite;
        }
    }
}
