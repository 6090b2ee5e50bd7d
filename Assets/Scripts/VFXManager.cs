/*
 * Spawns pooled VisualEffect instances for game events, set up from an inspector table of offset,
 * layer, sorting order and delay for each event. Start sets the static instance that the static
 * PlaceVFX calls use. Each call takes an effect from the pool, positions and re-initializes it,
 * waits the summed delay, then sends the event's name. RemoveAll is subscribed to the game
 * manager's turn-cycle-complete event.
 */
using Aoiti.Extensions;
using Kybernetik.UltEvents;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.VFX;

public class VFXManager : MonoBehaviour
{
    public static VFXManager main;
    [SerializeField] private VisualEffect referenceVFX;
    private Aoiti.goPool<VisualEffect> effectPool;

    [System.Serializable]
    public enum VFXEvent
    {
        None,
        OnFire,
        Birds,
        ProtestingCivilians,
        FleeingCivilians,
        BulletSpray,
        BallImpact,
        ArrowSpray
    }
    [System.Serializable]
    public struct VFXParameters
    {
        public VFXEvent Event;
        public Vector2 offset;
        public int layer;
        public int sortingOrder;
        /// <summary>
        /// Milliseconds, added to the caller's delay.
        /// </summary>
        public int delay_ms;
    }

    public VFXParameters[] VFXparameters;

    void Start()
    {
        effectPool = new Aoiti.goPool<VisualEffect>(referenceVFX.gameObject, 10);
        // If an earlier instance exists, its whole GameObject is destroyed, so the newest instance
        // becomes main.
        if (main != null) Destroy(main.gameObject);
        main = this;
        // RemoveAll is static, so removing it before adding keeps a single subscription even when
        // several instances run Start.
        GameManager.main.OnGameTurnCycleComplete -= RemoveAll;
        GameManager.main.OnGameTurnCycleComplete += RemoveAll;

    }

    // Update is called once per frame
    void Update()
    {

    }


    /// <summary>
    /// Adds a random offset to the given 2d position, takes an effect from the pool, places it there and sends its event after the configured delay
    /// </summary>
    /// <param name="_event"></param>
    /// <param name="position"></param>
    /// <param name="randomOffsetRange"></param>
    /// <param name="delay"></param>
    /// <param name="flipped"></param>
    public static async void PlaceVFX(VFXEvent _event, Vector2 position,float randomOffsetRange = 0.25f, int delay = 0, bool flipped = false)
    {
        // With the default range, the effect lands within 0.25 units of the requested point.
        position += randomOffsetRange * UnityEngine.Random.insideUnitCircle;
        var nextVFX = main.effectPool.Get();

        if (main.VFXparameters.FirstOrNot(x => x.Event == _event, out VFXParameters parameters))
        {
            nextVFX.GetComponent<UnityEngine.Rendering.SortingGroup>().sortingOrder = parameters.sortingOrder;
            nextVFX.gameObject.layer = parameters.layer;
            nextVFX.transform.position = position + parameters.offset;
            // A flipped effect is mirrored on x through negative scale.
            nextVFX.transform.localScale = flipped ? new Vector3(-1, 1, 1) : Vector3.one;

            nextVFX.gameObject.SetActive(true);
            nextVFX.Reinit();

            // For example, a caller delay of 100 with a delay_ms of 50 waits 150 ms. A sum of zero
            // or less sends the event at once.
            if (delay + parameters.delay_ms > 0) await Task.Delay(delay + parameters.delay_ms);
            // Unity's == reports a destroyed object as null, so the event is skipped if the effect
            // was destroyed during the wait.
            if (nextVFX == null) return;
            // The event sent is the enum member's name, for example "BallImpact", so the effect
            // must define an event with that name.
            nextVFX.SendEvent(_event.ToString());
        }
        else Debug.LogError(_event + " seems to be missing in VFXManager!");
    }

    /// <summary>
    /// This 3D overload adds no random offset and keeps the given z position.
    /// </summary>
    public static async void PlaceVFX(VFXEvent _event, Vector3 position, int delay = 0, bool flipped = false)
    {
        var nextVFX = main.effectPool.Get();

        if (main.VFXparameters.FirstOrNot(x => x.Event == _event, out VFXParameters parameters))
        {
            nextVFX.transform.localScale = flipped ? new Vector3(-1, 1, 1) : Vector3.one;
            nextVFX.GetComponent<UnityEngine.Rendering.SortingGroup>().sortingOrder = parameters.sortingOrder;
            nextVFX.gameObject.layer = parameters.layer;
            nextVFX.transform.position = position + parameters.offset.ToVector3();

            nextVFX.gameObject.SetActive(true);
            nextVFX.Reinit();

            if (delay + parameters.delay_ms > 0) await Task.Delay(delay + parameters.delay_ms);
            if (nextVFX == null) return;
            nextVFX.SendEvent(_event.ToString());
        }
        else Debug.LogError(_event + " seems to be missing in VFXManager!");
    }

    public static void RemoveAll()
    {
        main.effectPool.SetAllActiveAndInactive();
        main.effectPool.Clear();
    }
}
