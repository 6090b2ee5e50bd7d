/*
 * Handlers for the main menu's buttons. Start caches a shared menu music source, turns off vsync
 * so the frame-rate cap applies, and records the launch time in crash report metadata. The other
 * handlers load scenes by name or build index, set static flags that the next scene reads, toggle
 * mute on the shared music source, and launch an external map editor.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine.CrashReportHandler;
using GaldaNor.Utils;

using Debug = UnityEngine.Debug;

public class MainMenuManager : MonoBehaviour
{

    [SerializeField]
    private string TestSceneName;

    [SerializeField]
    private AudioSource _MenuTrack;
    /// <summary>
    /// Static so that every menu instance shares one source. Start assigns it only while it is
    /// still null, so the first non-null serialized source is kept.
    /// </summary>
    private static AudioSource MenuTrack;

    [SerializeField]
    int targetFrameRate = 60;

    public void Start()
    {
        if (MenuTrack == null) MenuTrack = _MenuTrack;
        // Application.targetFrameRate is ignored while vsync is on, so vsync is turned off first.
        QualitySettings.vSyncCount = 0;

        Application.targetFrameRate = targetFrameRate;
        CrashReportHandler.SetUserMetadata("StartProgram", DateTime.Now.ToString());
    }

    public void LoadTestLevel()
    {
        SceneManager.LoadScene(TestSceneName, LoadSceneMode.Single);
    }

    public void SetTutorial(string tutorialName)
    {
        Aoiti.Tutorials.TutorialManager.ACTIVETUTORIALNAME = tutorialName;
        // Picking a tutorial always clears the new-game flag.
        SetNewGame(false);
    }

    public void SetNewGame(bool isNewGame)
    {
        NewGameSetup.START_NEW_GAME = isNewGame;
    }

    public void LoadLevel(string sceneName)
    {
        SceneManager.LoadSceneAsync(sceneName);
    }

    public void LoadNextLevel()
    {
        // Loads the scene whose build index is one above the active scene's.
        SceneManager.LoadSceneAsync(SceneManager.GetActiveScene().buildIndex + 1);
    }

    /// <summary>
    /// Each frame lowers the volume by deltaTime / secondsToFadeOut, so a fade from 1 takes about
    /// secondsToFadeOut seconds. For example, with 2 seconds at 60 fps the volume drops by about
    /// 0.0083 per frame. Once the volume is at or below 0.01 it is set to zero, the source is
    /// stopped, and the AudioSource component is destroyed.
    /// </summary>
    private IEnumerator FadeOutAudio(AudioSource audioMusic, float secondsToFadeOut)
    {
        Debug.LogWarning("fading out audio");
        while (audioMusic.volume > 0.01f)
        {
            audioMusic.volume -= Time.deltaTime / secondsToFadeOut;
            yield return null;
        }

        audioMusic.volume = 0;
        audioMusic.Stop();
        Destroy(audioMusic);
    }

    public void QuitGame()
    {
        Application.Quit();
    }

    public void MuteUnmute()
    {
        MenuTrack.mute = !MenuTrack.mute;
    }

    public void RunMapEditor()
    {
        // The editor is looked for in a MapEditor folder under the parent of the data folder.
        var dir = new DirectoryInfo(Application.dataPath).Parent;
        Debug.Log(dir);
        try
        {
            Process.Start(dir?.ToString() + "/MapEditor/MapEditor.exe");
        }
        catch
        {
            // Any failure from Process.Start is replaced by a new exception carrying this message.
            throw new Exception("cannot file MapEditor.exe execultable.");
        }
    }
}
