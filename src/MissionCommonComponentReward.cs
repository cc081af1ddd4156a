/*
 * Grants local rewards when sets of mission requirements are satisfied. The component forwards its
 * enable and disable to each MissionCommonComponentRewardData entry, and when the mission
 * completes it calls Check on each entry with the completed flag. Each entry also subscribes to
 * its requirements' variable changes and runs Check(false) on every change, so rewards can be
 * handed out both on variable changes and on mission completion.
 */
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

[Serializable]
public class MissionCommonComponentRewardData
{
    [SerializeField]
    private MissionCommonComponentRequirement[] requirements;

    [SerializeField]
    private RewardData[] rewards;

    [SerializeField]
    private bool bUnlockOnce = false;

    /// <summary>
    /// Set when requirements are seen as met, at enable or in Check; together with bUnlockOnce it
    /// only affects calls where bPreviousComplete is true.
    /// </summary>
    private bool bIsUnlockedTriggered;

    public void OnEnable()
    {
        // Requirements that already hold at enable mark the entry as triggered without handing out
        // rewards.
        if (IsRequirementsMet())
        {
            bIsUnlockedTriggered = true;
        }

        //  Setup variables
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].SetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    public void OnDisable()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                requirements[i].UnsetupVariableChangeCallback(OnVariableChanged);
            }
        }
    }

    void OnVariableChanged(WorldMissionCommon mission, string variableGUIDStr, int variableValue)
    {
        Check(false);
    }

    public void Check(bool bPreviousComplete)
    {
        // Returns early only when the entry was triggered before, bUnlockOnce is set and this is a
        // completion call; variable-change calls pass false and so are never blocked.
        if (bIsUnlockedTriggered && bUnlockOnce && bPreviousComplete)
        {
            return;
        }

        // A completion call rewards even when requirements fail. Example: with requirements unmet,
        // Check(true) still rewards each local player.
        if (IsRequirementsMet() || bPreviousComplete)
        {
            bIsUnlockedTriggered = true;

            //  Give out rewards
            if (rewards != null)
            {
                for (int i = 0; i < rewards.Length; i++)
                {
                    // Only rewards implementing IRewardLocal are handed out; a null entry fails
                    // this test and is skipped.
                    if (rewards[i] is IRewardLocal reward)
                    {
                        var playerControllers = UnitySingleton<GameInstance>.Instance.GetPlayerControllers();

                        foreach (var playerController in playerControllers)
                        {
                            // Null controllers are skipped, and only locally controlled players
                            // receive the reward.
                            if (playerController && playerController.IsLocal())
                            {
                                reward.RewardLocal(playerController);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// All requirements must pass; a null or empty array counts as met.
    /// </summary>
    bool IsRequirementsMet()
    {
        if (requirements != null)
        {
            for (int i = 0; i < requirements.Length; i++)
            {
                if (!requirements[i].IsRequirementsMet())
                {
                    return false;
                }
            }
        }

        return true;
    }
}

public class MissionCommonComponentReward : WorldMissionComponent
{
    [SerializeField]
    private MissionCommonComponentRewardData[] componentRewardDatas;

    protected override void OnEnable()
    {
        base.OnEnable();

        if (componentRewardDatas != null)
        {
            for (int i = 0; i < componentRewardDatas.Length; i++)
            {
                componentRewardDatas[i].OnEnable();
            }
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (componentRewardDatas != null)
        {
            for (int i = 0; i < componentRewardDatas.Length; i++)
            {
                componentRewardDatas[i].OnDisable();
            }
        }
    }

    protected override void OnMissionCompleted(WorldMission worldMission, bool bPreviousCompleted)
    {
        base.OnMissionCompleted(worldMission, bPreviousCompleted);

        if (componentRewardDatas != null)
        {
            for (int i = 0; i < componentRewardDatas.Length; i++)
            {
                componentRewardDatas[i].Check(bPreviousCompleted);
            }
        }
    }
}
