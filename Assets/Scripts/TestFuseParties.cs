/*
 * Drag-to-fuse test. Pressing the configured mouse button records the regiment under the cursor,
 * and releasing over a regiment fuses the dragged regiment's party into that regiment's party when
 * IsFusable allows.
 */
using Aoiti.Parties;
using UnityEngine;

public class TestFuseParties : MonoBehaviour
{
    public int mouseButtonNo = 1;
    public Regiment draggedRegiment;

    private void Update()
    {
        if (Input.GetMouseButtonDown(mouseButtonNo))
        {
            draggedRegiment = Party.GetRegimentUnderMouse(GameManager.main.localPlayer.perceptedMap);
        }

        if (Input.GetMouseButtonUp(mouseButtonNo) && draggedRegiment != null)
        {
            var regiment = Party.GetRegimentUnderMouse(GameManager.main.localPlayer.perceptedMap);
            if (regiment != null && regiment.party.IsFusable(draggedRegiment.party))
            {
                regiment.party.Fuse(draggedRegiment.party);
            }
        }
    }
}
