/*
 * Restores every Toggle, Slider, TMP_Dropdown and TMP_InputField beneath this menu from
 * PlayerPrefs, and writes them back when the menu is disabled or destroyed. Each control is stored
 * under its GameObject name. After restoring a value, the code invokes that control's
 * onValueChanged by hand, so any listeners run with the stored value. The public setters below
 * forward single values to the camera controller, the screen, the autosaver and other static
 * settings. isLoadingPrefs is true only while the restore runs.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Aoiti.Enumerables;
using Aoiti.Strings;
using Aoiti.Parties;
using Aoiti.UI;
using Aoiti.Industry;
using Aoiti.Weather;
using Aoiti.Maps;
using Aoiti.Animations;
using Aoiti.Pathfinding;
using Aoiti.Combatting;
using Aoiti.Factions;
using Aoiti.Tutorials;
using RangeAttribute = UnityEngine.RangeAttribute;
using Object = UnityEngine.Object;
using GameMaster;
using Aoiti.Graphing;
using Aoiti.Maps.Effects;

namespace Aoiti.UI
{
    public class GameMenuWindow : MonoBehaviour
    {
        /// <summary>
        /// When true, Start hides the window only after the stored settings have been loaded, so a
        /// window that begins hidden is still restored once.
        /// </summary>
        [SerializeField]
        bool startDisabled = false;

        [Header("Graphical setting UI")]
        [SerializeField]
        TMP_Dropdown resolutionDropDown;

        [SerializeField]
        TMP_Dropdown autosaveDropDown;

        /// <summary>
        /// Static, so the last fullscreen choice is shared by every instance; SetResolution reads
        /// it to pick the screen mode and the height adjustment.
        /// </summary>
        static bool fullscreen;

        public CameraController MainCameraController;
        public GameObject gridlinesGO;
        public static bool isLoadingPrefs;

        public void ToggleEdgeScrolling(bool enabled)
        {
            MainCameraController?.ToggleEdgeScrolling(enabled);
        }

        public void ToggleMapGrid(bool enabled)
        {
            if (gridlinesGO)
                gridlinesGO.SetActive(enabled);
        }

        public void SetMapDraggingMouseButtonToLeft(bool enabled)
        {
            MainCameraController?.SetMapDraggingMouseButtonToLeft(enabled);
        }

        public void SetMapDraggingMouseButtonToRight(bool enabled)
        {
            MainCameraController?.SetMapDraggingMouseButtonToRight(enabled);
        }

        public void SetMapDraggingMouseButtonToMiddle(bool enabled)
        {
            MainCameraController?.SetMapDraggingMouseButtonToMiddle(enabled);
        }

        public void SetKeyScrollSpeed(float value)
        {
            MainCameraController?.SetKeyScrollSPeed(value);
        }

        public void SetEdgeScrollSpeed(float value)
        {
            MainCameraController?.SetEdgeScrolSpeed(value);
        }

        public void SetZoomSpeed(float value)
        {
            MainCameraController?.SetZoomSpeed(value);
        }

        public void ActivatePixelCamera(bool value)
        {
            MainCameraController?.ActivatePixelCameras(value);
        }


        void Start()
        {
            // Looked up at Start; if no CameraController exists it stays null, and the forwarding
            // setters above skip their call.
            MainCameraController = FindFirstObjectByType<CameraController>();
            // ReadFromRegistry contains no await, so it finishes before this returns. The
            // OnDisable save that SetActive(false) triggers therefore writes the restored values,
            // not the scene defaults.
            ReadFromRegistry();

            if (startDisabled)
                gameObject.SetActive(false);
        }

        void OnDisable()
        {
            // Saves on every deactivation, so closing the menu persists its current settings.
            WriteToRegistry();
        }

        void OnDestroy()
        {
            WriteToRegistry();
        }

        async void ReadFromRegistry()
        {
            isLoadingPrefs = true;

            var toggles = GetComponentsInChildren<Toggle>(true);
            var sliders = GetComponentsInChildren<Slider>(true);
            var dropdowns = GetComponentsInChildren<TMP_Dropdown>(true);
            var inputFields = GetComponentsInChildren<TMP_InputField>(true);

            foreach (var toggle in toggles)
            {
                // Stored as 1 or 0. The current isOn is the fallback, so a toggle with no saved
                // key keeps its scene value.
                toggle.isOn = PlayerPrefs.GetInt(toggle.name, toggle.isOn ? 1 : 0) == 1;
                // Unity's isOn setter only fires the event when the value changes. This explicit
                // call makes listeners run even when the stored value equals the current one.
                toggle.onValueChanged.Invoke(toggle.isOn);
            }
            foreach(var slider in sliders)
            {
                slider.value = PlayerPrefs.GetFloat(slider.name, slider.value);
                slider.onValueChanged.Invoke(slider.value);
                Debugging.DebugController.AddLine(slider.name + ": " + slider.value);
            }
            foreach (var dropdown in dropdowns)
            {
                // Unlike the other controls, the fallback here is index 0 rather than the current
                // value, so a dropdown with no saved key is reset to its first option.
                dropdown.value = PlayerPrefs.GetInt(dropdown.name, 0);
                dropdown.onValueChanged.Invoke(dropdown.value);
            }
            foreach (var inputField in inputFields)
            {
                inputField.text = PlayerPrefs.GetString(inputField.name, inputField.text);
                inputField.onValueChanged.Invoke(inputField.text);
            }

            isLoadingPrefs = false;
        }
        void WriteToRegistry()
        {
            var toggles = GetComponentsInChildren<Toggle>(true);
            var sliders = GetComponentsInChildren<Slider>(true);
            var dropdowns = GetComponentsInChildren<TMP_Dropdown>(true);
            var inputFields = GetComponentsInChildren<TMP_InputField>(true);

            foreach (var toggle in toggles)
            {
                // Keys are plain GameObject names, so any controls sharing a name share one stored
                // value, and the last one written wins.
                PlayerPrefs.DeleteKey(toggle.name);
                PlayerPrefs.SetInt(toggle.name, toggle.isOn ? 1 : 0);
            }
            foreach (var slider in sliders)
            {
                PlayerPrefs.DeleteKey(slider.name);
                PlayerPrefs.SetFloat(slider.name, slider.value);
            }
            foreach (var dropdown in dropdowns)
            {
                PlayerPrefs.DeleteKey(dropdown.name);
                PlayerPrefs.SetInt(dropdown.name, dropdown.value);
            }
            foreach (var inputField in inputFields)
            {
                PlayerPrefs.DeleteKey(inputField.name);
                PlayerPrefs.SetString(inputField.name, inputField.text);
            }

            // Flushes PlayerPrefs to disk immediately rather than waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }

        public async void ToggleFullScreen(bool isFulscreen)
        {
            fullscreen = isFulscreen;
            // The static flag is stored synchronously, but the mode change runs in a later
            // continuation, after the calling event handler has returned.
            await Task.Yield();
            Screen.fullScreenMode = isFulscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
        }

        public async void SetResolution(int selection)
        {
            if (selection < 0) return;

            await Task.Yield();
            // Option text is split on " x ", so "1920 x 1080" yields the tokens "1920" and "1080".
            string[] tokens = resolutionDropDown.options[selection].text.Split(" x ");
            // If both tokens parse, windowed mode subtracts 32 from the height and fullscreen
            // keeps it. For example, 1920 x 1080 requests 1920 x 1048 when windowed and 1920 x
            // 1080 when fullscreen.
            if (int.TryParse(tokens[0], out int width) && int.TryParse(tokens[1], out int height))
                Screen.SetResolution(width, height - (fullscreen ? 0 : 32), fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
        }

        public void SetAutosave (int selection)
        {
            // Cases follow the dropdown's option order. An index outside 0 to 5 leaves frequency
            // and the enabled flag unchanged, but still updates turnOffset below.
            switch (selection)
            {
                case 0: //off
                    Autosaver.saveFrequency = 999999;
                    Autosaver.autosave_enabled = false;
                    break;

                case 1: //every turn
                    Autosaver.saveFrequency = 1;
                    Autosaver.autosave_enabled = true;
                    break;

                case 2: //every 2 turns
                    Autosaver.saveFrequency = 2;
                    Autosaver.autosave_enabled = true;
                    break;

                case 3: //every 4 turns
                    Autosaver.saveFrequency = 4;
                    Autosaver.autosave_enabled = true;
                    break;

                case 4: //every 8 turns
                    Autosaver.saveFrequency = 8;
                    Autosaver.autosave_enabled = true;
                    break;

                case 5: //every 16 turns
                    Autosaver.saveFrequency = 16;
                    Autosaver.autosave_enabled = true;
                    break;
            }
            // Records the current turn number as the autosave offset, but only when a GameManager
            // exists; otherwise the previous offset is kept.
            if (GameManager.main)
                Autosaver.turnOffset = GameManager.main.date.turnNo;
        }

        public void setFloatingTownLabels (bool enabled)
        {
            TownInfoUI.RELATIVE_MOVEMENT = enabled;
        }

        public void setTownLabelOffset (float value)
        {
            TownInfoUI.Y_POSITION_OFFSET = value;
        }

        public void setPostAttackFireAnimationLongevity(int value)
        {
            // The dropdown index is cast straight to the enum, so option order must match the
            // enum's underlying values.
            RecruitAnimatorController.postAttackFireAnimationLongevity = (RecruitAnimatorController.PostAttackFireAnimationLongevity)value;
        }

        public void setPlayerUnitMoveSpeed(float value)
        {
            // Local-player and opponent movement use separate static step lengths; this one is for
            // the local player.
            MoveCommand.LOCAL_PLAYER_MOVE_STEP_LENGTH = value;
        }

        public void setOpponentUnitMoveSpeed(float value)
        {
            MoveCommand.NON_LOCAL_PLAYER_MOVE_STEP_LENGTH = value;
        }
    }

}
