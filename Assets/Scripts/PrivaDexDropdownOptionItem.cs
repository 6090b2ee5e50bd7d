/*
 * Gives a dropdown option label the override font of the locale whose native name equals its text.
 */
using PrivaDex;
using TMPro;
using UnityEngine;

public class PrivaDexDropdownOptionItem : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI textMeshProUGUI;

    private void Start()
    {
        // Checked once at Start; no match or no override font keeps the current font.
        if (SKLoc.FirstOrNot(LocalizationSettings.instance.GetAvailableLocaleInfos(), x => x.nativeName == textMeshProUGUI.text, out var localeInfo) && localeInfo.overideSettings.fontAsset)
        {
            textMeshProUGUI.font = localeInfo.overideSettings.fontAsset;
        }
    }
}
