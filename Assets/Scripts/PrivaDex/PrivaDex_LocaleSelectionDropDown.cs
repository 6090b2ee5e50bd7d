using TMPro;
using UnityEngine;

namespace PrivaDex
{
    /// <summary>
    /// Marks the locale selection popup: a dropdown whose options are the locales' native names.
    /// LocalizationSettings leaves its options untranslated (a language is always listed by its own name).
    /// </summary>
    [RequireComponent(typeof(TMP_Dropdown))]
    public class PrivaDex_LocaleSelectionDropDown : MonoBehaviour
    {
    }
}
