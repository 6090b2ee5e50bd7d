/*
 * Portrait image whose material hue floats get fresh random values from -1 to 1 each time it is
 * enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using static Aoiti.Extensions.SpriteExt;

public class PortraitImage : Image {
	protected override void Awake() {
		base.Awake();
		// Per-instance copy, so hue changes do not touch the shared material.
		material = new Material(material);
	}
	protected override void OnEnable() {
		base.OnEnable();
		material.SetFloat("_hue01", Random.Range(-1f, 1f));
		material.SetFloat("_hue02", Random.Range(-1f, 1f));
		material.SetFloat("_hue03", Random.Range(-1f, 1f));
	}

	public void SetPortrait(Aoiti.Parties.Recruit recruit){
		material.SetFloat("_hue01", Random.Range(-1f, 1f));
	}
}
