/*
 * Tracks which hands and which players currently hold an object, and raises events as grabs start
 * and end. handJoints keeps every holding hand in grab order, and charactersGrabbing counts hands
 * per player. OnPlayerArmGrab and OnPlayerArmRelease update both, and fire onFirstGrab and
 * onLastRelease when the hand list goes from empty to one entry and back to empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 
/// Allows us to know WHEN and WHO grabbed an object.
/// 
/// 
/// </summary>
[DisallowMultipleComponent]
public class GrabStat : MonoBehaviour, IGrabInteract
{
    private readonly List<RagdollHandJoint> handJoints = new();
    /// <summary>
    /// With one player holding in both hands, handJoints has two entries and this has one, so
    /// GetPlayersGrabbingCount returns 1 and GetHandJointsGrabbingCount returns 2.
    /// </summary>
    private readonly Dictionary<PlayerCharacter, int> charactersGrabbing = new();
    
    private bool bIsGrabbable = true;

    public Action<PlayerCharacter, RagdollHandJoint> onFirstGrab;
    public Action<PlayerCharacter, RagdollHandJoint> onLastRelease;
    
    public Action<PlayerCharacter, RagdollHandJoint> onGrab; //Called regardless of context
    public Action<PlayerCharacter, RagdollHandJoint> onRelease; //Called regardless of context
    
    public void ForceUngrabAll()
    {
        // Walks from the end so the loop stays valid if ForceUngrab leads back to
        // OnPlayerArmRelease and removes the hand from this list.
        for (int i = handJoints.Count - 1; i >= 0; i--)
        {
            RagdollHandJoint handJoint = handJoints[i];

            if (handJoint)
            {
                handJoint.ForceUngrab();
            }
        }
    }

    protected virtual void OnFirstGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onFirstGrab?.Invoke(character, handJoint);
    }

    protected virtual void OnLastRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onLastRelease?.Invoke(character, handJoint);
    }

    public void SetIsGrabbable(bool bIsGrabbable)
    {
        this.bIsGrabbable = bIsGrabbable;
        
        // Turning grabbing off also drops every hand holding the object now; turning it on leaves
        // current holders alone.
        if (!bIsGrabbable)
        {
            for (int i = handJoints.Count - 1; i >= 0; i--)
            {
                RagdollHandJoint handJoint = handJoints[i];

                if (handJoint)
                {
                    handJoint.ForceUngrab();
                }
            }
        }
    }

    public bool IsGrabable()
    {
        return bIsGrabbable;
    }
    
    public bool IsPlayersGrabbing()
    {
        // Destroyed hand joints compare equal to null in Unity and are pruned here before
        // counting.
        handJoints.RemoveAll(x => !x);

        return handJoints.Count != 0;
    }

    public int GetPlayersGrabbingCount()
    {
        return charactersGrabbing.Count;
    }

    public int GetHandJointsGrabbingCount()
    {
        return handJoints.Count;
    }

    public PlayerCharacter GetLastGrabber()
    {
        handJoints.RemoveAll(x => !x);

        // The last entry is the most recently added hand, so this is the player who grabbed latest
        // among those still holding.
        return handJoints.Count > 0 ? handJoints[^1].GetPlayerCharacter() : null;
    }

    public PlayerCharacter GetFirstGrabber()
    {
        handJoints.RemoveAll(x => !x);
        
        return handJoints.Count > 0 ? handJoints[0].GetPlayerCharacter() : null;
    }

    public virtual void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        // onGrab fires before the hand is added, so a listener still sees the previous hand count.
        onGrab?.Invoke(character,handJoint);

	    handJoints.Add(handJoint);
        
        if (charactersGrabbing.TryGetValue(character, out int count))
        {
            charactersGrabbing[character]++;
        }
        else
        {
            charactersGrabbing.Add(character,1);
        }
        
        if (handJoints.Count == 1)
        {
            OnFirstGrab(character, handJoint);
        }
    }

    public virtual void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        onRelease?.Invoke(character,handJoint);
        
        handJoints.Remove(handJoint);
        
        if (charactersGrabbing.TryGetValue(character, out int count))
        {
            // Decrements in place and removes the player once no hands remain, so the dictionary
            // never keeps a zero count.
            count = --charactersGrabbing[character];

            if (count <= 0)
            {
                charactersGrabbing.Remove(character);
            }
        }
        
        if (handJoints.Count == 0)
        {
            OnLastRelease(character, handJoint);
        }
    }

    public List<RagdollHandJoint> GetGrabbingHands()
    {
        // Returns the live list, so a caller that changes it changes this component's state.
        return handJoints;
    }
}
