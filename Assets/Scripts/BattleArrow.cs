/*
 * Draws one static arrow from one map cell to another. It stays visible only while DrawBattleArrow
 * is called every frame, because LateUpdate hides it on the first frame without a new call.
 */
using UnityEngine;
using Aoiti.Maps;

public class BattleArrow : MonoBehaviour {
	protected static BattleArrow main;
	[SerializeField] SpriteRenderer Arrow, Tail;
	[SerializeField] float tailTrim;
	protected bool KeepShowing;
	void Awake() {
		main = this;
		gameObject.SetActive(false);
	}

	public static void DrawBattleArrow(Vector3Int from, Vector3Int to) {
		Vector3 f = Map.main.CellToWorld(from);
		Vector3 t = Map.main.CellToWorld(to);
		// The tail is shortened by tailTrim, and when the result is zero or less the tail is
		// hidden.
		float tailLenActual = Vector3.Distance(f, t) - main.tailTrim;
		main.Tail.enabled = tailLenActual > 0;
		// This is the signed angle about z from up to the direction; for a target to the right it
		// gives -90.
		float angle = Vector3.SignedAngle(Vector3.up, t - f, Vector3.forward);
		main.transform.eulerAngles = new Vector3(0, 0, angle);
		main.transform.position = t;
		main.Tail.transform.localScale = new Vector3(1,tailLenActual,0);
		// The head sits at t, and the tail is centred half its length back toward f.
		main.Tail.transform.localPosition = new Vector3(0, -tailLenActual/2,0);
		main.gameObject.SetActive(true);
		main.KeepShowing = true;
	}

	void LateUpdate() {
		// The flag is used up each frame, so the next LateUpdate hides the arrow unless it is
		// drawn again.
		if (KeepShowing) {
			KeepShowing = false;
			return;
		}
		gameObject.SetActive(false);
	}
}
