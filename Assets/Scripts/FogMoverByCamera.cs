/*
 * Each frame, moves a fog tilemap against the camera's local movement, scaled per axis. It also
 * exposes the fog's rounded, negated position as a cell coordinate.
 */
using UnityEngine;
using UnityEngine.Tilemaps;

[RequireComponent(typeof(Camera))]
public class FogMoverByCamera : MonoBehaviour
{
    Camera camera;
    public Tilemap FogMap;
    /// <summary>
    /// It is set from Vector2.one, so the z speed defaults to 0.
    /// </summary>
    public Vector3 AxialSpeeds = Vector2.one;
    [SerializeField] Vector3 previousCamCoordinates;
    public Vector3Int FogCoordinates;

    private void Start()
    {
        camera = GetComponent<Camera>();
        previousCamCoordinates = transform.localPosition;
    }

    void Update()
    {
        // If the camera moves +2 on x with an x speed of 0.5, the fog moves -1.
        FogMap.transform.localPosition +=
             Vector3.Scale(previousCamCoordinates - transform.localPosition, AxialSpeeds);
        previousCamCoordinates = transform.localPosition;
        FogCoordinates = -(Vector3Int.RoundToInt(FogMap.transform.localPosition));
    }
}
