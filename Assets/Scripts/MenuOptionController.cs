/*
 * Receives option menu events and pushes their values into the render scale, a material float, an
 * audio mixer, the frame cap and the canvas UI scale. It also nudges or snaps the bound slider and
 * input field. QuitGame and ReturnToMainMenu first await a translated yes/no modal.
 * ApplyAutoUIScaleForResolution derives a scale from the screen height and routes it through the
 * clamping string overload of setCanvasUIScale.
 */
using System.Globalization;
using System.Threading.Tasks;
using Aoiti.UI;
using PrivaDex;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Audio;
using UnityEngine.UI;
using TMPro;
using Unity.Mathematics;
using UnityEngine.Rendering.Universal;

#nullable enable
//  This Mono script allows the options menu to control some parameters in a PostProcessing material.
public class MenuOptionController : MonoBehaviour
{
    /// <summary>
    /// Both the material and the mixer look up their float by this one name, so it must exist on
    /// whichever target this instance drives.
    /// </summary>
    [SerializeField] string exposedParameter;
    
    [Header("PostProcessing Control")]
    [SerializeField] Material  targetMaterial;
    [SerializeField] UniversalRenderPipelineAsset urpAsset;

    [SerializeField] Slider    slider;
    [SerializeField] TMP_InputField inputField;
    [SerializeField] TextMeshProUGUI outputText;
    [Header("Volume Control")]
    [SerializeField] private AudioMixer MainMixer;

    [SerializeField] private float lowerLimitOfUIScale = 0.5f;
    [SerializeField] private float upperLimitOfUIScale = 5f;
    

    public void SetRenderScale(float scale)
    {
        urpAsset.renderScale = scale;
    }

    public void SetOutputText(float value)
    {
        // "0.##" keeps at most two decimals and drops trailing zeros, so 1.256 shows as "1.26" and
        // 2.0 as "2"; the invariant culture keeps a dot separator.
        outputText.text = value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    public void SetMatParameterIntensity(float intensity)
    {
        targetMaterial.SetFloat(exposedParameter, intensity);
    }

    public void SetVolume(float volume) //THE KEY IS TO USE LOG10 FUNCTION!
    {
        // Turns a linear slider value into decibels: 1 gives 0 dB, 0.5 gives about -6.02 dB and
        // 0.1 gives -20 dB.
        MainMixer.SetFloat(exposedParameter, Mathf.Log10(volume) * 20);
    }

    public async void QuitGame()
    {
        Task<int> modalResponse = UIManager.main.modalWindow.ShowModal(
                "This will erase current progress. Are you sure?".SKTranslateFromString(),
                new string[] {
                    "Yes".SKTranslateFromString(),
                    "No".SKTranslateFromString() }
                );
        await modalResponse;

        // Only a result other than 1 goes on to quit.
        if (modalResponse.Result == 1)
        {
            return;
        }

        Application.Quit();
    }

    public async void ReturnToMainMenu()
    {
        Task<int> modalResponse = UIManager.main.modalWindow.ShowModal(
                "This will erase current progress. Are you sure?".SKTranslateFromString(),
                new string[] {
                    "Yes".SKTranslateFromString(),
                    "No".SKTranslateFromString() }
                );
        await modalResponse;

        if (modalResponse.Result == 1)
        {
            return;
        }

        //resetting player variables (depends on space and time singletons retaining after returning to main menu)
        TestMoveArmy.commandQueue.Clear();
        while (TestMoveArmy.activeCommand != null && !TestMoveArmy.activeCommand.isComplete)
        {
            //wait until all commands are gone
            await Task.Yield();
        }

        // Cancels every running tween before the scene load so none keep animating objects of the
        // unloaded scene.
        LeanTween.cancelAll();
        SceneManager.LoadScene(0);
    }


    public void changeSliderValue(float amount)
    {
        slider.value += amount;
    }

    public void changeInputNumberFieldValue(float amount)
    {
        if(float.TryParse(inputField.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float num)) {
            // Unparsable text is left unchanged; otherwise "1.5" plus 0.25 becomes "1.75".
            inputField.text = (num + amount).ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    public void setStickySlider(float value)
    {
        // value % 1 is the fractional part: 2.1 gives about 0.1 and snaps to 2, 2.9 gives about
        // 0.9 and snaps to 3, while 2.5 is left alone.
        float intPart = value % 1;

        if (intPart == 0)
        { //int
            return;
        }

        if (intPart < 0.2f || intPart > 0.8f)
        {
            slider.value = math.round(value);
        }
    }

    public void setCanvasUIScale()
    {
        UIManager.main?.SetUIScale(slider.value);
    }
    public void setCanvasUIScale(string value)
    {
        if(float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float num))
        {
            // Typed values are clamped to the serialized limits, so "7" applies 5 with the
            // defaults, and unparsable text falls back to 2. The slider overload above applies its
            // value unclamped.
            UIManager.main?.SetUIScale(Mathf.Clamp(num, lowerLimitOfUIScale, upperLimitOfUIScale));
        }
        else
        {
            UIManager.main?.SetUIScale(2);
        }
       
    }

    public void SetFrameCap(float value)
    {
        // vSyncCount must be 0, or Unity ignores targetFrameRate.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = Mathf.RoundToInt(value);
    }

    public async void ApplyAutoUIScaleForResolution()
    {
        if (GameMenuWindow.isLoadingPrefs)
        {
            return;
        }

        // The check is repeated after the delay because prefs loading may have begun while
        // waiting.
        await Task.Delay(100);

        if (GameMenuWindow.isLoadingPrefs)
        {
            return;
        }

        int h = Screen.height;

        // Heights up to 768 give 1.5, up to 900 give 1.75, up to 1080 give 2, up to 1440 give 2.5
        // and up to 2160 give 4; taller screens fall back to 2. For example, 1200 maps to 2.5.
        float num = h <= 768 ? 1.5f : h <= 900 ? 1.75f : h <= 1080 ? 2f : h <= 1440 ? 2.5f : h <= 2160 ? 4f : 2f;
        inputField.text = num.ToString("0.##", CultureInfo.InvariantCulture);
        setCanvasUIScale(num.ToString("0.##", CultureInfo.InvariantCulture));
    }
}
