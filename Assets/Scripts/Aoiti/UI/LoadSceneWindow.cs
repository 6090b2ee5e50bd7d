/*
 * Shows load progress as a filled bar and a whole-number percent text. Setting progress goes
 * through SetLoadBar, so every value is clamped to 0–100.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Aoiti.UI
{
    /// <summary>
    /// The loading screen: a bar that fills as the progress (in percent) grows.
    /// </summary>
    public class LoadSceneWindow : MonoBehaviour
    {
        [SerializeField] Image loadBar;
        [SerializeField] TextMeshProUGUI percentText;
        float _progress;

        public float progress
        {
            get => _progress;
            set => SetLoadBar(value);
        }

        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void SetLoadBar(float percent)
        {
            // 150 becomes 100 and a full bar; 42.7 gives a fill of 0.427 and the text 42%.
            _progress = Mathf.Clamp(percent, 0, 100);
            if (loadBar)
            {
                loadBar.fillAmount = _progress / 100f;
            }
            if (percentText)
            {
                percentText.text = $"{Mathf.FloorToInt(_progress)}%";
            }
        }
    }
}
