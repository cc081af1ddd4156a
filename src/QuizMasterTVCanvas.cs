/*
 * Plays a one-shot swipe sound at this object's position through FMOD's RuntimeManager each time
 * PlayScreenSwipeSound is called.
 */
using TMPro;
using UnityEngine;
using HawkNetworking;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class QuizMasterTVCanvas : MonoBehaviour
{
    [SerializeField]
    [FMODUnity.EventRef]
    string screenSwipeSound = "event:/Objects/Quiz/Objects_Quiz_QuestionScreenSwipe";

    public void PlayScreenSwipeSound()
    {
        FMODUnity.RuntimeManager.PlayOneShot(screenSwipeSound, base.transform.position);
    }
}
