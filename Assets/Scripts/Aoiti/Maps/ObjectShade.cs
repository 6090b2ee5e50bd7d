/*
 * Contract for objects that take a single float shade value.
 */
using DG.Tweening;
using UnityEngine;

namespace Aoiti.Maps
{
	public interface IObjectShadeSetter{
		void SetShade(float value);
	}
	
}
