// Scene 1: saving and loading. The game menu's Save and Load buttons open the load/save window (LoadSaveWindow): its
// title, the saves (a row per file: clicking it picks the file, its Delete button deletes it), the file name, OK and
// Cancel. The Autosaver saves every N turns as the game menu's Autosave setting says; the VersionCompatibilityPatcher
// mends a loaded save of another version. The asset references take in the assets that the scene's objects made.
using Aoiti.UI;
using PrivaDex;
using TMPro;
using UnityEditor.Events;
using UnityEngine;
using UnityEngine.UI;

namespace GameHost
{
    public static partial class Scenes
    {
        [Part(95)]
        static void GameSaveLoad()
        {
            GameObject windowsRoot = canvas.transform.Find("Windows").gameObject;
            GameObject window = Make.Ui(windowsRoot, "Load save window", active: false);
            GameObject saves = Make.Ui(window, "Saves");
            GameObject row = Make.Ui(saves, "Save", active: false);
            Make.Component<Button>(row);
            TextMeshProUGUI rowText = Make.Component<TextMeshProUGUI>(row);
            TMP_InputField filename = Make.Component<TMP_InputField>(Make.Ui(window, "Filename"), f => f.textComponent = Make.Text(f.gameObject, "Text"));
            Button cancel = LocalizedButton(window, "Cancel", "Cancel");
            LoadSaveWindow loadSave = Make.Component<LoadSaveWindow>(window, w =>
            {
                Serialized.Set(w, "WindowName", LocalizedText(window, "Title", ""));
                Serialized.Set(w, "ReferenceFilename", rowText);
                Serialized.Set(w, "filenameInputField", filename);
                Serialized.Set(w, "OKButton", LocalizedButton(window, "OK", "OK"));
                Serialized.Set(w, "CancelButton", cancel);
            });
            UnityEventTools.AddVoidPersistentListener(cancel.onClick, loadSave.ShowHideUI);
            UnityEventTools.AddObjectPersistentListener<TextMeshProUGUI>(LocalizedButton(row, "Delete", "Delete").onClick, loadSave.DeleteSave, rowText);

            GameObject files = Make.Ui(windowsRoot.transform.Find("Game menu").gameObject, "Files");
            UnityEventTools.AddVoidPersistentListener(LocalizedButton(files, "Save", "Save").onClick, loadSave.StartSaveMode);
            UnityEventTools.AddVoidPersistentListener(LocalizedButton(files, "Load", "Load").onClick, loadSave.StartLoadMode);

            Make.Component<Autosaver>(Root("Autosaver"));
            Make.Component<VersionCompatibilityPatcher>(Root("Version compatibility patcher"), p => Serialized.Set(p, "defaultTechtree", Content.techtree));
            Content.RegisterAssetReferences();
        }

        /// <summary>A PrivaDex text as the scene holds it: the text and its SmartString (the key it is translated from).</summary>
        static PrivaDexTMPro_TextUI LocalizedText(GameObject parent, string name, string text)
        {
            return Make.Component<PrivaDexTMPro_TextUI>(Make.Ui(parent, name), t =>
            {
                t.text = text;
                Serialized.Set(t, "loc_text", new SmartString(text));
            });
        }

        static Button LocalizedButton(GameObject parent, string name, string label)
        {
            GameObject go = Make.Ui(parent, name);
            Make.Component<Image>(go, i => i.sprite = Content.blank);
            Button button = Make.Component<Button>(go);
            LocalizedText(go, "Label", label);
            return button;
        }
    }
}
