/*
 * Forwards the three cut animation events from an animated object to the nearest
 * ConstructionRecycleMachineCuterBlade on that object or its parents, so events fired lower in the
 * hierarchy still reach the blade. The blade is looked up again on every event, and an event with
 * no blade found is ignored.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class ConstructionRecycleMachineCuterBlade_CutAnimationEventRedirector : MonoBehaviour
{
    public void AnimationEvent_CutCorrect()
    {
        ConstructionRecycleMachineCuterBlade foundBlade = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();
        
        if (foundBlade)
        {
            foundBlade.AnimationEvent_CutCorrect();
        }
    }
    public void AnimationEvent_CutWrong()
    {
        ConstructionRecycleMachineCuterBlade foundBlade = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();

        if (foundBlade)
        {
            foundBlade.AnimationEvent_CutWrong();
        }
    }

    public void AnimationEvent_CutFinished()
    {
        ConstructionRecycleMachineCuterBlade foundBlade = GetComponentInParent<ConstructionRecycleMachineCuterBlade>();

        if (foundBlade)
        {
            foundBlade.AnimationEvent_CutFinished();
        }
    }
}
