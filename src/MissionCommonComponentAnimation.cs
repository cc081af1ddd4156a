/*
 * Plays an Animator state once a set of mission requirements are all met, and switches to a
 * separate completed state once the configured mission is finished. Start hashes the state name
 * and can subscribe to each requirement's variable-change callback. It can also run an immediate
 * check, and OnDestroy unsubscribes the same delegate. Changes flow from OnVariableChanged to
 * PlayState to PlayAnimation, which ends in the virtual OnAnimationPlay hook that subclasses
 * override, and IsAnimationPlaying lets callers poll progress.
 */
using UnityEngine;

#pragma warning disable 109
public class MissionCommonComponentAnimation : MonoBehaviour
{
    [SerializeField] [WorldMission(typeof(WorldMissionCommon))] private string missionGUIDStr;
    [SerializeField] private MissionCommonComponentRequirement[] requirements;
    [SerializeField] private Animator animator;
    [SerializeField] private string stateName;
    [SerializeField] private string completedStateName;
    [SerializeField] private bool bPlayOnAwake;
    [SerializeField] [Tooltip("Should check whether animation should play when a variable changes")] private bool bUseCallbackSystem = true;


    /// <summary>
    /// Kept so that the same delegate instance passed to SetupVariableChangeCallback can be handed
    /// to UnsetupVariableChangeCallback in OnDestroy.
    /// </summary>
    private WorldMissionCommon.OnMissionCommonVariableChanged variableChangedCallback;
    /// <summary>
    /// Cached hash of stateName, which IsAnimationPlaying compares against the current layer-0
    /// state.
    /// </summary>
    private int stateNameHash;

    private void Start()
    {
        stateNameHash = Animator.StringToHash(stateName);
        
        if (bUseCallbackSystem)
        {
            variableChangedCallback = OnVariableChanged;
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(variableChangedCallback);
            }
        }

        if (bPlayOnAwake)
        {
            if (HasMetRequirements())
            {
                // Reuses the change handler with its default arguments, so the completed-state
                // choice also applies at startup.
                OnVariableChanged();
            }
        }
    }

    private void OnDestroy()
    {
        if (bUseCallbackSystem)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(variableChangedCallback);
            }
        }
    }

    private void OnVariableChanged(WorldMissionCommon mission = null, string variableGUID = null, int variableValue = 0)
    {
        // Nothing plays if missionGUIDStr does not parse as a GUID, even when every requirement is
        // met.
        if (System.Guid.TryParse(missionGUIDStr, out System.Guid result))
        {
            // The completed state is used only when the mission is done and a completed state name
            // is set, and this path skips the requirement check; otherwise PlayState applies it.
            if (UnitySingleton<WorldMissionManager>.Instance.IsMissionCompleted(result) &&
                !string.IsNullOrEmpty(completedStateName))
            {
                PlayAnimation(completedStateName);
            }
            else
            {
                PlayState();
            }
        }
    }

    public void PlayState()
    {
        if (HasMetRequirements())
        {
            if (animator)
            {
                PlayAnimation(stateName);
            }
            else
            {
                // Without an Animator, PlayAnimation still ends in OnAnimationPlay(false), so
                // subclasses can react even with no animation.
                PlayAnimation(null);
            }
        }
    }

    private void PlayAnimation(string stateName)
    {
        if (animator)
        {
            int hash = Animator.StringToHash(stateName);

            // Returns early if layer 0 is already in the target state, so repeated variable
            // changes do not restart it.
            if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == hash)
            {
                return;
            }
            
            // Crossfades over 0.1 s on layer 0 from time 0, and Update(0) evaluates the Animator
            // at once so state queries in the same frame see the change.
            animator.CrossFadeInFixedTime(hash, 0.1f, 0, 0.0f, 0.2f);
            animator.Update(0);
            
            OnAnimationPlay(true);
        }
        else
        {
            OnAnimationPlay(false);
        }
    }

    protected virtual void OnAnimationPlay(bool bPlayingFromAnimator)
    {
    }

    /// <summary>
    /// An empty requirements array counts as met.
    /// </summary>
    private bool HasMetRequirements()
    {
        for (int i = 0; i < requirements.Length; i++)
        {
            if (!requirements[i].IsRequirementsMet())
            {
                return false;
            }
        }

        return true;
    }

    public virtual bool IsAnimationPlaying()
    {
        if (animator)
        {
            // A transition in progress on layer 0 counts as playing.
            if (animator.GetNextAnimatorClipInfoCount(0) > 0)
            {
                return true;
            }
            
            // Only stateName is tracked, not completedStateName; a normalizedTime of 0.5 returns
            // true, while 1.2 (past one full pass) returns false.
            if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash == stateNameHash)
            {
                float normalized = animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
                return normalized <= 1.0f;
            }
        }

        return false;
    }
}
