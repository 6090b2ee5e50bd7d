using UnityEngine;
using Aoiti.Projectiles;
using Aoiti.Animations;
using Aoiti.Equipments;
using Sirenix.Serialization;
using Sirenix.OdinInspector;
using CoreExtentions;

namespace Aoiti.Parties
{
	// Types of behaviours that the recruit of this type shares
	public interface IEpithetGiver { string GetEpithet(Recruit recruit); }
	public interface IFirstnameGiver { string GiveName(Recruit recruit); }
	public interface ILastnameGiver { string GiveName(Recruit recruit); }
	public interface IOnDeath { void OnDeath(Recruit recruit); }

}
