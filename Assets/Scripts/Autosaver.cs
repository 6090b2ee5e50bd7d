/*
 * Writes a periodic save file at the end of turn cycles. Start hooks SaveAutoSave to the game
 * manager's turn-cycle event and OnDestroy unhooks it. SaveAutoSave returns early if disabled or
 * off-cycle, waits for any executing army command, then shows a modal, serializes the session into
 * the Saves folder under persistent data and hides the modal.
 */
using Aoiti.Debugging;
using Aoiti.UI;
using EasyButtons;
using static SaveNLoadTest;
using PrivaDex;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

public class Autosaver : MonoBehaviour
{
    private string autosave_pretext = "Autosave - ";
    public static bool autosave_enabled = true;
    public static int saveFrequency = 4;
    public static int turnOffset = 0;

    void Start()
    {
        var gameManager = GameManager.main;
        gameManager.OnGameTurnCycleComplete += SaveAutoSave;
    }
    private void OnDestroy()
    {
        var gameManager = GameManager.main;
        gameManager.OnGameTurnCycleComplete -= SaveAutoSave;
    }

    private async void SaveAutoSave()
    {
        if (!autosave_enabled)
            return;

        // Saves when turnNo minus turnOffset is a multiple of saveFrequency; with 4 and 0, turns
        // 0, 4, 8 save.
        if ((GameManager.main.date.turnNo - turnOffset) % saveFrequency != 0)
            return;

        string filename = autosave_pretext + GameManager.main.localPlayer.naming.noun + " - " + GameManager.main.date.ToString() + ".sav";

        while (TestMoveArmy.activeCommand != null && TestMoveArmy.activeCommand.isExecuting)
            await Task.Yield();

        UIManager.main.modalWindow.ShowModal("Autosaving...".SKTranslateFromString());
        await Task.Yield();
        await Task.Delay(100);

        var mapStateSyncWrapper = new SerializableSession(true);
        await mapStateSyncWrapper.SaveToFile(Path.Combine(Application.persistentDataPath, "Saves", filename));

        UIManager.main.modalWindow.HideModal();
    }
}
