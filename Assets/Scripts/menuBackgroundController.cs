/*
 * Scrolls a base transform sideways at a fixed speed and makes a second transform track it, offset
 * by the mouse's viewport position.
 */
using UnityEngine;

public class menuBackgroundController : MonoBehaviour
{
    public float followTheMouseHorizontally = 1f;

    public float followTheMouseVertically;

    public Vector2Int RandomizeHorizontalPosAtStart;

    [SerializeField]
    Camera mainCamera;

    [SerializeField]
    RectTransform baseTransform;
    [SerializeField]
    RectTransform movingTransform;

    public float HorizontalMovementSpeed = 12;

    void Start()
    {
        // The int overload of Random.Range excludes the upper bound y.
        baseTransform.Translate(Random.Range(RandomizeHorizontalPosAtStart.x, RandomizeHorizontalPosAtStart.y), 0, 0);
    }
    void Update()
    {
        Vector3 mouse = mainCamera.ScreenToViewportPoint(Input.mousePosition);


        // Lerp factor 1 snaps straight to the target; viewport coordinates run 0 to 1, scaled by
        // the follow factors.
        movingTransform.position = Vector2.Lerp(movingTransform.position,
            baseTransform.position + new Vector3(mouse.x * followTheMouseHorizontally, mouse.y * followTheMouseVertically, 0), 1);

        var horizontalMove = HorizontalMovementSpeed * Time.deltaTime;

        baseTransform.Translate(horizontalMove,0,0);
    }
}
