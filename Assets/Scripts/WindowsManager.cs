using UnityEngine;

public class WindowsManager : MonoBehaviour
{
    public GameObject menuWindow;
    void LateUpdate()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            bool objectWasDeactivated = false;

            // Iterate backwards so the last child (which is usually 
            // drawn on top) is closed first.
            for (int i = transform.childCount - 1; i > -1; i--)
            {
                Transform child = transform.GetChild(i);

                if (child.gameObject.activeSelf)
                {
                    child.gameObject.SetActive(false);
                    objectWasDeactivated = true;
                    break; // Stop looking once we close one window
                }
            }

            if (!objectWasDeactivated)
            {
                menuWindow.gameObject.SetActive(true);
            }
        }
    }
}
