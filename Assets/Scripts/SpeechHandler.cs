/*
 * Plays a voice line when the selection changes to a regiment of the local player, and keeps
 * RegimentAnalysisUI's speech bubble in step. RegimentAnalysisUI calls HandleSpeech on each OnGUI
 * pass, and the stored lastSelectedRegiment limits playback to one per change. PlaySelectionSpeech
 * picks a random recruit, keeps its highest-priority speech abilities that have a usable clip,
 * then picks a random one of those and a random clip. Whenever a step finds nothing, it hides the
 * bubble.
 */
using Aoiti.Parties;
using Aoiti.Traits;

using System.Linq;

using UnityEngine;


public class SpeechHandler : MonoBehaviour
{
    [SerializeField] private AudioSource audioSource;
    private Regiment lastSelectedRegiment;

    [SerializeField] private RegimentAnalysisUI regimentAnalysisUI;

	private void Start()
	{
		// Falls back to an AudioSource on this object and then adds one, so a source exists after
		// Start.
		if (audioSource == null)
        {
            audioSource = GetComponent<AudioSource>();
        }

        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }
	}

	public void HandleSpeech()
    {
        // Play selection speech if the player just selected a new regiment of theirs
        if (lastSelectedRegiment != TestMoveArmy.main.selectedRegiment)
        {
            lastSelectedRegiment = TestMoveArmy.main.selectedRegiment;

            if (lastSelectedRegiment != null && lastSelectedRegiment.party.faction == GameManager.main.localPlayer)
            {
                PlaySelectionSpeech(lastSelectedRegiment);
            }
            else
            {
                regimentAnalysisUI?.HideSpeechBubble();
            }
        }
    }

    private void PlaySelectionSpeech(Regiment regiment)
    {
        if (regiment == null || audioSource == null)
        {
            regimentAnalysisUI?.HideSpeechBubble();
            return;
        }

        Recruit[] recruits = regiment.recruits;
        if (recruits.Length == 0)
        {
            regimentAnalysisUI?.HideSpeechBubble();
            return;
        }

        Recruit chosenRec = recruits.GetRandomItem();
        if (chosenRec == null || chosenRec.died)
        {
            regimentAnalysisUI?.HideSpeechBubble();
            return;
        }

        var speechAbilities = chosenRec.allAbilities
            .OfType<SpeechPassiveAbility>()
            .Where(ability => ability.clips != null && ability.clips.Any(clip => clip != null))
            .ToList();

        if (!speechAbilities.Any())
        {
            regimentAnalysisUI?.HideSpeechBubble();
            return;
        }

        // Priorities 1, 3 and 3 keep both abilities with 3, and one of them is chosen at random.
        int highestPriority = speechAbilities.Max(ability => ability.priority);
        var topAbilities = speechAbilities.Where(ability => ability.priority == highestPriority).ToList();
        var selectedAbility = topAbilities.GetRandomItem();

        var validClips = selectedAbility.clips.Where(clip => clip != null).ToList();
        if (!validClips.Any())
        {
            regimentAnalysisUI?.HideSpeechBubble();
            return;
        }

        AudioClip chosenClip = validClips.GetRandomItem();

        if (chosenClip != null)
        {
            audioSource.PlayOneShot(chosenClip);

            // The bubble text comes from the clip name, and its time is the clip length rounded
            // up, so 2.4 s gives 3.
            regimentAnalysisUI?.ShowSpeechBubble(chosenRec, CleanSpeechText(chosenClip.name), Mathf.CeilToInt(chosenClip.length));
        }
        else
        {
            regimentAnalysisUI?.HideSpeechBubble();
        }
    }

    private string CleanSpeechText(string clipName)
    {
        if (string.IsNullOrWhiteSpace(clipName))
            return "";

        // Drops a leading bracketed tag, so "[a] Hello " becomes "Hello"; if ']' is missing or
        // last, the name is only trimmed.
        if (clipName.StartsWith("["))
        {
            int idx = clipName.IndexOf(']');
            if (idx >= 0 && (idx + 1) < clipName.Length)
                clipName = clipName.Substring(idx + 1);
        }

        return clipName.Trim();
    }
}
