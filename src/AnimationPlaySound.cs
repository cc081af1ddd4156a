/*
 * Plays a one-shot FMOD event, chosen by path, at this object's position.
 */
using UnityEngine;

public class AnimationPlaySound : MonoBehaviour
{
    public void PlaySound(string path)
    {
        FMODUnity.RuntimeManager.PlayOneShot(path, transform.position);
    }
}
