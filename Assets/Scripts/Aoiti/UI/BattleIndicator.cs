/*
 * Shows a battle-preview panel (attack and defense strength, damage numbers, attack-type icon)
 * that stays visible only while ShowBattleIndicator is called every frame. Each call sets
 * KeepShowing, and LateUpdate clears it or hides the object if no call came that frame. While
 * hidden, identical arguments must keep arriving for DelayTime seconds before the panel appears.
 * Any change in arguments restarts that wait, but updates a visible panel at once.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Aoiti.UI
{
    using Maps;
    public class BattleIndicator : MonoBehaviour
    {
        [SerializeField] protected TMP_Text attackStrengthText;
        [SerializeField] protected TMP_Text defenderStrengthText;
        [SerializeField] protected TMP_Text attackerDamageChangeText;
        [SerializeField] protected TMP_Text defenderDamageChangeText;
        [SerializeField] private Transform attackerPanel;
        [SerializeField] private Transform defenderPanel;
        [SerializeField] private Transform attackerArt;
        [SerializeField] private Transform defenderArt;
        [SerializeField] private SpriteRenderer attackTypeIndicatorSpriteRenderer;
        [SerializeField] private Sprite MeleeOnlyTypeSprite;
        [SerializeField] private Sprite RangeOnlyTypeSprite;
        [SerializeField] private Sprite BothRangedAndMeleeTypeSprite;
        [SerializeField] private float DelayTime = 0.4f;


        /// <summary>
        /// Set in Awake, so ShowBattleIndicator only works after this component has awoken, and
        /// drives whichever instance awoke last.
        /// </summary>
        protected static BattleIndicator main;
        protected bool KeepShowing;
        public bool InCanvas;
        public bool followTile;
        public bool followUnits;
        /// <summary>
        /// Seconds that the current arguments have been requested while the panel was hidden.
        /// </summary>
        private float _delay;
        /// <summary>
        /// Arguments of the previous call, compared field by field to detect a new battle preview.
        /// </summary>
        private (bool attackerIsRanged, bool attackerIsMelee, Vector3Int attackerPos, Vector3Int defenderPos, int totalAttackStrength, int totalDefenseStrength, int attackerDamage, int defenderDamage) _lastArgs;

        void Awake()
        {
            main = this;
            gameObject.SetActive(false);
        }

        public static void ShowBattleIndicator((bool attackerIsRanged, bool attackerIsMelee, Vector3Int attackerPos, Vector3Int defenderPos, int totalAttackStrength, int totalDefenseStrength, int attackerDamage, int defenderDamage) args)
        {
            main.KeepShowing = true;

            var a = args;
            var b = main._lastArgs;
            // On any change, a visible panel gets _delay = DelayTime so it stays up, while a
            // hidden one restarts its wait from 0.
            if (a.attackerIsRanged != b.attackerIsRanged || 
                a.attackerIsMelee != b.attackerIsMelee ||
                a.attackerPos != b.attackerPos || 
                a.defenderPos != b.defenderPos ||
                a.totalAttackStrength != b.totalAttackStrength ||
                a.totalDefenseStrength != b.totalDefenseStrength ||
                a.attackerDamage != b.attackerDamage ||
                a.defenderDamage != b.defenderDamage)
            {
                main._delay = main.gameObject.activeSelf ? main.DelayTime : 0;
            }

            if (!main.gameObject.activeSelf)
            {
                // With DelayTime 0.4 at 60 frames per second, about 24 consecutive calls with
                // unchanged arguments are needed before the panel appears.
                main._delay += Time.deltaTime;
                if (main._delay < main.DelayTime)
                {
                    main._lastArgs = args;
                    return;
                }
            }
                
            main._lastArgs = args;

            if (main.followTile)
            {
                // In a canvas the cell is converted to screen coordinates; otherwise the world
                // position is used directly.
                var pos = main.InCanvas ? (Vector3)CameraController.mainCamera.WorldToScreenPoint(Map.main.CellToWorld(args.attackerPos)) : Map.main.CellToWorld(args.attackerPos);
                main.transform.position = pos;
            }
            else if (main.followUnits)
            {
                var pos1 = main.InCanvas ? (Vector3)CameraController.mainCamera.WorldToScreenPoint(Map.main.CellToWorld(args.attackerPos)) : Map.main.CellToWorld(args.attackerPos);
                var pos2 = main.InCanvas ? (Vector3)CameraController.mainCamera.WorldToScreenPoint(Map.main.CellToWorld(args.defenderPos)) : Map.main.CellToWorld(args.defenderPos);
                // Points from attacker toward defender along x, so each panel sits one unit beyond
                // the opposite unit.
                var alignment = pos1.x < pos2.x ? Vector3.right : Vector3.left;
                main.attackerPanel.position = pos2 + alignment;
                main.defenderPanel.position = pos1 - alignment;

                // 1 when the attacker is left of the defender, -1 otherwise; it forces the sign of
                // each art's x offset and x scale so the two sides mirror each other.
                var mod = pos1.x < pos2.x ? 1 : -1;

                main.defenderArt.localPosition = new Vector3(mod * -Mathf.Abs(main.defenderArt.localPosition.x), main.defenderArt.localPosition.y, main.defenderArt.localPosition.z);
                main.defenderArt.localScale = new Vector3(mod * Mathf.Abs(main.defenderArt.localScale.x), main.defenderArt.localScale.y, main.defenderArt.localScale.z);
                main.attackerArt.localPosition = new Vector3(mod * Mathf.Abs(main.attackerArt.localPosition.x), main.attackerArt.localPosition.y, main.attackerArt.localPosition.z);
                main.attackerArt.localScale = new Vector3(mod * -Mathf.Abs(main.attackerArt.localScale.x), main.attackerArt.localScale.y, main.attackerArt.localScale.z);
            }


            // If neither flag is set, the sprite keeps whatever was shown before.
            if (args.attackerIsRanged && args.attackerIsMelee)
            {
                main.attackTypeIndicatorSpriteRenderer.sprite = main.BothRangedAndMeleeTypeSprite;
            }
            else if (args.attackerIsRanged)
            {
                main.attackTypeIndicatorSpriteRenderer.sprite = main.RangeOnlyTypeSprite;
            }
            else if (args.attackerIsMelee)
            {
                main.attackTypeIndicatorSpriteRenderer.sprite = main.MeleeOnlyTypeSprite;
            }

            main.attackerDamageChangeText.text = args.attackerDamage.ToString();
            main.defenderDamageChangeText.text = args.defenderDamage.ToString();
            main.attackStrengthText.text = args.totalAttackStrength.ToString();
            main.defenderStrengthText.text = args.totalDefenseStrength.ToString();
            main.gameObject.SetActive(true);
        }

        private void LateUpdate()
        {
            if (KeepShowing)
            {
                // Showing survives this frame; the next frame needs another call.
                KeepShowing = false;
            }
            else
            {
                // Clearing _delay makes the next appearance wait the full DelayTime again.
                _delay = 0;
                gameObject.SetActive(false);
            }
        }
    }
}
