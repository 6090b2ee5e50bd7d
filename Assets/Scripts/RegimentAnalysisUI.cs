/*
 * Mirrors the selected regiment as a list of pooled recruit cards, rebuilding the list on every
 * OnGUI call and asking SpeechHandler to react to selection changes. ShowSpeechBubble moves one
 * shared bubble onto the card of the speaking recruit. A single stored coroutine handle keeps at
 * most one hide timer alive; that timer holds the bubble at full alpha and then fades it out over
 * fadeDuration.
 */
using Aoiti.UI;
using Aoiti.Parties;
using Aoiti.Traits;
using Aoiti;

using System.Linq;
using System.Collections;

using UnityEngine;
using UnityEngine.UI;
using TMPro;
using PrivaDex;


public class RegimentAnalysisUI : MonoBehaviour
{
	[SerializeField]
	private RecruitAnalysisUI referenceRecruitAnalysisUI;
    private goPool<RecruitAnalysisUI> pool;
    private RectTransform thisRectTransform;

    [SerializeField] private float fadeDuration=0.25f;

    [SerializeField] private RectTransform speechBubble;
    [SerializeField] private TextMeshProUGUI speechBubbleText;
    [SerializeField] private CanvasGroup speechBubbleCanvasGroup;
    [SerializeField] private SpeechHandler speechHandler;

    private Coroutine hideSpeechBubbleCoroutine;

	private void Start()
	{
		pool = new(referenceRecruitAnalysisUI.gameObject, 3);
		thisRectTransform = GetComponent<RectTransform>();
	}

	/// <summary>
	/// OnGUI can run more than once per frame, once per GUI event, so the pool is cleared and
	/// refilled on each call.
	/// </summary>
	private void OnGUI()
	{
        pool.Clear();
        RecruitAnalysisUI recruitUI = null;

		if (TestMoveArmy.main.selectedRegiment)
        {
            //if there is a regiment, show its recruits
            foreach (RecruitBase r in TestMoveArmy.main.selectedRegiment.GetComponentsInChildren<RecruitBase>())
            {
                pool.Get(ref recruitUI);
                recruitUI.gameObject.SetActive(true);
                recruitUI.UpdateForRecruit(r);
            }
            speechHandler.HandleSpeech();
		}

        //for any unfilled portrait, set it as inactive
        foreach(var a in pool.pooledObjects)
        {
            a.gameObject.SetActive(false);
        }
		LayoutRebuilder.MarkLayoutForRebuild(thisRectTransform);
	}

    public void ShowSpeechBubble(RecruitBase recruit, string text, float time)
    {
        if (!recruit || !speechBubble)
        {
            return;
        }

        if(!pool.activeObjects.FirstOrNot(x => x.currentRecruit == recruit, out RecruitAnalysisUI portraitUI))
        {//if the recruit is not there anymore, don't bother
            return;
        }

        // Stops the previous timer so it can't hide the new bubble early.
        if (hideSpeechBubbleCoroutine != null)
        {
            StopCoroutine(hideSpeechBubbleCoroutine);
        }

        // With worldPositionStays false, the bubble keeps its local layout relative to the new
        // card.
        speechBubble.SetParent(portraitUI.transform, false); //parent to the corresponding recruit

        speechBubbleText.text = text;

        speechBubble.gameObject.SetActive(true);
        // A previous fade may have left the alpha below 1.
        speechBubbleCanvasGroup.alpha = 1;

        hideSpeechBubbleCoroutine = StartCoroutine(HideSpeechBubbleAfter(time));
    }

    public void HideSpeechBubble()
    {
        if (hideSpeechBubbleCoroutine != null)
        {
            StopCoroutine(hideSpeechBubbleCoroutine);
            hideSpeechBubbleCoroutine = null;
        }

        speechBubble.gameObject.SetActive(false);
    }

    private IEnumerator HideSpeechBubbleAfter(float time)
    {
        // With time 3 and fadeDuration 0.25, the bubble holds full alpha for 2.75 s and then
        // fades; a time shorter than the fade skips the hold.
        float timeAtMaxAlpha = Mathf.Max(0, time - fadeDuration);
        yield return new WaitForSeconds(timeAtMaxAlpha);

        float elapsed = 0f;
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            // Lerp clamps its factor, so an overshooting elapsed still yields 0.
            speechBubbleCanvasGroup.alpha = Mathf.Lerp(1f, 0f, elapsed / fadeDuration);
            yield return null;
        }

        speechBubbleCanvasGroup.alpha = 0;
        speechBubble.gameObject.SetActive(false);
        // Clearing the handle tells ShowSpeechBubble and HideSpeechBubble there is no timer left
        // to stop.
        hideSpeechBubbleCoroutine = null;
    }
}
