/*
 * Fills a TextMeshPro label once at start with the app version, product name or edition, each
 * followed by the serialized suffix, or schedules a repeating FPS readout.
 */
using TMPro;
using UnityEngine;

public class DebugInfoShower : MonoBehaviour
{
    [SerializeField]
    enumDataType dataType;

    [SerializeField]
    TextMeshProUGUI text;

    [SerializeField]
    string suffix;

    private void Awake()
    {
        // This replaces any inspector-assigned label with the one on this GameObject, so a
        // TextMeshProUGUI must sit on the same object. Awake runs before Start, which uses it.
        text = GetComponent<TextMeshProUGUI>();
    }
    void Start()
    {
        if (dataType == enumDataType.version)
        {
            text.text = Application.version + " " + suffix;
            return;
        }
        if (dataType == enumDataType.applicationName)
        {
            text.text = Application.productName + " " + suffix;
            return;
        }
        if (dataType == enumDataType.edition)
        {
            var editionNames = Application.version.Split(" ");
            // The edition is the second space-separated word of the version string; a version with
            // no space gives an empty edition.
            string editionName = editionNames.Length > 1 ? editionNames[1] : "";
            text.text = editionName + " " + suffix;
            return;
        }
        if (dataType == enumDataType.FPS)
        {
            // The method is looked up by this string at runtime, so the built name must match a
            // method on this component. The first call comes after one second, then every half
            // second.
            InvokeRepeating("UpdateFPS" + suffix, 1.0f, 0.5f);
            return;
        }
    }
    private void UpdateFPS()
    {
        // This is instantaneous FPS from the last frame's unscaled delta, so Time.timeScale has no
        // effect; the int cast truncates, e.g. 0.016 s gives 62.5, shown as 62.
        text.text = string.Format("FPS: {0}",
                 (int)(1f / Time.unscaledDeltaTime));
    }
    [SerializeField]
    enum enumDataType
    {
        version,
        applicationName,
        FPS,
        edition,
    }
}
