/*
 * Extension helpers for a hex grid in offset coordinates, where rows with odd y sit half a cell
 * east of even rows. Neighbours, NeighboursAsSet and Expand are all built from the six direction
 * methods. Neighbours and ExcludeOutsideMap filter cells through Map.main.IsWithinMap. Other
 * helpers read or fill a per-cell dictionary of resource types, turn world positions into
 * screen-relative coordinates, and sort a cell into hemisphere and latitude bands using thresholds
 * stored on Map.main.
 */
using System.Linq;
using UnityEngine;
using System.Collections.Generic;
using Aoiti.Industry;

namespace Aoiti.Maps
{
	public static class MapExtentions
	{
		/// <summary>
		/// returns the hex to the east of the target position.
		/// </summary>
		public static Vector3Int east(this Vector3Int vector) {
			return vector + Vector3Int.right;			
		}
		/// <summary>
		/// returns the hex to the north east of the target position.
		/// </summary>
		public static Vector3Int northeast(this Vector3Int vector){
			// Odd rows are shifted east, so their north-east neighbour is one column further
			// right: (3,3) gives (4,4), while the even-row branch turns (3,2) into (3,3). The y &
			// 1 test treats negative odd rows as odd too, since -1 & 1 is 1.
			if((vector.y & 1) != 0) return vector + new Vector3Int(1,1,0);
			 return vector + Vector3Int.up;
		}
		/// <summary>
		/// returns the hex to the south east of the target position.
		/// </summary>
		public static Vector3Int southeast(this Vector3Int vector){
			if((vector.y & 1) != 0) return vector + new Vector3Int(1,-1,0);
			 return vector + Vector3Int.down;
		}
		/// <summary>
		/// returns the hex to the west of the target position.
		/// </summary>
		public static Vector3Int west(this Vector3Int vector) {
			return vector + Vector3Int.left;			
		}
		/// <summary>
		/// returns the hex to the north west of the target position.
		/// </summary>
		public static Vector3Int northwest(this Vector3Int vector){
			// On an odd row the north-west neighbour keeps its column, so (3,3) gives (3,4); an
			// even row steps one column left, so (3,2) gives (2,3).
			if((vector.y & 1) != 0) return vector + Vector3Int.up;
			 return vector + new Vector3Int(-1,1,0);
		}
		/// <summary>
		/// returns the hex to the south west of the target position.
		/// </summary>
		public static Vector3Int southwest(this Vector3Int vector){
			if((vector.y & 1) != 0) return vector + Vector3Int.down;
			 return vector + new Vector3Int(-1,-1,0);
		}
		/// <summary>
		/// Vector3Int is a struct, so this changes and returns a copy and leaves the caller's value
		/// as it was; the direction methods pass z through unchanged.
		/// </summary>
		public static Vector3Int zeroZAxis(this Vector3Int vector){
			vector.z = 0;
			return vector;
		}
		/// <summary>
		/// Gets hex neighbours of a given vector, in this order: East, NorthEast, NorthWest, West,SouthWest, SouthEast
		/// </summary>
		public static Vector3Int[] Neighbours(this Vector3Int vector, bool ignoreOutsideMap = true, bool includeSelf = false){
			// With filtering on, each direction is checked against Map.main, so near the edge the
			// result may hold fewer than six neighbours; the cell itself goes first when
			// includeSelf is set and is not bounds-checked. Without filtering, Map.main is never
			// read and the array always has six or seven entries.
			if(ignoreOutsideMap){
                List<Vector3Int> list = new List<Vector3Int>();
				if(includeSelf){
                    list.Add(vector);
				}
                var cell = vector.east();
                if(Map.main.IsWithinMap(cell)){
                    list.Add(cell);
				}
                cell = vector.northeast();
                if(Map.main.IsWithinMap(cell)){
                    list.Add(cell);
				}
                cell = vector.northwest();
                if(Map.main.IsWithinMap(cell)){
                    list.Add(cell);
				}
                cell = vector.west();
                if(Map.main.IsWithinMap(cell)){
                    list.Add(cell);
				}
				cell = vector.southwest();
                if(Map.main.IsWithinMap(cell)){
                    list.Add(cell);
				}
				cell = vector.southeast();
                if(Map.main.IsWithinMap(cell)){
                    list.Add(cell);
				}
                return list.ToArray();
			}
            if(includeSelf){
                return new Vector3Int[]{vector, vector.east(), vector.northeast(), vector.northwest(), vector.west(),vector.southwest(), vector.southeast()};
			}
			return new Vector3Int[]{vector.east(), vector.northeast(), vector.northwest(),vector.west(), vector.southwest(), vector.southeast()};
		}

