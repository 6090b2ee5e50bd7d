/*
 * Contract for setting a float shade value on one tilemap cell.
 */
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Tilemaps;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using DG.Tweening;
using CoreExtentions;
using BAStates;

namespace Aoiti.Maps
{
	public interface ITileShadeSetter{
		void SetShade(Vector3Int cell, float value);
	}
}
