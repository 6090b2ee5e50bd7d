/*
 * Tracks ship objects that are either carried by a recruit as its child or left standing on the
 * map. Two static lists record the ships alive in the scene and those without a parent. Awake,
 * Embark, Disembark and OnDestroy keep the second list in step, and GetDisembarkedShipsAt filters
 * it by map cell. Ships build up degradation and destroy themselves once it passes 99, while
 * SetShade darkens their sprite.
 */
using Aoiti.Maps;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Aoiti.Parties
{
    public class Ship : MonoBehaviour, IObjectShadeSetter
    {
        /// <summary>
        /// Recomputed from the world position on every read, so it follows a parent recruit's
        /// movement.
        /// </summary>
        public Vector3Int cell => Map.main.WorldToCell(transform.position);
        public static List<Ship> allShips = new List<Ship>();
        public static List<Ship> disembarkedShips = new List<Ship>();
        public Recruit recruit;
        SpriteRenderer _renderer;
        public SpriteRenderer renderer {
            get { 
                // Looks up the SpriteRenderer on first use and caches it.
                if(_renderer == null)
                {
                    _renderer = GetComponent<SpriteRenderer>();
                }
                return _renderer; 
            }
        } 
        public int Degradation;

        private void Awake()
        {
            allShips.Add(this);

            // A ship that starts at the scene root counts as disembarked from the beginning.
            if(transform.parent == null)
            {
                disembarkedShips.Add(this);
            }
        }

        private void OnDestroy()
        {
            allShips.Remove(this);
            disembarkedShips.Remove(this);
        }

        private void Start()
        {

        }

        public void Disembark()
        {
            transform.parent = null;
            recruit = null;
            disembarkedShips.Add(this);
        }
        
        public void SetRenderers(bool visible)
        {
            renderer.enabled = visible;
        }

        public void SetShade(float shadeIntensity)
        {
            // All three colour channels become 1 minus the remapped intensity, and alpha stays at
            // 1.
            shadeIntensity = 1 - shadeIntensity.Remap(0, 1, 0, 0.5f);
            renderer.color = new Color(shadeIntensity, shadeIntensity, shadeIntensity, 1);
        }

        public void Embark(Recruit recruit)
        {
            transform.parent = recruit.transform;
            this.recruit = recruit;
            // A zero local position and unit scale seat the ship exactly on the recruit.
            transform.localPosition = Vector3.zero;
            transform.localScale = Vector3.one;
            disembarkedShips.Remove(this);
        }

        public void Destroy()
        {
            Destroy(gameObject);
        }

        public static void Create(Regiment regiment)
        {
            foreach(Recruit recruit in regiment.recruits)
            {
                Create(recruit);
            }
        }

        public static void Create(Recruit recruit, int degredation = 0)
        {
            // The ship is spawned as a child of the recruit, so Awake leaves it out of
            // disembarkedShips.
            var ship = GameObject.Instantiate(PrefabsManager.main.ShipPrefab, recruit.transform).GetComponent<Ship>();
            ship.recruit = recruit;
            ship.transform.localScale = Vector3.one;
            ship.transform.localPosition = Vector3.zero;
            ship.Degradation = degredation;
        }

        public void Degrade(int amount)
        {
            // For example, 95 plus 5 gives 100, which exceeds 99 and destroys the ship, while
            // exactly 99 keeps it.
            Degradation += amount;

            if (Degradation > 99)
            {
                Destroy(gameObject);
            }
        }

        public static IEnumerable<Ship> GetDisembarkedShipsAt(Vector3Int cell)
        {
            // The null check skips destroyed entries. The query is lazy, so it reflects the list
            // at the moment it is enumerated.
            return disembarkedShips.Where(x => x != null && x.cell == cell);
        }
    }
}
