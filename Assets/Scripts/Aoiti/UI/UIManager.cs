/*
 * Central HUD controller held in a static main reference. Every frame it keeps the top-bar texts
 * in step with the local player. When GameManager reports a new turn it swaps the turn flags and
 * the end-turn button, and it refreshes the date after each turn cycle and after a save is loaded.
 * Static helpers build message windows and two-button windows from prefabs parented under main,
 * wiring each button to run its action and then destroy the window. It also holds the materials
 * and direction-to-sprite tables for map hints, plus mesh helpers for sprites and quads.
 */
using Aoiti.Animations;
using Aoiti.Factions;
using Aoiti.Industry;
using Aoiti.Maps;
using Aoiti.Parties;
using PrivaDex;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Aoiti.UI
{
    public class UIManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static window helpers instantiate under this instance, so it must be
        /// set before they are called.
        /// </summary>
        public static UIManager main;
        /// <summary>
        /// Found on this same GameObject in Awake and scaled by SetUIScale.
        /// </summary>
        public Canvas canvas;

        [Header("mouse over UI Resources")]
        public Material selectedRegimentMarkerMaterial;
        public Material selectedPartyMaterial;
        public Material selectedTownMarkerMaterial;
        public Material reachablePathMaterial;
        public Material lastReachablePathMaterial;
        public Material unreachablePathMaterial;
        public Material attackRangeMaterial;
        public Material attackRangeBlockedMaterial;
        public Material attackHintMaterial;
        public Material attackHalfHintMaterial;
        public Material attackBlockedHintMaterial;
        public Material balisticAttackHintMaterial;
        public Material moveHintMaterial;
        public Material moveBlockedHintMaterial;
        public Material moveUnknownHintMaterial;
        public Material moveNotEnoughVesselsHintMaterial;
        public Material lastDestinationHintMaterial;
        public Material lockHintMaterial;
        public Material unlockHintMaterial;
        public Material hoveredCellMaterial;
        public DirectionalSpriteMaterial ReachableMoveCurveHintSpriteMaterial;
        public DirectionalSpriteMaterial ReachableMoveCurveHintEndSpriteMaterial;
        public DirectionalSpriteMaterial UnreachableMoveCurveHintSpriteMaterial;
        public DirectionalSpriteMaterial UnreachableMoveCurveHintEndSpriteMaterial;
        public DirectionalSpriteMaterial TradeRouteCurveHintSpriteMaterial;
        public DirectionalSpriteMaterial TradeRouteCurveHintEndSpriteMaterial;

        [Header("Recruit info UI Resources")]
        public Material regimentHitPointsUIBaseMaterial;
        public Material regimentHitPointsUIMaterial;
        public Material regimentMovePointsUIBaseMaterial;
        public Material regimentMovePointsUIMaterial;

        [System.Serializable]
        public class DirectionalSpriteMaterial
        {
            public Material spriteMaterial;
            public List<TileRule> directionToSprite;

            /// <summary>
            /// Middle-piece lookup: returns the first rule connected toward both the previous and
            /// the next cell. It returns null when from equals to or when no rule matches.
            /// </summary>
            public Sprite GetSprite(Vector3Int from, Vector3Int pos, Vector3Int to)
            {
                if (from == to)
                {
                    return null;
                }
                foreach (var DtoS in directionToSprite)
                {
                    int matchCount = 0;
                    // The first pass counts connections pointing at from. The second pass, for to,
                    // runs only when at least one connection points at from.
                    if (DtoS.southwestConnected && pos.southwest() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.southeastConnected && pos.southeast() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.eastConnected && pos.east() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.northeastConnected && pos.northeast() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.northwestConnected && pos.northwest() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.westConnected && pos.west() == from)
                    {
                        matchCount += 1;
                    }
                    if (matchCount > 0)
                    {
                        if (DtoS.southwestConnected && pos.southwest() == to)
                        {
                            matchCount += 1;
                        }
                        if (DtoS.southeastConnected && pos.southeast() == to)
                        {
                            matchCount += 1;
                        }
                        if (DtoS.eastConnected && pos.east() == to)
                        {
                            matchCount += 1;
                        }
                        if (DtoS.northeastConnected && pos.northeast() == to)
                        {
                            matchCount += 1;
                        }
                        if (DtoS.northwestConnected && pos.northwest() == to)
                        {
                            matchCount += 1;
                        }
                        if (DtoS.westConnected && pos.west() == to)
                        {
                            matchCount += 1;
                        }
                        // A total of exactly two, such as one connection at from and one at to,
                        // selects the rule; the first such rule in list order wins.
                        if (matchCount == 2)
                        {
                            return DtoS.sprite;
                        }
                    }
                }
                return null;
            }
            /// <summary>
            /// End-piece lookup that counts only connections toward from. The rule's other
            /// connections are never checked, so the first rule with one connection at from is
            /// returned and list order decides between candidates.
            /// </summary>
            public Sprite GetSprite(Vector3Int from, Vector3Int pos)
            {
                foreach (var DtoS in directionToSprite)
                {
                    int matchCount = 0;
                    if (DtoS.southwestConnected && pos.southwest() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.southeastConnected && pos.southeast() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.eastConnected && pos.east() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.northeastConnected && pos.northeast() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.northwestConnected && pos.northwest() == from)
                    {
                        matchCount += 1;
                    }
                    if (DtoS.westConnected && pos.west() == from)
                    {
                        matchCount += 1;
                    }
                    if (matchCount == 1)
                    {
                        return DtoS.sprite;
                    }
                }
                return null;
            }

            /// <summary>
            /// Copies the sprite's geometry into a new mesh. The 2D vertices become 3D with z=0,
            /// the UVs go to channel 0, and the ushort triangle indices are widened to int for
            /// submesh 0.
            /// </summary>
            public static Mesh SpriteToMesh(Sprite sprite)
            {
                Mesh mesh = new Mesh();
                mesh.SetVertices(sprite.vertices.Select(i => (Vector3)i).ToList());
                mesh.SetUVs(0, sprite.uv.ToList());
                mesh.SetTriangles(sprite.triangles.Select(i => (int)i).ToArray(), 0);
                return mesh;
            }
            public static Mesh SpriteToMesh(Sprite sprite, Color color)
            {
                Mesh mesh = new Mesh();
                mesh.SetVertices(sprite.vertices.Select(i => (Vector3)i).ToList());
                mesh.SetUVs(0, sprite.uv.ToList());
                mesh.SetTriangles(sprite.triangles.Select(i => (int)i).ToArray(), 0);
                // One copy of the colour per vertex, so the whole mesh is tinted evenly.
                mesh.SetColors(sprite.vertices.Select(x => color).ToArray());
                return mesh;
            }
        }

        [Header ("Canvas UI Elements")]
        public Image LocalPlayerFlagImage;
        public Image ActivePlayerFlagImage;
        public TextMeshProUGUI DateText;
        public Button EndTurnButton;
        public SpriteAnimator EndTurnAnimator;
        public TextMeshProUGUI WealthText;
        public ToolTipUI WealthTooltip;
        public TextMeshProUGUI PartyCountText;
        public TextMeshProUGUI VesselCountText;
        public ResourceType VesselResourceType;
        public TextMeshProUGUI VagonCountText;
        public ResourceType VagonResourceType;

        [Header("Canvas Windows")]
        public LoadSceneWindow loadingScene;
        public ModalWindow modalWindow;
        public EndGameModalWindow EndGameSceneWindow;
        public UpgradeWindow upgradeWindow;
        public GameMenuWindow inGameMenu;

        [Header("Window Prefabs")]
        public GameObject MessageWindowPrefab;
        public GameObject ModalWindowPrefab;

        [Header("Event Prefabs")]
        public TextMeshPro FloatingPrefabText;
        public SpriteRenderer FloatingPrefabSprite;
        public TextMeshPro PersistentFloatingPrefabText;

        void Awake()
        {
            // A newer instance replaces the old one; Destroy(main) removes only the old UIManager
            // component, not its GameObject.
            if (main != null && main != this)
            {
                Destroy(main);
            }
            main = this;
            canvas = GetComponent<Canvas>();
            // Gives a canvas scale factor of about 1.33 (see SetUIScale).
            SetUIScale(2);
            // The string overload of SetDate matches this event's signature and only forwards to
            // the parameterless one.
            SaveNLoadTest.onLoadGameEnd += SetDate;
        }

        private void OnDestroy()
        {
            SaveNLoadTest.onLoadGameEnd -= SetDate;
            // Guarded because GameManager.main may already be gone when this component is
            // destroyed.
            if (GameManager.main != null)
            {
                GameManager.main.OnGameTurnBegin -= SetFlagUIImageAsLocalPlayerSprite;
                GameManager.main.OnGameTurnBegin -= SetFlagUIImageAsActivePlayerSprite;
                GameManager.main.OnGameTurnCycleComplete -= SetDate;
            }
        }

        // Start is called before the first frame update
        void Start()
        {
            // Start uses GameManager.main without a null check, so it must exist by then. SetDate
            // runs once right away so the date shows before the first turn cycle completes.
            GameManager.main.OnGameTurnBegin += SetFlagUIImageAsLocalPlayerSprite;
            GameManager.main.OnGameTurnBegin += SetFlagUIImageAsActivePlayerSprite;
            GameManager.main.OnGameTurnCycleComplete += SetDate;
            SetDate();
        }

        // Update is called once per frame
        void Update()
        {
            // Rebuilt every frame from the local player's current wealth.
            WealthText.text = (string)new SmartString($"{GameManager.main.localPlayer.wealth}", null, true);
            // The format +#;-#;+0 always shows a sign: 5 becomes +5, -3 stays -3 and 0 becomes +0.
            // Each entry's key is translated, and the entries are joined one per line.
            WealthTooltip.overrideText = (string)new SmartString($"changes last turn:\n{string.Join('\n', GameManager.main.localPlayer.wealthChangesLastturn.Select(x => $"{x.Key.ToString().SKTranslateFromString(null, true)}:{x.Value:+#;-#;+0}"))}", null, true);
            // Unity's object truth test skips texts that were left unassigned.
            if (PartyCountText)
            {
                // Counts the parties whose faction is the local player; the /5 is a fixed label.
                PartyCountText.text = $"{Party.allParties.Count(x => x.faction == GameManager.main.localPlayer)}/5";
            }
            if (VagonCountText)
            {
                // Shows the local player's warehouse amount for the resource type set in the
                // inspector.
                VagonCountText.text = $"{GameManager.main.localPlayer.warehouse[VagonResourceType]}";
            }
            if (VesselCountText)
            {
                VesselCountText.text = $"{GameManager.main.localPlayer.warehouse[VesselResourceType]}";
            }
        }

        public void LoadMainMenu()
        {
            // The game is unloaded and running tweens are cancelled before the async load of build
            // index 0.
            GameManager.main.UnloadGame();
            LeanTween.cancelAll();
            SceneManager.LoadSceneAsync(0);
        }

        /// <summary>
        /// Builds a message window under main from the prefab. The prefab's first button serves the
        /// first entry, and each later entry gets a clone of that button in the same parent. Each
        /// button runs its action, if there is one, and then destroys the window, in that order
        /// because listeners run in the order they were added. With an empty list, the first button
        /// keeps its prefab label and gets no listener here.
        /// </summary>
        public static GameObject MessageWindow(string message, Texture2D image, List<KeyValuePair<string, Action>> buttonNamesAndActions)
        {
            var newMW = Instantiate(main.MessageWindowPrefab,main.transform);
            newMW.GetComponentInChildren<TextMeshProUGUI>().text = message;
            newMW.GetComponentInChildren<RawImage>().texture = image;
            List<Button> buttons = new List<Button> { newMW.GetComponentInChildren<Button>() };
            for (int i = 0; i < buttonNamesAndActions.Count; i++)
            {
                // KVP is declared inside the loop, so each lambda captures its own pair rather
                // than the last one.
                var KVP = buttonNamesAndActions[i];
                if (i > 0)
                {
                    var backgroundButton = Instantiate(buttons[0].gameObject, buttons[0].transform.parent).GetComponent<Button>();
                    backgroundButton.GetComponentInChildren<TextMeshProUGUI>().text = KVP.Key;
                    if (KVP.Value != null)
                    {
                        backgroundButton.onClick.AddListener(() => KVP.Value());
                    }
                    backgroundButton.onClick.AddListener(() => Destroy(newMW));
                }
                else
                {
                    buttons[0].GetComponentInChildren<TextMeshProUGUI>().text = KVP.Key;
                    if (KVP.Value != null)
                    {
                        buttons[0].onClick.AddListener(() => KVP.Value());
                    }
                    buttons[0].onClick.AddListener(() => Destroy(newMW));
                }
            }
            newMW.SetActive(true);
            return newMW;
        }

        /// <summary>
        /// Same construction as MessageWindow, also instantiated from MessageWindowPrefab.
        /// </summary>
        public static GameObject ModalWindow(string message, Texture2D image, List<KeyValuePair<string, Action>> buttonNamesAndActions)
        {
            var newMW = Instantiate(main.MessageWindowPrefab,main.transform);
            newMW.GetComponentInChildren<TextMeshProUGUI>().text = message;
            newMW.GetComponentInChildren<RawImage>().texture = image;
            List<Button> buttons = new List<Button> { newMW.GetComponentInChildren<Button>() };
            for (int i = 0; i < buttonNamesAndActions.Count; i++)
            {
                var KVP = buttonNamesAndActions[i];
                if (i > 0)
                {
                    var backgroundButton = Instantiate(buttons[0].gameObject, buttons[0].transform.parent).GetComponent<Button>();
                    backgroundButton.GetComponentInChildren<TextMeshProUGUI>().text = KVP.Key;
                    if (KVP.Value != null)
                    {
                        backgroundButton.onClick.AddListener(() => KVP.Value());
                    }
                    backgroundButton.onClick.AddListener(() => Destroy(newMW));
                }
                else
                {
                    buttons[0].GetComponentInChildren<TextMeshProUGUI>().text = KVP.Key;
                    if (KVP.Value != null)
                    {
                        buttons[0].onClick.AddListener(() => KVP.Value());
                    }
                    buttons[0].onClick.AddListener(() => Destroy(newMW));
                }
            }
            newMW.SetActive(true);
            return newMW;
        }

        /// <summary>
        /// Builds a two-button window from ModalWindowPrefab. Buttons are taken in
        /// GetComponentsInChildren hierarchy order: the first gets the left text and action, the
        /// second gets the right ones, so the prefab needs at least two buttons in that order.
        /// Either action may be null, and each button still closes the window.
        /// </summary>
        public static GameObject ModalWindow(string message, string rightButtonText, Action rightButtonAction, string leftButtonText, Action leftButtonAction)
        {
            var newMW = Instantiate(main.ModalWindowPrefab,main.transform);
            // The first text found in the hierarchy receives the message, so the prefab's message
            // text has to come before the button labels.
            newMW.GetComponentInChildren<TextMeshProUGUI>().text = message;
            var buttons = newMW.GetComponentsInChildren<Button>();
            buttons[0].GetComponentInChildren<TextMeshProUGUI>().text = leftButtonText;
            if (leftButtonAction != null)
            {
                buttons[0].onClick.AddListener(() => leftButtonAction());
            }
            buttons[0].onClick.AddListener(() => Destroy(newMW));
            buttons[1].GetComponentInChildren<TextMeshProUGUI>().text = rightButtonText;
            if (rightButtonAction != null)
            {
                buttons[1].onClick.AddListener(() => rightButtonAction());
            }
            buttons[1].onClick.AddListener(() => Destroy(newMW));
            newMW.SetActive(true);
            return newMW;
        }

        public void SetDate()
        {
            // Shows GameManager's date in its smart-string form.
            DateText.text = GameManager.main.date.ToSmartString();
        }

        private void SetDate(string loadfile)
        {
            SetDate();
        }

        public void SetFlagUIImageAsLocalPlayerSprite()
        {
            LocalPlayerFlagImage.sprite = GameManager.main.localPlayer.diplomacyFlagSprite;
        }

        public void SetFlagUIImageAsActivePlayerSprite()
        {
            // On the local player's turn the active-player flag's parent panel is hidden, End Turn
            // is enabled and its animator switches to "ready". Otherwise the panel is shown and
            // End Turn is disabled. The flag sprite is assigned in both cases.
            if (GameManager.main.activePlayer == GameManager.main.localPlayer)
            {
                ActivePlayerFlagImage.transform.parent.gameObject.SetActive(false);
                EndTurnButton.interactable = true;
                EndTurnAnimator.SwitchAnim("ready");
            }
            else
            {
                ActivePlayerFlagImage.transform.parent.gameObject.SetActive(true);
                EndTurnButton.interactable = false;
            }
            ActivePlayerFlagImage.sprite = GameManager.main.activePlayer.diplomacyFlagSprite;
        }

        /// <summary>
        /// Builds a four-vertex quad facing -Z. With the defaults it spans x from -0.5 to 0.5 and y
        /// from -0.25 to 0.75, because Yoffset lifts it by 0.25.
        /// </summary>
        public static Mesh GenerateQuad(float width = 1.0f,float height = 1.0f, float Yoffset = .25f, float Xoffset = 0)
        {
            Mesh m = new Mesh();
            // Vertex order is bottom-left, bottom-right, top-left, top-right; the uv array below
            // follows the same order.
            m.vertices = new Vector3[] {
                                         new Vector3(-width/2 + Xoffset,-height/2 + Yoffset,0),
                                         new Vector3(width/2 + Xoffset,-height/2 + Yoffset,0),
                                         new Vector3(-width/2 + Xoffset, height/2 + Yoffset,0),
                                         new Vector3(width/2 + Xoffset, height/2 + Yoffset,0)
                                       };
            // Both triangles wind clockwise as seen from -Z, which Unity treats as the front face,
            // matching the normals.
            m.triangles = new int[] { 0, 2, 1, 2, 3, 1 };
            m.normals = new Vector3[] {
                                        -Vector3.forward,
                                        -Vector3.forward,
                                        -Vector3.forward,
                                        -Vector3.forward
                                      };
            m.uv = new Vector2[] {
                                   new Vector2 (0, 0),
                                   new Vector2 (1, 0),
                                   new Vector2(0, 1),
                                   new Vector2 (1, 1)
                                 };
            return m;
        }

        public void SetUIScale(float zoom)
        {
            if (canvas != null)
            {
                // The scale factor is zoom times two thirds: zoom 1.5 gives 1, and zoom 2 gives
                // about 1.33. Nothing changes when no Canvas was found on this object.
                canvas.scaleFactor = zoom * 0.666667f;
            }
        }
    }
}
