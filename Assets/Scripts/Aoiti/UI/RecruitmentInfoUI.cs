/*
 * Builds a recipe row for one recruitment once, at start. The row shows the input recruit icon,
 * one icon per resource input joined by plus signs, an arrow carrying the cost, and the output
 * recruit icon. Start clones the plus and resource templates once per input, destroys the
 * templates, and replaces resourceInputs and resourceInputTexts with the clones. SetTexts indexes
 * those arrays by input position, so it relies on Start having run with a recruitment set.
 * SetTexts shows the queued count and colours an input red when the local player cannot cover one
 * more batch.
 */
using System;
using System.Collections.Generic;
using Aoiti.Industry;
using Aoiti.Parties;
using Aoiti.UI;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Aoiti.Trading;
using UnityEngine.EventSystems;
using System.Linq;


namespace Aoiti.UI
{
    public class RecruitmentInfoUI : MonoBehaviour
    {
        public TextMeshProUGUI costText;
        public Recruitment recruitment;
        public Image recruitInput;
        public Image[] resourceInputs;
        public Image recruitOutput;
        public TextMeshProUGUI recruitInputText;
        public TextMeshProUGUI[] resourceInputTexts;
        public TextMeshProUGUI recruitOutputText;
        public Button upButton;
        public Button downButton;
        [SerializeField]
        Image plusImage;
        [SerializeField]
        Image arrowImage;

        void Start()
        {
            if (recruitment == null) return;

            // The input recruit type may be null, so its sprite is read conditionally. The output
            // type below has no such check.
            recruitInput.sprite = recruitment.inputRecruitType?.sprite;
            recruitInput.SetNativeSize();
            recruitInputText.text = "0";

            var resourceInputList = new List<Image>();
            var resourceInputTextList = new List<TextMeshProUGUI>();
            // Clones are placed right after the template in sibling order, alternating plus and
            // icon. With the template at index 1 and two inputs, the pluses land at 2 and 4 and
            // the icons at 3 and 5.
            var index = resourceInputs[0].transform.GetSiblingIndex();
            foreach (var item in recruitment.inputs)
            {
                index += 1;
                var plusClone = Instantiate(this.plusImage.gameObject, plusImage.transform.parent);
                plusClone.transform.SetSiblingIndex(index);
                index += 1;
                var inputClone = Instantiate(resourceInputs[0].gameObject, resourceInputs[0].transform.parent);
                inputClone.transform.SetSiblingIndex(index);
                var image = inputClone.GetComponent<Image>();
                var text = inputClone.GetComponentInChildren<TextMeshProUGUI>();
                text.text = "0";
                image.sprite = item.sprite;
                resourceInputList.Add(image);
                resourceInputTextList.Add(text);
            }
            // The template is removed once the clones exist, so exactly one icon per input
            // remains.
            Destroy(resourceInputs[0].gameObject);
            resourceInputTexts = resourceInputTextList.ToArray();
            resourceInputs = resourceInputList.ToArray();


            index += 1;
            // index is raised twice before use. In the two-input example, index ends the loop at
            // 5, so the arrow goes to 7 and the output, below, to 9.
            arrowImage.transform.SetSiblingIndex(index += 1);
            costText = arrowImage.GetComponentInChildren<TextMeshProUGUI>();
            costText.text = recruitment.cost.ToString();

            index += 1;
            recruitOutput.sprite = recruitment.outputRecruitType.sprite;
            recruitOutput.SetNativeSize();
            recruitOutput.transform.SetSiblingIndex(index += 1);
            recruitOutputText = recruitOutput.GetComponentInChildren<TextMeshProUGUI>();
            recruitOutputText.text = "0";

            Destroy(plusImage.gameObject);

            // Each button only requests a change to the local player's queue; the "IfPossible"
            // calls decide whether it happens.
            upButton.onClick.AddListener(() => { GameManager.main.localPlayer.AddToQueueIfPossible(recruitment); });
            downButton.onClick.AddListener(() => { GameManager.main.localPlayer.RemoveFromQueueIfPossible(recruitment); });
        }
        public void SetTexts(int count)
        {
            // Inputs are shown as negative amounts and the output as positive, so they read as
            // consumed and produced.
            recruitInputText.text = (-count).ToString();
            for (int i = 0; i < recruitment.inputs.Count; i++)
            {
                resourceInputTexts[i].text = (-count).ToString();
                ResourceType resource = recruitment.inputs[i];
                // Red when stock cannot cover what both queues already need plus one more batch.
                // For example, warehouse 3, production queue 1, recruitment queue 1, and a recipe
                // that lists this resource twice give 3 < 4, so the text is red.
                if (GameManager.main.localPlayer.warehouse[resource] <
                    GameManager.main.localPlayer.CountInputsInProductionQueue(resource)
                    + GameManager.main.localPlayer.CountInputsInRecruitmentQueue(resource)
                    + recruitment.inputs.Count(x=>x==resource)
                    )
                {
                    resourceInputTexts[i].color = Color.red;
                }
                else
                {
                    resourceInputTexts[i].color = Color.white;
                }
            }
            recruitOutputText.text = count.ToString();
            // The input recruit is red when available labor is below its type's labor, or when no
            // spare recruit of that type remains. For example, 2 such recruits in the capital with
            // 2 already queued leaves 0, which is red.
            if (recruitment.inputRecruitType != null
                && (GameManager.main.localPlayer.availableLabor < recruitment.inputRecruitType.labor
                || GameManager.main.localPlayer.CapitalTown.allRecruits.Count(x => x.type == recruitment.inputRecruitType)
                    - GameManager.main.localPlayer.CountInputsInRecruitmentQueue(recruitment.inputRecruitType) < 1))
            {
                recruitInputText.color = Color.red;
            }
            else
            {
                recruitInputText.color = Color.white;
            }
        }
    }
}
