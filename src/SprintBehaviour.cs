/*
 * Turns weapon IK off on the animator's third-person controller when the sprint state starts, and
 * back on when it exits.
 */
using TallaFen.TS.Player;
using UnityEngine;

public class SprintBehaviour : StateMachineBehaviour
{
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.GetComponent<PlayerThirdPersonController>().EnableWeaponIK(false);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.GetComponent<PlayerThirdPersonController>().EnableWeaponIK(true);
    }
}
