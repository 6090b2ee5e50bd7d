using UnityEngine;

namespace Aoiti.Maps
{
	[System.Flags] //Improvenment types are tile based (not improvenments per se)
	public enum ImprovementType{none=1<<5, forest=1<<0, discoverable=1<<1, extraction=1<<2, townBuilding=1<<3, townCenter=1<<4, basic=1<<5}
}
