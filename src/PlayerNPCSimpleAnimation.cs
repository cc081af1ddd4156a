/*
 * Loops a serialized list of animations on the server, showing each for its playForTime seconds
 * and then wrapping to the first. NPCSimpleAnimation is one entry. PlayerNPCSimpleAnimation starts
 * the looping coroutine from NetworkStart, and only on the server with a non-empty list.
 */
using HawkNetworking;
using System.Collections;
using UnityEngine;

[System.Serializable]
public class NPCSimpleAnimation
{
    public NPCAnimation animation;
    /// <summary>
    /// Seconds this entry stays active, limited to 0.5–60 in the inspector.
    /// </summary>
    [Range(0.5f, 60.0f)] public float playForTime = 1.0f;
}

public class PlayerNPCSimpleAnimation : HawkNetworkSubBehaviour
{
    [SerializeField] NPCSimpleAnimation[] animationSequence;

    private PlayerNPCController controller;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if(networkObject.IsServer() && animationSequence != null && animationSequence.Length > 0)
        {
            controller = GetComponent<PlayerNPCController>();
            StartCoroutine(PlayAnimation());
        }
    }

    private IEnumerator PlayAnimation()
    {
        // Starts at -1 with playForTime 0, so the first check passes on the first frame and index
        // 0 plays.
        int currentIndex = -1;
        float time = Time.time;
        float playForTime = 0.0f;

        while (true)
        {
            // Checked once per frame, so each entry lasts at least its time, rounded up to the
            // next frame.
            yield return null;

            if(Time.time - time >= playForTime)
            {
                time = Time.time;

                currentIndex++;

                // Wraps around, e.g. with 3 entries the index runs 0, 1, 2, 0, …
                if (currentIndex >= animationSequence.Length)
                    currentIndex = 0;

                NPCSimpleAnimation simpleAnimation = animationSequence[currentIndex];
                playForTime = simpleAnimation.playForTime;

                controller.SetAnimation(simpleAnimation.animation, true);
            }
        }
    }
}
