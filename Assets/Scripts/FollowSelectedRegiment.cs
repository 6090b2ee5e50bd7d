/*
 * Moves the camera toward the selected regiment or town, either one lerp step per frame from
 * LateUpdate or through a Focus coroutine that repeats steps until arrival. The shared
 * coroutineRunning flag makes LateUpdate stand aside while Focus runs, so the camera takes only
 * one step per frame.
 */
using UnityEngine;
using Aoiti.Parties;

public class FollowSelectedRegiment : MonoBehaviour
{

    [System.Serializable]
    public class LerpParameters{
        public int stepMSec = 25;
        public float lerpRatio = 0.3f;
        public float sqrDistanceTreshold = 0.0001f;
    }

    public Camera cam;
    public LerpParameters lerpParam = new LerpParameters();

    public static FollowSelectedRegiment main;

    private bool coroutineRunning = false;

    private void Awake()
    {
        cam = Camera.main;
        main = this;
    }

    private void LateUpdate()
    {
        // Skipped while Focus runs, so the two paths never both move the camera in the same frame.
        if(coroutineRunning) return;
        // A selected regiment takes priority over a selected town, and the early return keeps the
        // town from also being stepped.
        if(TestMoveArmy.main.selectedRegiment != null){
            LerpStep(TestMoveArmy.main.selectedRegiment);
            return;
        }
        if(TestMoveArmy.main.selectedTown != null){
            LerpStep(TestMoveArmy.main.selectedTown);
        }
    }
    

    /// <summary>
    /// 選択された軍に向かって、カメラを動かすスイッチ
    /// </summary>
    public void StartFocus(Regiment targetRegiment)
    {
        // Stopping first leaves only one Focus coroutine moving the camera at a time.
        StopAllCoroutines();
        StartCoroutine(Focus(targetRegiment));
    }

    /// <summary>
    /// 選択された街に向かって、カメラを動かすスイッチ
    /// </summary>
    public void StartFocus(Aoiti.Maps.Town targetTown)
    {
        StopAllCoroutines();
        StartCoroutine(Focus(targetTown));
    }

    System.Collections.IEnumerator Focus(Regiment targetRegiment, int patience = 150)
    {
        coroutineRunning = true;
        // Ends once LerpStep reports arrival or after 150 frames by default. Each frame closes
        // lerpRatio of the remaining gap, so a gap of 10 shrinks to 7, then 4.9.
        while (!LerpStep(targetRegiment) && patience != 0)
        {
            patience--;
            yield return new WaitForEndOfFrame();
        }
        coroutineRunning = false;
    }

    System.Collections.IEnumerator Focus(Aoiti.Maps.Town targetTown, int patience = 150)
    {
        coroutineRunning = true;
        while (!LerpStep(targetTown) && patience != 0)
        {
            patience--;
            yield return new WaitForEndOfFrame();
        }
        coroutineRunning = false;
    }

    /// <summary>
    /// 軍へLerp()中。戻り値はfalseだと到達前、trueだと到達済み
    /// </summary>
    private bool LerpStep(Regiment targetRegiment)
    {
        var currentCamPos  = cam.transform.position;
        var targetCamPos = targetRegiment.flagPole.transform.position.flatten(currentCamPos.z);

        // The squared comparison avoids a square root. The default 0.0001 equals a distance of
        // 0.01, below which the camera snaps exactly onto the target and reports arrival.
        if ((targetCamPos - currentCamPos).sqrMagnitude > lerpParam.sqrDistanceTreshold)
        {
            cam.transform.position = Vector3.Lerp(currentCamPos, targetCamPos, lerpParam.lerpRatio);
            return false;
        }
        cam.transform.position = targetCamPos;
        return true;
    }

    /// <summary>
    /// 街へLerp()中。戻り値はfalseだと到達前、trueだと到達済み
    /// </summary>
    private bool LerpStep(Aoiti.Maps.Town targetTown)
    {
        var currentCamPos  = cam.transform.position;
        var targetCamPos = targetTown.transform.position.flatten(currentCamPos.z);

        if ((targetCamPos - currentCamPos).sqrMagnitude > lerpParam.sqrDistanceTreshold)
        {
            cam.transform.position = Vector3.Lerp(currentCamPos, targetCamPos, lerpParam.lerpRatio);
            return false;
        }
        cam.transform.position = targetCamPos;
        return true;
    }
}
