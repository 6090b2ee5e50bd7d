/*
 * Glides the main camera to the active hotseat player's capital at the start of each game turn, in
 * timed async steps that stop early once a regiment is selected. Register attaches the turn
 * handler to GameManager.main.OnGameTurnBegin, and after a game load the camera reference and that
 * subscription are refreshed.
 */
using UnityEngine;
using Aoiti.Factions;
using System.Linq;
using Aoiti.Maps;
using System.Threading.Tasks;

public class MoveCameraToCapital : MonoBehaviour
{
    [System.Serializable]
    public class LerpParameters{
        public int stepMSec = 20;
        public float lerpRatioPerStep = 0.3f;
        public float sqrDistanceTreshold = 0.1f;
        public int stepPatience = 10;
    }

    public LerpParameters lerpParam = new LerpParameters();

    private Camera mainCamera;

    private void Start()
    {
        mainCamera = Camera.main;
    }


    public void MoveCamToActiveHotseatPlayerCapital()
    {
        GameManager gameManager = GameManager.main;
        // The camera moves only in hotseat games with at least two factions, and only when the
        // active player has a capital town and is one of those factions.
        if(gameManager.hotseatFactions.Length < 2) return;
        if (gameManager.activePlayer == null || gameManager.activePlayer.CapitalTown == null || CameraController.main == null) 
            return;
        if(!gameManager.hotseatFactions.Contains(gameManager.activePlayer)) return;
        MoveCamToCapital(GameManager.main.activePlayer);
    }

    public async void MoveCamToCapital(Faction faction)
    {
        var patience = lerpParam.stepPatience;
        // Runs at most stepPatience steps. With a ratio of 0.3 over 10 steps, about 0.7^10, or
        // near 3%, of the starting gap remains if the camera never snaps to the target.
        while(TestMoveArmy.main.selectedRegiment == null && patience > 0)
        {
            patience--;
            var currentCamPos  = mainCamera.transform.position;
            var targetCamPos = faction.CapitalTown.locatedCell.CellToCellCenter().flatten(currentCamPos.z);

            if ((targetCamPos - currentCamPos).sqrMagnitude > lerpParam.sqrDistanceTreshold)
            {
                mainCamera.transform.position = Vector3.Lerp(currentCamPos, targetCamPos, lerpParam.lerpRatioPerStep);
            }
            else
            {
                mainCamera.transform.position = targetCamPos;
                break;
            }
            // Waits stepMSec milliseconds between steps rather than a frame, so the pace of the
            // glide follows elapsed time.
            await Task.Delay(lerpParam.stepMSec);
        }
    }
    
    private void OnEnable(){
        Register();
        SaveNLoadTest.onLoadGameEnd += OnLoadGameEnd;
    }
    private void OnDisable(){
        Unregister();
        SaveNLoadTest.onLoadGameEnd -= OnLoadGameEnd;
    }
    private void OnLoadGameEnd(string a){
        mainCamera = Camera.main;
        Register();
    }

    private void Register()
    {
        if (GameManager.main == null) return;
        // Removing the handler before adding it keeps it subscribed only once, even when Register
        // runs again after a load.
        GameManager.main.OnGameTurnBegin -= MoveCamToActiveHotseatPlayerCapital;
        GameManager.main.OnGameTurnBegin += MoveCamToActiveHotseatPlayerCapital;
    }
    private void Unregister()
    {
        if (GameManager.main == null) return;
        GameManager.main.OnGameTurnBegin -= MoveCamToActiveHotseatPlayerCapital;
    }
}
