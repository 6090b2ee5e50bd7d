/*
 * Keeps a regiment of up to three recruit children on a map cell and answers questions about where
 * regiments are and whether they touch. A static index from cell to regiments is kept in step by
 * OnEnable, OnDisable and the locatedCell setter, and each move re-tilts the flags of every
 * regiment sharing the old and new cells. Connectivity queries flood outward through neighbouring
 * cells. They use either the live positions of the same party or the positions held in a
 * PathState, across all parties. OnDestroy clears the selection, may remove the owning party, and
 * then advances the game step.
 */
using Aoiti.Animations;
using Aoiti.Factions;
using Aoiti.Maps;
using Aoiti.Traits;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Aoiti.Parties
{
    public class Regiment : MonoBehaviour
    {
        /// <summary>
        /// Rescans the immediate children on every read and drops any marked died. The same array
        /// is returned again when the live count is unchanged, so a held reference is overwritten
        /// by the next read.
        /// </summary>
        public Recruit[] recruits 
        {
            get
            {
                transform.GetComponentsInImmediateChildren(true, _recruitScratchPad);
                _recruitScratchPad.RemoveAll(r => r.died);

                // A new array is made only when the count changes. For example, 3 live recruits
                // dropping to 2 gives a fresh 2-slot array, while a steady 3 reuses and overwrites
                // the old one.
                if (_copyBuffer.Length != _recruitScratchPad.Count)
                {
                    _copyBuffer = new Recruit[_recruitScratchPad.Count];
                }

                _recruitScratchPad.CopyTo(_copyBuffer);

                return _copyBuffer;
            }
        }
        public List<DeadRecruit> deadRecruits => this.GetComponentsInImmediateChildren<DeadRecruit>(false);
        public Ship[] ship => GetComponentsInChildren<Ship>();

        public Vector3Int cell;
        public float percentVisibility = 100; //Value between [0-100]. Default is 100%

        /// <summary>
        /// Assigning through this property keeps allRegiments in step. Writing the cell field
        /// directly moves the regiment without updating the index or the flag tilts.
        /// </summary>
        public Vector3Int locatedCell
        {
            get => cell;
            set
            {
                // Returning here leaves the bucket and the flag tilts untouched when nothing
                // moved.
                if (cell == value)
                {
                    return;
                }
                Vector3Int old = cell;

                // The old bucket is deleted once it is empty, so allRegiments never holds an empty
                // set left behind by a move.
                if(allRegiments.TryGetValue(cell, out HashSet<Regiment> regiments))
                {
                    regiments.Remove(this);
                    if(regiments.Count == 0)
                    {
                        allRegiments.Remove(cell);
                    }
                }

                if(!allRegiments.TryGetValue(value, out regiments))
                {
                    regiments = new();
                    allRegiments[value] = regiments;
                }

                regiments.Add(this);

                cell = value;
                // Both cells are refreshed: the regiments left behind re-centre their flags, and
                // the new cell spreads its flags to include this one.
                RefreshFlagTiltsAt(old);
                RefreshFlagTiltsAt(cell);
            }
        }

        /// <summary>
        /// Min throws on an empty sequence, so this needs at least one live recruit.
        /// </summary>
        public int availableMinActionPoints => recruits.Select(x => x.remainingActionPoints).Min();
        public int totalActionPoints => recruits.Sum(x => x.remainingActionPoints);

        public Vector3 worldPos => Map.main.CellToWorld(locatedCell);

        public MoveCommand LastMoveCommand;

        private List<Recruit> _recruitScratchPad = new List<Recruit>();
        private Recruit[] _copyBuffer = new Recruit[0];

        public static readonly Vector3[] RECRUITSLOTPOSITIONS = new Vector3[] { new Vector3(0, -0.2f, 0), new Vector3(0.3f, 0, 0), new Vector3(-0.3f, 0, 0) };
        public const int MAXNUMBEROFRECRUITSPERREGIMENT = 3;

        /// <summary>
        /// Shared by every regiment in the scene and keyed by each regiment's cell field. Entries
        /// are added on enable and on moves, and removed on disable or when they leave a cell.
        /// </summary>
        public static Dictionary<Vector3Int, HashSet<Regiment>> allRegiments = new Dictionary<Vector3Int, HashSet<Regiment>>();

        private Aoiti.Animations.FlagAnimatorController _flagPole;

        public SerializableHashSet<ActionAbility> AutomatedActionAbilities;
        public bool _isDestroyed { get; private set; }
        /// <summary>
        /// Degrees of z rotation between neighbouring flags when several regiments stand on one
        /// cell.
        /// </summary>
        private const float STACKED_FLAG_TILT_STEP = 9f;

        public Party party
        {
            get { return GetComponentInParent<Party>(); }
        }

        /// <summary>
        /// Found once, including inactive children, and then cached. Unity's null check makes it
        /// search again if the cached flag is destroyed.
        /// </summary>
        public FlagAnimatorController flagPole
        {
            get
            {
                if (_flagPole == null)
                {
                    _flagPole = GetComponentInChildren<FlagAnimatorController>(true);
                }
                return _flagPole;
            }
        }

        public void SetRenderers(bool visible)
        {
            GetComponentsInChildren<SpriteRenderer>(true).ToList().ForEach(x => x.enabled = visible);
        }

        /// <summary>
        /// Snaps to the world position of the cell, lays recruits out in the fixed slots, and shows
        /// the faction's diplomacy flag when the regiment has a party.
        /// </summary>
        private void Start()
        {
            transform.position = worldPos;
            for(int i = 0; i < recruits.Length; i++)
            {
                recruits[i].transform.localPosition = RECRUITSLOTPOSITIONS[i];
            }
            if(party)
            {
                flagPole.GetComponent<SpriteRenderer>().sprite = party.faction.diplomacyFlagSprite;
                if(flagPole != null)
                {
                    // The shift is at most a thousandth of a unit, too small to see, but it keeps
                    // stacked flags from sharing an exact position.
                    flagPole.transform.Translate(new Vector3(0, Random.Range(-0.001f,
                                                                        0.001f), 0));    //Avoids the flags appearing all at the same position.
                }
            }
        }

        /// <summary>
        /// Registers under whatever cell holds at enable time. Because the bucket is a HashSet,
        /// enabling twice does not add a duplicate.
        /// </summary>
        void OnEnable()
        {
            if (!allRegiments.ContainsKey(cell))
            {
                allRegiments[cell] = new();
            }
            allRegiments[cell].Add(this);
        }
        /// <summary>
        /// Mirrors OnEnable and drops the bucket once it is empty, which keeps the same rule as the
        /// locatedCell setter.
        /// </summary>
        void OnDisable()
        {
            if (allRegiments.TryGetValue(cell, out HashSet<Regiment> regiments))
            {
                regiments.Remove(this);
                if (regiments.Count == 0)
                {
                    allRegiments.Remove(cell);
                }
            }
        }

        /// <summary>
        /// The order matters. The party is read before unparenting, because after SetParent(null)
        /// GetComponentInParent no longer finds it. Unity defers Destroy, so a party destroyed just
        /// above is still reachable for DetachIfDisconnected.
        /// </summary>
        private void OnDestroy()
        {
            _isDestroyed = true;
            if (TestMoveArmy.main.selectedRegiment == this)
            {
                TestMoveArmy.main.selectedRegiment = null;
            }
            // When this is the party's only regiment, the Party component is removed too.
            if (party?.regiments.Length == 1)
            {
                Destroy(party);
            }

            Party oldParty = party;

            // The regiment is taken out of the party's hierarchy before the old party is asked to
            // detach disconnected parts.
            if (transform.gameObject.activeInHierarchy)
            {
                transform.SetParent(null);
            }

            oldParty?.DetachIfDisconnected(true);
            Destroy(gameObject);

            // The game step runs only while exactly one scene is loaded.
            if (SceneManager.loadedSceneCount == 1)
            {
                GameManager.main?.OnGameStep_Async.Invoke();
            }
        }

        /// <summary>
        /// Instantiating fires OnEnable at the prefab's cell value. Setting locatedCell afterwards
        /// moves the regiment into the bucket for the requested cell and tilts the flags there.
        /// </summary>
        public static Regiment CreateRegiment(Party party, Vector3Int cell, IEnumerable<Recruit> recruits)
        {
            var regimentGO = Instantiate(PrefabsManager.main.RegimentPrefab, party.transform);
            regimentGO.name = "regiment";
            var reg = regimentGO.GetComponent<Regiment>();

            foreach (Recruit recruit in recruits)
            {
                reg.AddRecruit(recruit);
            }

            reg.locatedCell = cell;
            // On a cell that is not land, a ship is made and the faction's vesselCount drops by
            // the number of recruits passed in. For example, 3 recruits placed at sea lower it by
            // 3.
            if (!Map.main.IsLand(cell))
            {
                Ship.Create(reg);
                reg.party.faction.vesselCount -= recruits.Count();
            }

            return reg;
        }

        /// <summary>
        /// Returns false only for a recruit that is not yet a member when all 3 slots are full. A
        /// recruit that is already a member is re-activated and re-slotted, and true is returned.
        /// </summary>
        public bool AddRecruit(Recruit recruit)
        {
            if (!recruits.Contains(recruit))
            {
                if (RECRUITSLOTPOSITIONS.Count() <= recruits.Count()) 
                {
                    return false;
                }
                recruit.transform.parent = transform;
            }

            recruit.gameObject.SetActive(true);

            ResetRecruitPositions();

            return true;
        }
        /// <summary>
        /// Slots follow child order, so slot 0 sits slightly below the centre and slots 1 and 2 sit
        /// to the right and left.
        /// </summary>
        public void ResetRecruitPositions()
        {
            int i = 0;
            foreach (Recruit recruit in recruits)
            {
                recruit.transform.localPosition = RECRUITSLOTPOSITIONS[i++];
            }
        }

        /// <summary>
        /// Looks only at regiments of this party and uses their live locatedCell.
        /// </summary>
        public IEnumerable<Regiment> GetNeigbouringRegimentsOfSameParty()
        {
            Vector3Int[] neighbouringCells = locatedCell.Neighbours(true);
            return party.regiments.Where(x => neighbouringCells.Contains(x.locatedCell));
        }

        /// <summary>
        /// Uses the cells recorded in the PathState instead of live positions, for regiments of
        /// every party in it. The break yields each regiment once even if its cell matches more
        /// than one neighbour entry.
        /// </summary>
        public IEnumerable<Regiment> GetNeighbouringRegiments(PathState state)
        {
            var thisDepiction = state[this];
            var thisCell = thisDepiction.cell;
            var neighbouringCells = thisCell.Neighbours(true).ToArray();
            foreach (var kvp in state)
            {
                var reg = kvp.Key;
                if (reg == this) continue;

                var cell = kvp.Value.cell;

                for (int i = 0; i < neighbouringCells.Length; i++)
                {
                    if (neighbouringCells[i] == cell)
                    {
                        yield return reg;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Same as the overload above, but skips regiments whose embark state in the PathState
        /// differs from onLand.
        /// </summary>
        public IEnumerable<Regiment> GetNeighbouringRegiments(PathState state, bool onLand)
        {
            var thisDepiction = state[this];
            var thisCell = thisDepiction.cell;
            var neighbouringCells = thisCell.Neighbours(true).ToArray();
            foreach (var kvp in state)
            {
                var reg = kvp.Key;
                if(reg == this) continue;

                var regD = kvp.Value;
                if(regD.embarkState.IsOnLand() != onLand) continue;

                var cell = regD.cell;

                for(int i = 0; i < neighbouringCells.Length; i++)
                {
                    if(neighbouringCells[i] == cell)
                    {
                        yield return reg;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first flood. The set works as the visited list, so a regiment already in it is
        /// never entered, and seeding it beforehand blocks paths through that regiment.
        /// </summary>
        public void GetConnectedRegiments(ref HashSet<Regiment> connected)
        {
            connected.Add(this);
            foreach (Regiment next in GetNeigbouringRegimentsOfSameParty().Except(connected))
            {
                next.GetConnectedRegiments(ref connected);
            }
        }

        public void GetConnectedRegiments(ref HashSet<Regiment> connected, PathState state)
        {
            connected.Add(this);
            foreach (Regiment next in GetNeighbouringRegiments(state).Except(connected))
            {
                next.GetConnectedRegiments(ref connected, state);
            }
        }

        public void GetConnectedRegiments(ref HashSet<Regiment> connected, PathState state, bool onLand)
        {
            connected.Add(this);
            foreach (Regiment next in GetNeighbouringRegiments(state, onLand).Except(connected))
            {
                next.GetConnectedRegiments(ref connected, state, onLand);
            }
        }

        /// <summary>
        /// Adding avoid first makes the flood treat it as already visited, so connections that only
        /// pass through it are not found.
        /// </summary>
        public bool IsConnectedTo(Regiment other, Regiment avoid = null)
        {
            HashSet<Regiment> connected = new HashSet<Regiment>();
            if (avoid != null)
            {
                connected.Add(avoid);
            }
            GetConnectedRegiments(ref connected);
            return connected.Contains(other);
        }
        public bool IsConnectedTo(Vector3Int otherCell, Regiment avoid = null)
        {
            HashSet<Regiment> connected = new HashSet<Regiment>();
            if (avoid != null)
            {
                connected.Add(avoid);
            }
            GetConnectedRegiments(ref connected);
            return connected.Any(x => x.locatedCell == otherCell);
        }
        public bool IsConnectedTo(IEnumerable<Regiment> others, Regiment avoid = null)
        {
            HashSet<Regiment> connected = new HashSet<Regiment>();
            if (avoid != null)
            {
                connected.Add(avoid);
            }
            GetConnectedRegiments(ref connected);
            return others.All(x => connected.Contains(x));
        }

        /// <summary>
        /// First throws on an empty sequence. A single regiment gives true, because All over an
        /// empty remainder is true.
        /// </summary>
        public static bool AreConnected(IEnumerable<Regiment> regiments)
        {
            Regiment first = regiments.First();
            return first.IsConnectedTo(regiments.Skip(1));
        }

        /// <summary>
        /// Unlike the live overloads, this follows PathState positions and crosses party
        /// boundaries.
        /// </summary>
        public bool IsConnectedTo(Regiment otherRegiment, PathState state)
        {
            HashSet<Regiment> reachableConnected = new() { this };
            GetConnectedRegiments(ref reachableConnected, state);
            return reachableConnected.Contains(otherRegiment);
        }

        /// <summary>
        /// After the flood, only regiments whose state terrain matches onLand are kept. Their cells
        /// are grown by one ring with Expand(1), and the cell passes if it lies in or next to that
        /// group.
        /// </summary>
        public bool IsConnectedToNeighbourOf(Vector3Int cell, PathState state, bool onLand)
        {
            HashSet<Regiment> reachableConnected = new() { this };
            GetConnectedRegiments(ref reachableConnected, state, onLand);
            
            reachableConnected = reachableConnected.Where(x => state[x].embarkState.IsOnLand() == onLand).ToHashSet();
            return reachableConnected.Select(x => state[x].cell).Expand(1).Contains(cell);
        }

        /// <summary>
        /// HashSet order is not defined, so when regiments are stacked on one cell, which one comes
        /// back is not fixed. Destroyed entries are skipped.
        /// </summary>
        public static Regiment GetRegimentAt(Vector3Int cell)
        {
            if(allRegiments.TryGetValue(cell, out HashSet<Regiment> regiments))
            {
                return regiments.FirstOrDefault(r => r != null && !r.IsDestroyed());
            }
            return null;
        }

        /// <summary>
        /// Like the overload above, but only returns a regiment the given perception lists as
        /// visible.
        /// </summary>
        public static Regiment GetRegimentAt(Vector3Int cell, MapPerception perception)
        {
            if (allRegiments.TryGetValue(cell, out HashSet<Regiment> regiments))
            {
                return regiments.FirstOrDefault(r => r != null && !r.IsDestroyed() && perception.visibleRegiments.Contains(r));
            }
            return null;
        }

        /// <summary>
        /// A linear scan of the PathState, since allRegiments reflects live cells only. Returns the
        /// first matching key or null.
        /// </summary>
        public static Regiment GetRegimentAt(Vector3Int cell,PathState state)
        {
            var matchingReg = state.Where(x => x.Value.cell == cell).Select(x => x.Key);
            if(matchingReg.Any())
            {
                return matchingReg.First();
            }
            return null;
        }

        /// <summary>
        /// Lazy: it walks Party.allParties only as the caller enumerates.
        /// </summary>
        public static IEnumerable<Regiment> IterateAllRegiments()
        {
            foreach(Party party in Party.allParties)
            {
                foreach(Regiment regiment in party.regiments)
                {
                    yield return regiment;
                }
            }
        }

        public static IEnumerable<Regiment> IterateAllRegiments(Faction ofFaction)
        {
            foreach (Party party in Party.allParties)
            {
                if(party.faction == ofFaction)
                {
                    foreach (Regiment regiment in party.regiments)
                    {
                        yield return regiment;
                    }
                }
            }
        }


        public static IEnumerable<Regiment> IterateAllRegiments(HashSet<Faction> ofFactions)
        {
            foreach (Party party in Party.allParties)
            {
                if (ofFactions.Contains(party.faction))
                {
                    foreach (Regiment regiment in party.regiments)
                    {
                        yield return regiment;
                    }
                }
            }
        }

        public static IEnumerable<Regiment> IterateAllRegiments(System.Func<Regiment, bool> condition)
        {
            foreach (Party party in Party.allParties)
            {
                foreach (Regiment regiment in party.regiments)
                {
                    if (condition(regiment))
                    {
                        yield return regiment;
                    }
                }
            }
        }

        /// <summary>
        /// Indexes are handed out in the set's enumeration order, so the left-to-right flag order
        /// on a cell follows that order.
        /// </summary>
        static void RefreshFlagTiltsAt(Vector3Int cell)
        {
            if (!allRegiments.TryGetValue(cell, out var regiments))
            {
                return;
            }

            int count = regiments.Count;
            int index = 0;
            foreach (var regiment in regiments)
            {
                regiment.ApplyFlagStackTilt(index, count);
                index++;
            }
        }

        void ResetFlagStackTilt()
        {
            flagPole.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
        }

        /// <summary>
        /// The tilts are spread evenly around zero. With count 3, indexes 0, 1 and 2 centre to -1,
        /// 0 and 1, giving -9, 0 and 9 degrees. With count 2 they give -4.5 and 4.5 degrees, and a
        /// lone flag stays upright.
        /// </summary>
        void ApplyFlagStackTilt(int index, int count)
        {
            if (flagPole == null)
            {
                return;
            }

            float centeredIndex = count <= 1 ? 0f : (index - (count - 1) * 0.5f);
            float zTilt = centeredIndex * STACKED_FLAG_TILT_STEP;
            flagPole.transform.localRotation = Quaternion.Euler(0f, 0f, zTilt);
        }

        /// <summary>
        /// Hands the drop to the live recruit array, as it stands at the moment of the call,
        /// through the Recruit array extension.
        /// </summary>
        public void DropActionPointsFromAll(int AP_drop)
        {
            recruits.DropActionPointsFromAll(AP_drop);
        }

        /// <summary>
        /// The same as above, but passes initialRecruit through to the extension alongside the drop
        /// amount.
        /// </summary>
        public void DropActionPointsFromAll(Recruit initialRecruit, int AP_drop)
        {
            recruits.DropActionPointsFromAll(initialRecruit, AP_drop);
        }
    }

}
