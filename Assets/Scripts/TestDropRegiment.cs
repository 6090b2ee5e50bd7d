/*
 * On right-click, detaches the regiment under the cursor from its party, or does nothing if no
 * regiment is there.
 */
using Aoiti.Parties;
using UnityEngine;

public class TestDropRegiment : MonoBehaviour
{
    private void Update()
    {
        if (Input.GetMouseButtonDown(1))
        {
            var regiment = Party.GetRegimentUnderMouse(GameManager.main.localPlayer.perceptedMap);
            regiment?.party.Detach(regiment);
        }
    }
}
