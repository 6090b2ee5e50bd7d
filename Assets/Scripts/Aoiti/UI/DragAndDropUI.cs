/*
 * Makes a UI window draggable with the left mouse button. A press records the grab offset and
 * raises the window. Each drag event moves the window so that offset is kept, then pulls it flush
 * against nearby windows and the screen edges. Every instance adds itself to a static set shared
 * by all windows, which the snapping pass walks, and removes itself when destroyed. ShowHideUI
 * toggles the window and brings it to the front when it is shown.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Aoiti.UI
{
    public class DragAndDropUI : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public PointerEventData.InputButton targetMouseButtonNo;

        /// <summary>
        /// When true, each drag step runs window snapping and then the screen clamp.
        /// </summary>
        private bool borderSnaping = true;

        [SerializeField]
        private int borderSnapSize = 10;

        private Vector3 MouseDragStartPos;
        private bool dragging = false;

        public RectTransform windowTransform;
        /// <summary>
        /// Shared by every instance, created lazily by the first Awake and walked by SnapOthers.
        /// </summary>
        private static HashSet<DragAndDropUI> allWindows;

        [Tooltip("required for modal windows.")]
        public RectTransform rootTransform;
        public Canvas canvas;

        private void Awake()
        {
            windowTransform = (RectTransform)transform;
            if (allWindows == null)
            {
                allWindows = new HashSet<DragAndDropUI>();
            }
            if (rootTransform == null)
            {
                rootTransform = windowTransform;
            }
            allWindows.Add(this);
            canvas = GetComponentInParent<Canvas>();
        }

        private void OnDestroy()
        {
            allWindows.Remove(this);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                // Offset between the pointer, converted to canvas units by dividing by the scale
                // factor, and the window's local position. OnDrag subtracts it so the grabbed
                // point stays under the pointer. Example: a pointer at (400,300) with scale 2
                // gives (200,150); a window at (150,100) then stores (50,50).
                MouseDragStartPos = Input.mousePosition / canvas.scaleFactor - windowTransform.localPosition;
                dragging = true;
                // The last sibling renders above its siblings, so the pressed window comes to the
                // front.
                rootTransform.SetAsLastSibling();
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left && dragging)
            {
                var dest = Input.mousePosition / canvas.scaleFactor - MouseDragStartPos;
                windowTransform.localPosition = dest;
                if (borderSnaping)
                {
                    // Snapping to other windows runs first and the screen clamp runs last, so the
                    // clamp has the final say when the two disagree.
                    SnapOthers();
                    RestrictToScreenBoundaries();
                }
            }
        }

        private void SnapOthers()
        {
            foreach (var other in allWindows)
            {
                // activeSelf checks only the window's own flag.
                if (other != this && other.gameObject.activeSelf)
                {
                    var leftL = other.windowTransform.position - (Vector3)(other.windowTransform.rect.position + windowTransform.rect.position) * canvas.scaleFactor - windowTransform.position;
                    var rightL = other.windowTransform.position + (Vector3)(other.windowTransform.rect.position + windowTransform.rect.position) * canvas.scaleFactor - windowTransform.position;

                    // Each axis is tested and shifted on its own, so a window can snap on x to one
                    // edge and on y to another, and windows later in the set can move it again.
                    if (Mathf.Abs(leftL.x) < borderSnapSize)
                    {
                        windowTransform.position += new Vector3(leftL.x, 0, 0);
                    }
                    if (Mathf.Abs(leftL.y) < borderSnapSize)
                    {
                        windowTransform.position += new Vector3(0, leftL.y, 0);
                    }
                    if (Mathf.Abs(rightL.x) < borderSnapSize)
                    {
                        windowTransform.position += new Vector3(rightL.x, 0, 0);
                    }
                    if (Mathf.Abs(rightL.y) < borderSnapSize)
                    {
                        windowTransform.position += new Vector3(0, rightL.y, 0);
                    }
                }
            }
        }

        private void RestrictToScreenBoundaries()
        {
            if (Camera.main == null)
            {
                return;
            }
            // leftL is the window's lower-left corner, because rect.position is that corner
            // relative to the pivot, scaled by the canvas factor. With borderSnapSize 10, a corner
            // at x=6 is shifted left by 6 to sit at 0, and a corner at x=-30 is shifted right by
            // 30.
            var leftL = (windowTransform.position.flattenToV2() + windowTransform.rect.position * canvas.scaleFactor);
            var rightL = (Camera.main.pixelRect.size - windowTransform.position.flattenToV2() + windowTransform.rect.position * canvas.scaleFactor);
            if (leftL.x < borderSnapSize)
            {
                windowTransform.position += new Vector3(-leftL.x, 0, 0);
            }
            if (leftL.y < borderSnapSize)
            {
                windowTransform.position += new Vector3(0, -leftL.y, 0);
            }
            if (rightL.x < borderSnapSize)
            {
                // rightL shrinks as the window moves toward the far edges. Adding it moves the
                // window by that amount; for example, rightL.x=4 shifts the window 4 right and
                // leaves 0.
                windowTransform.position += new Vector3(rightL.x, 0, 0);
            }
            if (rightL.y < borderSnapSize)
            {
                windowTransform.position += new Vector3(0, rightL.y, 0);
            }
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
            {
                dragging = false;
            }
        }

        public void ShowHideUI()
        {
            gameObject.SetActive(!gameObject.activeSelf);
            if (gameObject.activeSelf)
            {
                transform.SetAsLastSibling();
            }
        }
    }
}
