/*
 * Recruit component that finds its location through the scene hierarchy. The regiment and town
 * come from parent components, the ship from a child, and the cell from whichever of town or
 * regiment is found.
 */
using System.Collections.Generic;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;
using Aoiti.Factions;

public abstract class RecruitBase : MonoBehaviour
{
	[SerializeField]
	private Vector3 _seeds;

	public string recruitName;
	public List<string> personalHistory;
	public RecruitType type;
	public abstract string personalFirstName { get; set; }
	public abstract string personalLastName { get; set; }

	public Vector3Int cell
	{
		get
		{
			// Town is checked before regiment, and a recruit under neither throws.
			if (town)
			{
				return town.locatedCell;
			}
			if (regiment)
			{
				return regiment.locatedCell;
			}
			throw new System.Exception("recruit is dying. no location is possible!");
		}
	}
	public Regiment regiment
	{
		get
		{
			return this.GetComponentInParent<Regiment>();
		}
	}
	public Town town
	{
		get
		{
			return this.GetComponentInParent<Town>();
		}
	}
	public Ship ship
	{
		get
		{
			return this.GetComponentInChildren<Ship>();
		}
	}
	public Vector3 seeds
	{
		get
		{
			// A zero vector marks unset seeds, so each component is drawn in [0,1] on first read;
			// setting zero forces a fresh draw.
			if (_seeds == Vector3.zero)
			{
				_seeds = new Vector3(UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(0f, 1f));
			}
			return _seeds;
		}
		set
		{
			_seeds = value;
		}
	}
}
