/*
 * Makes a UI Toggle show one sprite on its target Image when on and another when off. Start caches
 * the Image, sets the first sprite and subscribes to value changes. Each change either swaps the
 * sprite at once or runs a coroutine that turns the Image edge-on about the chosen axis, swaps the
 * sprite at 90 degrees and turns it back. currentFlipRoutine tracks the running flip so a newer
 * change can stop it first.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/Aoiti/Sprite Swap Toggle")]
public class SpriteSwapToggle : Toggle
{
    public enum FlipAxis { X_Axis, Y_Axis, Z_Axis }

    [Header("Sprite Settings")]
    [SerializeField] private Sprite onSprite;
    [SerializeField] private Sprite offSprite;

    [Header("Animation Settings")]
    [SerializeField] private bool useAnimatedFlip = true;
    [SerializeField] private FlipAxis axis = FlipAxis.Y_Axis;
    [SerializeField] private float flipDuration = 0.2f;

    private Image targetImage;
    private Coroutine currentFlipRoutine;

    protected override void Start()
    {
        base.Start();
        // The cast yields null when the target graphic is not an Image.
        targetImage = targetGraphic as Image;

        if (targetImage == null)
        {
            Debug.LogError($"SpriteSwapToggle: Target Graphic must be an Image component on object {this.gameObject.name}");
            // Returning here leaves the listener unregistered, so the sprite then never changes
            // with the toggle.
            return;
        }

        UpdateSprite(isOn);
        onValueChanged.AddListener(OnToggleValueChanged);
    }

    private void OnToggleValueChanged(bool state)
    {
        // Outside play mode, or with animation off, the sprite changes immediately with no
        // rotation.
        if (!Application.isPlaying || !useAnimatedFlip)
        {
            UpdateSprite(state);
            return;
        }

        // The new flip sets absolute angles starting from 0 degrees, not from the angle the
        // stopped flip reached.
        if (currentFlipRoutine != null) StopCoroutine(currentFlipRoutine);
        currentFlipRoutine = StartCoroutine(AnimateFlip(state));
    }

    private void UpdateSprite(bool state)
    {
        if (targetImage != null)
        {
            targetImage.sprite = state ? onSprite : offSprite;
        }
    }

    private System.Collections.IEnumerator AnimateFlip(bool targetState)
    {
        float timer = 0f;
        // Each half gets half the time, so 0.2 s gives two 0.1 s halves; with a duration of 0 both
        // loops are skipped and the sprite swaps at once.
        float halfDuration = flipDuration / 2f;
        RectTransform rect = targetImage.rectTransform;

        // Step 1: Perspective Close (0 to 90 degrees)
        // Accelerate into the cut
        while (timer < halfDuration)
        {
            timer += Time.deltaTime;
            // Clamping keeps t at 1 when the last frame's deltaTime overshoots, so the angle never
            // passes 90.
            float t = Mathf.Clamp01(timer / halfDuration);

            // Quadratic Ease In: t*t
            float curveT = t * t;

            // At t = 0.5 the ease-in gives 0.25, so the angle is 22.5 degrees.
            float angle = Mathf.Lerp(0f, 90f, curveT);
            ApplyRotation(rect, angle);
            yield return null;
        }

        // Update visual state while perpendicular/invisible
        ApplyRotation(rect, 90f);
        // The swap happens while the Image is edge-on, so the change itself is not seen.
        UpdateSprite(targetState);

        // Step 2: Perspective Open (90 to 0 degrees)
        // Decelerate onto the face
        timer = 0f;
        while (timer < halfDuration)
        {
            timer += Time.deltaTime;
            float t = Mathf.Clamp01(timer / halfDuration);

            // Quadratic Ease Out: 1 - (1-t)*(1-t)
            float curveT = 1f - (1f - t) * (1f - t);

            // At t = 0.5 the ease-out gives 0.75, so the angle is again 22.5 degrees, mirroring
            // the first half.
            float angle = Mathf.Lerp(90f, 0f, curveT);
            ApplyRotation(rect, angle);
            yield return null;
        }

        // Cleanup
        rect.localRotation = Quaternion.identity;
        // Clearing the handle tells the next value change there is no flip left to stop.
        currentFlipRoutine = null;
    }

    private void ApplyRotation(RectTransform rect, float angle)
    {
        // Each case replaces the whole local rotation, discarding any rotation set elsewhere.
        switch (axis)
        {
            case FlipAxis.X_Axis: rect.localRotation = Quaternion.Euler(angle, 0, 0); break;
            case FlipAxis.Y_Axis: rect.localRotation = Quaternion.Euler(0, angle, 0); break;
            case FlipAxis.Z_Axis: rect.localRotation = Quaternion.Euler(0, 0, angle); break;
        }
    }
}
