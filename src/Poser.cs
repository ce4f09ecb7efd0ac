using UnityEngine;

/// <summary>
/// Runs Update in the editor. Ticking pose acts as a one-shot button that resets itself after one
/// use.
/// </summary>
[ExecuteInEditMode]
public class Poser : MonoBehaviour
{
    public Animation animationComponent;
    public AnimationClip clip;
    public float poseTime;
    public bool pose;

    private void Update()
    {
        if (pose)
        {
            Pose();
            pose = false;
        }
    }

    // Sets the current animation to the specified clip and time
    private void Pose()
    {
        // Remember the old clip
        AnimationClip oldClip = animationComponent.clip;

        // Pose the specified clip
        animationComponent.clip = clip;
        // The clip must already be a state on the Animation component, because the indexer looks
        // it up by clip.name.
        animationComponent[clip.name].time = poseTime;
        animationComponent.Play();
        // Sample applies the pose at poseTime. Stop keeps it from advancing, and the previous clip
        // is then restored.
        animationComponent.Sample();
        animationComponent.Stop();

        // Restore the old clip
        animationComponent.clip = oldClip;
    }
}
