using Aoiti.Factions;
using Aoiti.Maps;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Parties
{
    /// <summary>
    /// A group of regiments of one faction that move together. Regiments are its child objects.
    /// </summary>
    public class Party : MonoBehaviour
    {
        static readonly List<Party> _allParties = new List<Party>();
        public static IEnumerable<Party> allParties => _allParties.Where(x => x != null).ToArray();

        public Faction faction;
        public string partyName;

        /// <summary>
        /// the last path field computed for the party: each cell points at the next cell towards the target
        /// </summary>
        public Dictionary<Vector3Int, Vector3Int> pathField = new Dictionary<Vector3Int, Vector3Int>();

        public Regiment[] regiments => GetComponentsInChildren<Regiment>(true);

        void OnEnable()
        {
            if (!_allParties.Contains(this))
            {
                _allParties.Add(this);
            }
        }

        void OnDisable()
        {
            _allParties.Remove(this);
        }

        public static Party CreateParty(Faction faction)
        {
            var party = Instantiate(PrefabsManager.main.PartyPrefab).GetComponent<Party>();
            party.faction = faction;
            party.partyName = faction ? faction.naming.adjective + " party" : "party";
            party.gameObject.name = party.partyName;
            return party;
        }

        public IEnumerable<Vector3Int> GetOccupiedCellPositions()
        {
            return regiments.Where(x => !x.IsDestroyed()).Select(x => x.locatedCell);
        }

        public bool IsDetachable(Regiment regiment)
        {
            return regiment != null && regiment.party == this && regiments.Count(x => !x.IsDestroyed()) > 1;
        }

        /// <summary>
        /// moves the regiment into a new party of the same faction
        /// </summary>
        public Party Detach(Regiment regiment)
        {
            if (!IsDetachable(regiment))
            {
                return null;
            }
            var newParty = CreateParty(faction);
            regiment.transform.SetParent(newParty.transform, true);
            DetachIfDisconnected();
            return newParty;
        }

        /// <summary>
        /// splits the party into one party for each group of connected regiments
        /// </summary>
        public void DetachIfDisconnected(bool ignoreDestroyedRegiments = false)
        {
            var remaining = regiments.Where(x => !ignoreDestroyedRegiments || !x.IsDestroyed()).ToList();
            if (remaining.Count < 2)
            {
                return;
            }
            var connected = new HashSet<Regiment>();
            remaining[0].GetConnectedRegiments(ref connected);
            foreach (var regiment in remaining.Where(x => !connected.Contains(x)).ToList())
            {
                if (regiment.party == this)
                {
                    var newParty = CreateParty(faction);
                    var group = new HashSet<Regiment>();
                    regiment.GetConnectedRegiments(ref group);
                    foreach (var member in group.Where(x => x.party == this))
                    {
                        member.transform.SetParent(newParty.transform, true);
                    }
                }
            }
        }

        /// <summary>
        /// two parties of one faction can fuse when one of their regiments stand next to each other
        /// </summary>
        public bool IsFusable(Party other)
        {
            if (other == null || other == this || other.faction != faction)
            {
                return false;
            }
            var cells = GetOccupiedCellPositions().Expand(1).ToHashSet();
            return other.GetOccupiedCellPositions().Any(cells.Contains);
        }

        /// <summary>
        /// moves the other party's regiments into this party and removes the other party
        /// </summary>
        public void Fuse(Party other)
        {
            if (!IsFusable(other))
            {
                return;
            }
            foreach (var regiment in other.regiments)
            {
                regiment.transform.SetParent(transform, true);
            }
            Destroy(other.gameObject);
        }

        public static List<Regiment> GetRegimentsUnderMouse(MapPerception perception)
        {
            var cell = Map.main.MouseToCell();
            if (!Regiment.allRegiments.TryGetValue(cell, out HashSet<Regiment> regiments))
            {
                return new List<Regiment>();
            }
            return regiments.Where(x => x != null && !x.IsDestroyed() && (perception == null || perception.visibleRegiments.Contains(x))).ToList();
        }

        public static Regiment GetRegimentUnderMouse(MapPerception perception)
        {
            return GetRegimentsUnderMouse(perception).FirstOrDefault();
        }
    }
}
