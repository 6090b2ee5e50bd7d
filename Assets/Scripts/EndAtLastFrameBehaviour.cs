using UnityEngine;

public class EndAtLastFrameBehaviour : StateMachineBehaviour
{
    private Aoiti.Animations.RecruitAnimatorController animController;

    // OnStateEnter is called when a transition starts and the state machine starts to evaluate this state
    override public void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animController = animator.GetComponent<Aoiti.Animations.RecruitAnimatorController>();
    }
    
}
