using UnityEngine;

/// <summary>
/// Tells a click of a mouse button apart from a drag: a click is a release closer than maxDragDistance pixels to where the button went down.
/// </summary>
public class MouseButtonHandler
{
    readonly int button;
    readonly int maxDragDistance;
    Vector3 downPosition;
    bool down;

    public bool isClicked { get; private set; }

    public MouseButtonHandler(int button, int maxDragDistance)
    {
        this.button = button;
        this.maxDragDistance = maxDragDistance;
    }

    public void Update()
    {
        isClicked = false;
        if (Input.GetMouseButtonDown(button))
        {
            down = true;
            downPosition = Input.mousePosition;
        }
        if (Input.GetMouseButtonUp(button) && down)
        {
            down = false;
            isClicked = (Input.mousePosition - downPosition).magnitude <= maxDragDistance;
        }
    }
}
