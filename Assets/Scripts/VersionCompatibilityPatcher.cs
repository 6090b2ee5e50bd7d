/*
 * After a load finishes, gives every faction without a tech tree the serialized default one,
 * subscribing in Start and unsubscribing in OnDestroy.
 */
using UnityEngine;
using Aoiti.Techs;

public class VersionCompatibilityPatcher : MonoBehaviour
{
	[SerializeField] private Techtree defaultTechtree;
	public void Patch(string filename)
	{
		foreach (var faction in GameManager.main.allFactions)
		{
			if (faction.techtree == null)
			{
				faction.techtree = defaultTechtree;
			}
        }
	}

	private void Start()
	{
		SaveNLoadTest.onLoadGameEnd += Patch;
	}

	private void OnDestroy()
	{
		// Unsubscribing stops the static event from calling Patch on a destroyed component.
		SaveNLoadTest.onLoadGameEnd -= Patch;
	}
}
