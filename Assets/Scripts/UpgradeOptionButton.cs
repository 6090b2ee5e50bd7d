/*
 * Shows one upgrade as a button: Awake collects the Button and RectTransform and builds a pool
 * from the dependency pipe template, and SetupFor fills in the name, tooltip, icon, availability
 * and any produced resource.
 */
using Aoiti.UI;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

using TMPro;
using Aoiti.Extensions;
using PrivaDex;


[RequireComponent(typeof(RectTransform))]
public class UpgradeOptionButton : MonoBehaviour
{
    public RectTransform rectTransform;
    public Aoiti.goPool<RectTransform> pipe_pool;

    public Button button;

    [SerializeField] RectTransform dependency_pipe_transform;

    [SerializeField] Image buttonImage;
    [SerializeField] TextMeshProUGUI text;
    [SerializeField] ToolTipUI tooltip;
    [SerializeField] Image AlreadyHasImage;
    [SerializeField] Image CannotUpgradeImage;
    [SerializeField] Color unavailableColor;
    [SerializeField] Image ResourceImage;


    public UpgradeManagerActionAbility.Upgrade upgrade;
    public bool alreadyHas;


    private void Awake()
    {
        button = GetComponent<Button>();
        rectTransform = GetComponent<RectTransform>();
        pipe_pool = new Aoiti.goPool<RectTransform>(dependency_pipe_transform.gameObject, 1);
        // The template itself is hidden once the pool is built from it.
        dependency_pipe_transform.gameObject.SetActive(false);
    }

    public void SetupFor(UpgradeManagerActionAbility.Upgrade upgrade, bool alreadyHas, bool blocked, bool notYetAvail)
    {
        this.upgrade = upgrade;
        this.alreadyHas = alreadyHas;
        text.text = upgrade.upgrade.name;
        tooltip.overrideText = upgrade.upgrade.info.SKTranslateFromString();
        // Prefers sprite32, falling back to sprite16 when it is null.
        if (upgrade.upgrade.sprite32 == null)
        {
            buttonImage.sprite = upgrade.upgrade.sprite16;
        }
        else
        {
            buttonImage.sprite = upgrade.upgrade.sprite32;

        }


        // Any one of the three flags disables the button and tints it; only alreadyHas and blocked
        // also get their own overlay image.
        button.interactable = !(blocked || alreadyHas || notYetAvail);

        buttonImage.color = (blocked || alreadyHas || notYetAvail) ? unavailableColor : Color.white;
        AlreadyHasImage.enabled = alreadyHas;
        CannotUpgradeImage.enabled = blocked;

        // Shows the resource sprite of the first ResourceProducingAtUpgradePassiveAbility among
        // the upgrade's abilities, and hides the image when there is none.
        if (upgrade.upgrade.abilities.OfType<ResourceProducingAtUpgradePassiveAbility>().FirstOrNot(out var resAbility))
        {
            ResourceImage.enabled = true;
            ResourceImage.sprite = resAbility.resourceTypeToProduceOnUpgrade.sprite;
        }
        else
        {   
            ResourceImage.enabled = false;
        }
    }
}
