using UnityEngine;
using UnityEngine.UI;

public class BoatAnimationManager : MonoBehaviour
{
    public RectTransform BoatTransform;

    public Image BoatImage;

    [Header("Sun and sky parameters")]
    public bool followOrbit;
    public RectTransform Sun;
    public RectTransform Sky;
    public Image SkyImage;
    public Vector2 SkyFollowOffset;
    public float orbitSizeRatio = 10;
    public float orbitSpeed = 10;
    [Range(0.01f, 20f)]
    public float lerpSpeed = 1f;
    public Vector2 SkyFollowMultiplier = new Vector2 { x = 1, y = 1 };

    public AnimationCurve YtoSkyColor;

    [Header("Vertical Settings (Heave)")]
    [Tooltip("How high the boat moves up and down")]
    [Range(0.05f, 20f)]
    public float verticalRange = 0.5f;

    [Tooltip("How fast the boat moves up and down")]
    [Range(0.01f, 5f)]
    public float verticalSpeed = 1f;

    [Header("Rotational Settings (Pitch)")]
    [Tooltip("The angle (in degrees) the boat rocks")]
    [Range(1, 20f)]
    public float rockAngle = 5f;

    [Tooltip("How fast the boat rocks back and forth")]
    [Range(0.1f, 5f)]
    public float rockSpeed = 0.8f;

    [Header("Natural Feel")]
    [Tooltip("Delays the rotation so it doesn't perfectly sync with movement")]
    public float rotationOffset = 1.5f;
    public float rotationAngleOffset = 0f;
    [Tooltip("Adds randomness so a fleet doesn't move in unison")]
    public bool randomizeStart = true;

    private Vector3 initialPosition;
    private Quaternion initialRotation;
    private float randomOffset;

    RectTransform rectTransform;

    Camera mainCam;
    public Canvas mainCanvas;
    public void setFollowOrbit(bool follow)
    {
        followOrbit = follow;
    }
    void Start()
    {
        mainCam = mainCanvas.worldCamera;
        BoatImage = BoatTransform.GetComponent<Image>();
        rectTransform = transform as RectTransform;
        SkyImage = Sky.GetComponent<Image>();

        // Store the original position and rotation to return to as the center
        initialPosition = BoatTransform.localPosition;
        initialRotation = BoatTransform.localRotation;

        // If randomizeStart is enabled, generate a random seed (0 to 10) to offset time
        randomOffset = randomizeStart ? Random.Range(0f, 10f) : 0f;
    }

    void Update()
    {
        // --- VERTICAL MOVEMENT (Heave) ---
        // Calculate new Y position using a sine wave. 
        // We add randomOffset to Time.time so the boat moves independently of others.
        float newY = initialPosition.y + Mathf.Sin((Time.time + randomOffset) * verticalSpeed) * verticalRange;

        // --- ROTATIONAL MOVEMENT (Pitch/Roll or 2D Rotation) ---
        // We calculate the angle based on a sine wave, shifted by rotationOffset.
        // This makes the rotation act like time travels differently for rotation vs movement.
        float targetZ = Mathf.Sin((Time.time + randomOffset + rotationOffset) * rockSpeed) * rockAngle + rotationAngleOffset;


        // --- APPLY TO TRANSFORM ---
        // We only change Y for position, keeping X and Z same as initial.
        BoatTransform.localPosition = new Vector3(
            BoatTransform.localPosition.x,
            newY,
            BoatTransform.localPosition.z
        );

        // We apply rotation relative to the initial rotation (so if you tilted it 90 deg in editor, it rocks around that angle).
        BoatTransform.localRotation = initialRotation * Quaternion.Euler(0, 0, targetZ);

        Vector2 pos = Vector2.zero;

        if (followOrbit)
        {
            pos = new Vector2(Mathf.Sin((Time.time + randomOffset) * orbitSpeed), Mathf.Cos((Time.time + randomOffset) * orbitSpeed));
            pos *= (rectTransform.rect.height / 2) * orbitSizeRatio;
            pos += new Vector2(rectTransform.rect.width / 2, rectTransform.rect.height / 2);
        }
        else
        {
            var success = RectTransformUtility.ScreenPointToLocalPointInRectangle(rectTransform, Input.mousePosition, mainCam, out pos);
        }

        pos = Vector2.Lerp(Sun.anchoredPosition, pos, lerpSpeed * Time.deltaTime);

        Sun.anchoredPosition = pos;
        Sky.anchoredPosition = (pos * SkyFollowMultiplier) + new Vector2(SkyFollowOffset.x * Screen.currentResolution.width, SkyFollowOffset.y * Screen.currentResolution.height);

        float SkyColorValue = YtoSkyColor.Evaluate(pos.y / rectTransform.rect.height);
        SkyImage.color = Color.white * SkyColorValue;
    }
}
