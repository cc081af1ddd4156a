/*
 * Passes beam hit changes from PuzzleBeam to an inspector UnityEvent<bool>: true when the beam
 * starts ending here, false when it leaves.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable]
public class PuzzleBeamHitChanged : UnityEvent<bool>
{

};

[DisallowMultipleComponent]
public class PuzzleBeamEnd : MonoBehaviour
{
    [SerializeField]
    public PuzzleBeamHitChanged onBeamHitChanged;

    public void OnBeamHitChanged(bool bHit)
    {
        if(onBeamHitChanged != null)
        {
            onBeamHitChanged.Invoke(bHit);
        }
    }
};
