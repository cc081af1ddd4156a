/*
 * Plays a one-shot movement sound at the fish's position whenever its animation fires
 * AnimationEvent_PlaySound; an empty path plays nothing.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

public class LabFish : MonoBehaviour
{
    [SerializeField, FMODUnity.EventRef]
    private string sound = "event:/Objects/MountainBase/ScienceLab/Objects_ScienceLab_Fish_Large_Movement";

    private void AnimationEvent_PlaySound()
    {
        if (!string.IsNullOrEmpty(sound))
        {
            RuntimeManager.PlayOneShot(sound, transform.position);
        }
    }
}