        /// <summary>
        /// A cell with no entry counts as holding nothing, so this and ContainsAll return false
        /// instead of reading a missing key.
        /// </summary>
        public static bool Contains(this SerializableDictionary<Vector3Int, Factions.MapPerception.TilePerception> tilePerception, Vector3Int cell, ResourceType resType){
            if(tilePerception.ContainsKey(cell)){
                if(tilePerception[cell].Contains(resType)) return true;
            }
            return false;
        }
        public static bool ContainsAll(this SerializableDictionary<Vector3Int, Factions.MapPerception.TilePerception> tilePerception, Vector3Int cell, IEnumerable<ResourceType> resTypes){
            if(tilePerception.ContainsKey(cell)){
                if(tilePerception[cell].ContainsAll(resTypes)) return true;
            }
            return false;
        }
        /// <summary>
        /// For an existing entry, the result of its Add is passed back; a missing entry is created
        /// holding just this type, and the method returns true.
        /// </summary>
        public static bool AddItem(this SerializableDictionary<Vector3Int, Factions.MapPerception.TilePerception> tilePerception, Vector3Int cell, ResourceType resType){
            if(tilePerception.ContainsKey(cell)){
                return (tilePerception[cell]).Add(resType);		
            }
            else tilePerception[cell] = new Factions.MapPerception.TilePerception(new ResourceType[]{resType});
            return true;
        }
        /// <summary>
        /// Like AddItem, but a missing cell gets a TilePerception built from the whole sequence.
        /// </summary>
        public static void AddRange(this SerializableDictionary<Vector3Int, Factions.MapPerception.TilePerception> tilePerception, Vector3Int cell, IEnumerable<ResourceType> resTypes){
            if(tilePerception.ContainsKey(cell)){
                tilePerception[cell].AddRange(resTypes);		
            }
            else tilePerception[cell] = new Factions.MapPerception.TilePerception(resTypes);
        }
		/// <summary>
		/// The same cells as the unfiltered Neighbours, but in a set, so no order is kept and no
		/// map bounds are checked.
		/// </summary>
		public static HashSet<Vector3Int> NeighboursAsSet(this Vector3Int vector, bool includeSelf = false)
		{
			if (includeSelf)
			{
				return new HashSet<Vector3Int>() { vector, vector.east(), vector.northeast(), vector.southeast(), vector.west(), vector.southwest(), vector.northwest() };
			}
			return new HashSet<Vector3Int>() { vector.east(), vector.northeast(), vector.southeast(), vector.west(), vector.southwest(), vector.northwest() };
		}
		/// <summary>
		/// Grows the set outward ring by ring: each pass looks only at cells added by the previous
		/// pass, so each cell's neighbours are generated once. From one cell, times 1 gives 7 cells
		/// and times 2 gives 19 (1 + 6 + 12). Cells are not limited to the map; ExcludeOutsideMap
		/// does that filtering.
		/// </summary>
		public static IEnumerable<Vector3Int> Expand(this IEnumerable<Vector3Int> vectors, int times = 1)
		{
			// A non-positive count returns the input object itself, not a deduplicated set.
			if (times <= 0) return vectors;

			var totalSet = new HashSet<Vector3Int>(vectors);

			var currentFrontier = new List<Vector3Int>(totalSet); 
			var nextFrontier = new List<Vector3Int>();

			for (int i = 0; i < times; i++)
			{
				nextFrontier.Clear();

				foreach (var pos in currentFrontier)
				{
					TryAddNeighbor(pos.east(), totalSet, nextFrontier);
					TryAddNeighbor(pos.west(), totalSet, nextFrontier);
					TryAddNeighbor(pos.northeast(), totalSet, nextFrontier);
					TryAddNeighbor(pos.northwest(), totalSet, nextFrontier);
					TryAddNeighbor(pos.southeast(), totalSet, nextFrontier);
					TryAddNeighbor(pos.southwest(), totalSet, nextFrontier);
				}

				// The grid has no bounds here, so only an empty input leaves nothing to add, and
				// the loop then stops early.
				if (nextFrontier.Count == 0) break;

				// Swapping the lists reuses their buffers; nextFrontier is cleared at the top of
				// the next pass.
				var temp = currentFrontier;
				currentFrontier = nextFrontier;
				nextFrontier = temp;
			}


			return totalSet;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
		private static void TryAddNeighbor(Vector3Int pos, HashSet<Vector3Int> totalSet, List<Vector3Int> nextFrontier)
		{
			// HashSet.Add returns false for a cell already seen, so each cell enters the frontier
			// at most once.
			if (totalSet.Add(pos))
			{
				nextFrontier.Add(pos);
			}
		}
		/// <summary>
		/// Where is lazy, so Map.main is read when the result is enumerated, not when this method
		/// is called.
		/// </summary>
		public static IEnumerable<Vector3Int> ExcludeOutsideMap(this IEnumerable<Vector3Int> vectors){
			return vectors.Where(x=>Map.main.IsWithinMap(x));
		}
        /// <summary>
        /// Returns the center of the hexagon of given cell. This is the world position.
        /// </summary>
        /// <param name="cell"></param>
        /// <returns></returns>
		public static Vector3 CellToCellCenter(this Vector3Int cell){
            return Map.main.CellToWorld(cell);
		}
        /// <summary>
        /// returns relative setting of given position on camera view. (0, 0) is center of the view.
        /// </summary>
        /// <param name="worldPosition"></param>
        /// <returns></returns>
        public static Vector2 WorldToRelativePositionOnScreen(this Vector3 worldPosition){
            // Pixels are divided by the camera's pixel size to give 0..1 and then shifted by 0.5,
            // so the screen spans -0.5..0.5. On a 1920x1080 view, pixel (1440, 270) becomes (0.25,
            // -0.25).
            var temp = CameraController.mainCamera.WorldToScreenPoint(worldPosition);
            float tempX = (temp.x / CameraController.mainCamera.pixelWidth) - 0.5f;
            float tempY = (temp.y / CameraController.mainCamera.pixelHeight) - 0.5f;
            return new Vector2(tempX, tempY);
        }
        /// <summary>
        /// returns true if given relative position is visible to the player
        /// </summary>
        /// <param name="relativePosition">what this::WorldToRelativePositionOnScreen returns</param>
        public static bool IsInView(this UnityEngine.Vector2 relativePosition){
            // The ±0.6 limits reach 0.1 of the screen size past each edge, so positions just
            // off-screen still count as in view; the bounds are exclusive.
            return ((relativePosition.x < 0.6f) && (relativePosition.x > -0.6f) && (relativePosition.y < 0.6f) && (relativePosition.y > -0.6f));
        }
		public static TileCondition.Hemisphere GetHemisphere(this Vector3Int cell){
			// The separating column itself belongs to the western hemisphere.
			if(cell.x <= Map.main.hemisphereSeparatingLongitude){
				return TileCondition.Hemisphere.WesternHemisphere;
			}
			return TileCondition.Hemisphere.EasternHemisphere;
		}
		public static TileCondition.Longitude GetLongitude(this Vector3Int cell){
			// Rows above AcrticCircleY are Arctic. Rows from TropicOfCancerY up to AcrticCircleY,
			// inclusive, are Subtropic. Every row below TropicOfCancerY, negative rows included,
			// is Tropic.
			if(cell.y <= Map.main.AcrticCircleY){
				if(cell.y >= Map.main.TropicOfCancerY){
					return TileCondition.Longitude.Subtropic;
				}
				return TileCondition.Longitude.Tropic;
			}
			return TileCondition.Longitude.Arctic;
		}
    }
}
