/*
 * Shows one recruitment recipe as a row: the recruit type consumed, the resources, gold and labor
 * it costs, and the recruit type produced. Colours and dimming show whether the local player can
 * afford it. Start turns the recipe into a compact struct and lays out one resource icon per
 * distinct input by cloning a template. SetTexts refreshes numbers and warning colours and runs
 * Start itself while the struct is still empty. The toggle reports the player's choice to
 * parentView, and SetTexts receives the chosen state as isSet.
 */
using System.Linq;
using Aoiti.Parties;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class Book_RecruitmentUI : MonoBehaviour
{
    public Book_RecruitmentsView    parentView;

    public Image        shade;
    public TextMeshProUGUI goldCostText;
    public TextMeshProUGUI laborCostText;

    public Aoiti.Parties.Recruitment recruitment;
    [SerializeField]
    public struct Shorthand_Recruitment
    {
        public Aoiti.Parties.RecruitType inputRec;
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Aoiti.Industry.ResourceType, int>> inputResources;
        public Aoiti.Parties.RecruitType outputRec;
        public int goldcost;

        public Shorthand_Recruitment(Aoiti.Parties.Recruitment recruitment)
        {
            // Each distinct input is paired with how many times it occurs: inputs [A, A, B] give
            // (A, 2) and (B, 1).
            inputResources = recruitment.inputs.ToHashSet().Select(x => new System.Collections.Generic.KeyValuePair<Aoiti.Industry.ResourceType, int>(
                x,
                recruitment.inputs.Count(y => y == x)
                )).ToList();
            inputRec = recruitment.inputRecruitType;
            outputRec = recruitment.outputRecruitType;
            goldcost = recruitment.cost;
        }
    }
    public Shorthand_Recruitment sp;

    public Image                recruitInput;
    public TextMeshProUGUI      recruitInputText;
    public Image[]              resourceInputs;
    public TextMeshProUGUI[]    resourceInputTexts;
    public Image                recruitOutput;
    public TextMeshProUGUI      recruitOutputText;


    public Button               upButton;
    public Button               downButton;
    public Toggle               setToggle;
    public TextMeshProUGUI      recruitmentCountText;

    [SerializeField]
    private Image       arrowImage;


    // Start is called before the first frame update
    void Start()
    {
        // Nothing can be drawn without a recipe, so the row stays as authored.
        if (recruitment == null)
            return;

        sp = new Shorthand_Recruitment(recruitment);

        recruitInput.sprite = sp.inputRec?.sprite;
        recruitInput.SetNativeSize();
        recruitInputText.text = "0";

        // Clones go right after the template; the template at index s with n resources puts them
        // at s+1 to s+n.
        var sibIdx = resourceInputs[0].transform.GetSiblingIndex();        
        var newResourceInputs = new System.Collections.Generic.List<Image>();
        var newResourceInputTexts = new System.Collections.Generic.List<TextMeshProUGUI>();

        foreach (var rec in sp.inputResources)
        {
            sibIdx++;
            var newGO = Instantiate(resourceInputs[0].gameObject, resourceInputs[0].transform.parent);
            newGO.transform.SetSiblingIndex(sibIdx);
            var img = newGO.GetComponent<Image>();
            var txt = newGO.GetComponentsInChildren<TextMeshProUGUI>(true)[0];

            txt.text = "0";
            img.sprite = rec.Key.sprite;

            newResourceInputs.Add(img);
            newResourceInputTexts.Add(txt);
        }
        // Destroy only takes effect at the end of the frame, so the template still holds index s
        // while the arrow is placed; the arrays are swapped so later code indexes the clones only,
        // in the order of sp.inputResources.
        Destroy(resourceInputs[0].gameObject);
        resourceInputTexts = newResourceInputTexts.ToArray();
        resourceInputs = newResourceInputs.ToArray();

        sibIdx += 1;
        // The arrow moves to s+n+2: with the template at 3 and two resources, the clones sit at 4
        // and 5 and the arrow at 7.
        arrowImage.transform.SetSiblingIndex(++sibIdx);
        var arrowTexts = arrowImage.GetComponentsInChildren<TextMeshProUGUI>();

        goldCostText.text = sp.goldcost.ToString();
        laborCostText.text = sp.inputRec.labor.ToString();

        recruitOutput.sprite = sp.outputRec.sprite;
        recruitOutput.SetNativeSize();

        // The serialized field is replaced by the text found under the output image.
        recruitOutputText = recruitOutput.GetComponentInChildren<TextMeshProUGUI>();
        recruitOutputText.text = "0";

        // Both buttons are wired inside this check, so downButton is expected whenever upButton is
        // assigned.
        if (upButton)
        {
            upButton.onClick.AddListener(() =>
            {
                GameManager.main.localPlayer.AddToQueueIfPossible(recruitment);
            });
            downButton.onClick.AddListener(() =>
            {
                GameManager.main.localPlayer.RemoveFromQueueIfPossible(recruitment);
            });
        }
        if(setToggle)
        {
            setToggle.onValueChanged.AddListener(SetToggle);
        }
    }

    /// <summary>
    /// Choosing passes this recipe to the parent view, and clearing passes null.
    /// </summary>
    public void SetToggle(bool isOn)
    {
        Debug.Log($"Set toggle recruitment {isOn} {recruitment}");
        if (isOn)
        {
            parentView.SetRecruitment(recruitment);
        }
        else
        {
            parentView.SetRecruitment(null);
        }
    }

    /// <summary>
    /// Unchosen rows show per-unit costs in brackets at half alpha; chosen rows show signed totals
    /// at full alpha. canSet stays true only if the town has a recruit of the input type, every
    /// resource is available in the needed amount and the player's wealth covers the gold cost.
    /// </summary>
    public void SetTexts(
        bool isSet,
        int availableLabor,
        Aoiti.Factions.AvailResources availResources,
        Aoiti.Parties.Recruit[] townRecruits,
        Aoiti.Maps.Town town)
    {
        var count = 0;
        if (isSet)
            count = 1;
        // outputRec is null while sp still holds its default value, before Start built it, so
        // setup runs here first.
        if (sp.outputRec == null)
        {
            Start();
        }

        bool canSet = true;

        if (!townRecruits.Any(x => x.type == sp.inputRec))
        {
            recruitInputText.color = MoreColors.warningRed;
            canSet = false;
        }
        else
        {
            recruitInputText.color = Color.black;
        }
        // Inputs are shown as negative because they are consumed: a chosen row shows "-1", an
        // unchosen one "(1)".
        recruitInputText.text = count == 0 ? "(1)" : (-count).ToString();
        recruitInputText.alpha = count == 0 ? 0.5f : 1;

        for (int i = 0; i < sp.inputResources.Count; ++i)
        {
            // With a per-unit need of 3, an unchosen row shows "(3)" and a chosen row shows "-3".
            resourceInputTexts[i].text = count == 0 ? $"({sp.inputResources[i].Value})" : (-sp.inputResources[i].Value * count).ToString();

            var resType = sp.inputResources[i].Key;
            var resCount = sp.inputResources[i].Value;
            // A resource turns red when the available amount is below one unit's need.
            if (availResources[resType] < resCount)
            {
                canSet = false;
                resourceInputTexts[i].color = MoreColors.warningRed;
            }
            else
            {
                resourceInputTexts[i].color = Color.black;
            }
            resourceInputTexts[i].alpha = count == 0 ? 0.5f : 1;            
        }


        recruitOutputText.text = count == 0 ? "(1)" : count.ToString();
        recruitOutputText.alpha = count == 0 ? 0.5f : 1;

        if (GameManager.main.localPlayer.wealth < sp.goldcost)
        {
            goldCostText.color = MoreColors.warningRed;
            canSet = false;
        }
        else
        {
            goldCostText.color = Color.black;
        }

        // Labor only changes text and alpha here; its colour is left as it was.
        if (count == 0)
        {
            
            laborCostText.text = $"({sp.inputRec.labor})";
            laborCostText.alpha = 0.5f;
            goldCostText.text = $"({sp.goldcost})";
            goldCostText.alpha = 0.5f;
            recruitmentCountText.text = "";
            recruitmentCountText.alpha = 0.5f;
        }
        else
        {
            laborCostText.text = (count * sp.inputRec.labor).ToString();
            laborCostText.alpha = 1;
            goldCostText.text = $"{sp.goldcost * count}";
            goldCostText.alpha = 1;
            recruitmentCountText.text = count.ToString();
            recruitmentCountText.alpha = 1;
        }

        if(setToggle)
        {
            // A chosen row stays clickable even when unaffordable, so it can always be unset.
            // SetIsOnWithoutNotify updates the check mark without firing SetToggle, which would
            // call back into the parent view.
            setToggle.interactable = canSet || isSet;
            setToggle.SetIsOnWithoutNotify(isSet);
        }

        if(upButton)
        {
            // count is 0 or 1 here, so both buttons are enabled exactly when the row is chosen.
            upButton.interactable = count > 0;
            downButton.interactable = count != 0;
        }
    }

    /// <summary>
    /// Variant driven by a queue count instead of a chosen flag. It checks availability against
    /// what the queues have already claimed.
    /// </summary>
    public void SetTexts_OBSOLETE(int count, int availableLabor)
    {
        if (sp.outputRec == null)
        {
            Start();
        }

        bool canSet = true;

        int recruitInputCount = GameManager.main.localPlayer.CapitalTown.allRecruits.Count(x => x.type == sp.inputRec);
        // Recruits of the input type already claimed by the queue are subtracted; with 2 in the
        // capital and 2 claimed the result is 0 and the input turns red.
        int recruitInputMinusActive = recruitInputCount - GameManager.main.localPlayer.CountInputsInRecruitmentQueue(sp.inputRec);

        if(recruitInputMinusActive < 1)
        {
            recruitInputText.color = MoreColors.warningRed;
            canSet = false;
        }
        else
        {
            recruitInputText.color = Color.black;
        }
        recruitInputText.text = count == 0 ? "(1)" : (-count).ToString();
        recruitInputText.alpha = count == 0 ? 0.5f : 1;

        for (int i = 0; i < sp.inputResources.Count; ++i)
        {
            resourceInputTexts[i].text = count == 0 ? $"({sp.inputResources[i].Value})" : (-sp.inputResources[i].Value * count).ToString();

            var resType = sp.inputResources[i].Key;
            var resCount = sp.inputResources[i].Value;
            var activeResources = GameManager.main.localPlayer.CountInputsInProductionQueue(resType);
            activeResources += GameManager.main.localPlayer.CountInputsInRecruitmentQueue(resType);
            // Warehouse stock must cover both queues' claims plus one unit's need: with stock 5
            // and claims 3, a need of 2 passes (5 < 5 is false), while a need of 3 fails.
            if ( GameManager.main.localPlayer.warehouse[resType] < activeResources + resCount)
            {
                canSet = false;
                resourceInputTexts[i].color = MoreColors.warningRed;
            }
            else
            {
                resourceInputTexts[i].color = Color.black;
            }
            resourceInputTexts[i].alpha = count == 0 ? 0.5f : 1;
        }

        
        recruitOutputText.text = count == 0 ? "(1)" : count.ToString();
        recruitOutputText.alpha = count == 0 ? 0.5f : 1;

        // Labor is checked for one unit, not for count units.
        if (availableLabor < sp.inputRec.labor)
        {
            canSet = false;
            laborCostText.color = MoreColors.warningRed;
        }
        else
        {
            laborCostText.color = Color.black;
        }

        if (GameManager.main.localPlayer.wealth < sp.goldcost)
        {
            goldCostText.color = MoreColors.warningRed;
            canSet = false;
        }
        else
        {
            goldCostText.color = Color.black;
        }

        if (count == 0)
        {
            laborCostText.text = $"({sp.inputRec.labor})";
            laborCostText.alpha = 0.5f;
            goldCostText.text = $"({sp.goldcost})";
            goldCostText.alpha = 0.5f;
            recruitmentCountText.text = "";
            recruitmentCountText.alpha = 0.5f;
        }
        else
        {
            laborCostText.text = (count * sp.inputRec.labor).ToString();
            laborCostText.alpha = 1;
            goldCostText.text = $"{sp.goldcost * count}";
            goldCostText.alpha = 1;
            recruitmentCountText.text = count.ToString();
            recruitmentCountText.alpha = 1;

        }

        // Queuing more needs every check to pass; removing only needs something already queued.
        upButton.interactable = canSet;
        downButton.interactable = count != 0;
    }
}
