/*
 * Sets each listed arrow bouncing forever with LeanTween, easing half a second out from its
 * starting local position and back.
 */
using UnityEngine;

namespace Aoiti.Tutorials{
    public class TutorialArrowController : MonoBehaviour {
        public Transform[] arrowTransforms;
        [SerializeField] float Ybounce = 5, Xbounce;
        void Start() {
            foreach (var arrow in arrowTransforms) {
                // A zero or negative distance skips that axis, so with the defaults only the
                // vertical bounce runs.
                if (Ybounce > 0)
                    arrow.LeanMoveLocalY(arrow.localPosition.y + Ybounce, 0.5f).setEaseInCubic().setLoopPingPong();
                if (Xbounce > 0)
                    arrow.LeanMoveLocalX(arrow.localPosition.x + Xbounce, 0.5f).setEaseInCubic().setLoopPingPong();
            }
        }
    }
}
