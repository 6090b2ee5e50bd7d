/*
 * Binds keys to inspector-set UnityEvents and buttons. Start adds each bound key to its button's
 * tooltip. Each frame, unless a text input has focus, every binding whose key went down fires its
 * action; if it has a button, it also clicks it and ends the scan for that frame.
 * EscKeyFunctionality reads Escape itself, so it only acts when called during the frame Escape
 * went down.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Aoiti.UI;
using UnityEngine.EventSystems;
using TMPro;

public class KeyBinders : MonoBehaviour
{

    [System.Serializable]
    class Keybindings
    {
        public KeyCode key;
        public Button button;
        public UnityEvent action;

        public Keybindings(KeyCode key, UnityEvent action)
        {
            this.key = key;
            this.action = action;
            this.button = null;
        }

        public Keybindings(KeyCode key, Button button)
        {
            this.key = key;
            this.action = null;
            this.button = button;
        }
    }

    [SerializeField] Keybindings[] keybindings;

    /// <summary>
    /// Detects focus on a legacy or TextMeshPro input field so that typed letters don't also
    /// trigger bindings.
    /// </summary>
    private bool IsTypingInAnyInput()
    {
        if (EventSystem.current == null)
            return false;

        GameObject selectedGameObject = EventSystem.current.currentSelectedGameObject;
        if (selectedGameObject == null)
            return false;

        // Verificar si el objeto seleccionado tiene componente de Unity UI InputField
        if (selectedGameObject.GetComponent<UnityEngine.UI.InputField>() != null)
            return true;

        // Verificar si el objeto seleccionado tiene componente de TextMeshPro InputField
        if (selectedGameObject.GetComponent<TMPro.TMP_InputField>() != null)
            return true;

        return false;
    }

    public void EscKeyFunctionality()
    {
        // Each press takes one step: close an open in-game menu, else close an open book, else
        // open the menu.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (UIManager.main.inGameMenu
            && UIManager.main.inGameMenu.gameObject.activeSelf)
            {
                UIManager.main.inGameMenu.gameObject.SetActive(false);
            }
            else if (Book_Manager.main.opened)
            {
                Book_Manager.main.HideBook();
            }
            else if (UIManager.main.inGameMenu
                 && !UIManager.main.inGameMenu.gameObject.activeSelf)
            {
                UIManager.main.inGameMenu.gameObject.SetActive(true);
                // Moving it last among its siblings draws it over them.
                UIManager.main.inGameMenu.transform.SetAsLastSibling();
            }
        }
    }
    void Start()
    {
        foreach (var binding in keybindings)
        {
            if (binding.button != null)
            {
                var tooltip = binding.button.GetComponent<ToolTipUI>();
                if (tooltip != null)
                {
                    // A binding on KeyCode.B gives the tooltip suffix " (B)".
                    tooltip.postText = " (" + binding.key.ToString() + ")";
                }
            }
        }
    }

    void Update()
    {
        // No activar los keybindings si se está escribiendo en algún campo de entrada
        if (IsTypingInAnyInput())
            return;

        foreach (var binding in keybindings)
        {
            if (Input.GetKeyDown(binding.key))
            {
                print("Key pressed: " + binding.key.ToString());
                binding.action.Invoke();

                if (binding.button != null)
                {
                    binding.button.onClick.Invoke();
                    print("Button clicked for key: " + binding.button.name);
                    // Once a button binding has fired, no later bindings are checked this frame.
                    break;
                }
            }
        }
    }
}
