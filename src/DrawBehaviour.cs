/*
 * Re-enables weapon IK on the animator's third-person controller when this animation state exits.
 */
using TallaFen.TS.Player;
using UnityEngine;

public class DrawBehaviour : StateMachineBehaviour
{
    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        animator.GetComponent<PlayerThirdPersonController>().EnableWeaponIK(true);
    }
}
