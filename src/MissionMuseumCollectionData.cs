/*
 * Describes one museum collection: a list of required artifacts given as GUID strings, and what
 * happens when all of them are found. On Awake it finds the WorldMissionMuseum in its parents and
 * parses the GUIDs, and the count methods ask that mission which artifacts are found.
 * DoUnlockCheck, called with museum data, decides whether the collection is unlocked and runs the
 * Unlock coroutine. For a fresh unlock that coroutine plays a completion cutscene and sound, and
 * it then hands out local rewards and an achievement. The counter methods show, lock and unlock a
 * collected-out-of-total prompt for local players.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Assertions;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.Serialization;
using FMODUnity;

public class MissionMuseumCollectionData : MonoBehaviour
{
    private const float Delay = 1f;

    [SerializeField]
    [MuseumArtifact]
    private string[] requiredArtifacts;

    [SerializeField]
    private RewardData[] rewards;

    [SerializeField]
    [EventRef]
    private string completeSound;

    [SerializeField]
    private GameplayCounterPromptDisplayData counterDisplayData;

    [SerializeField]
    private MissionDialogScriptableObject completionDialog;

    /// <summary>
    /// Parsed form of requiredArtifacts, built once by Init; strings that do not parse as a Guid
    /// are left out.
    /// </summary>
    List<Guid> requiredArtifactsGUID;

    bool bUnlocked = false;

    WorldMissionMuseum museumMission;

    private void Awake()
    {
        museumMission = GetComponentInParent<WorldMissionMuseum>();
        if (!museumMission)
        {
            Debug.LogError(typeof(WorldMissionMuseum) + " not found in parent", gameObject);
        }

        Init();
    }

    private void Init()
    {
        // Already built: Init may run from both Awake and IsArtifactInCollection, and only the
        // first call parses.
        if (requiredArtifactsGUID != null)
        {
            return;
        }

        if (requiredArtifacts != null)
        {
            requiredArtifactsGUID = new List<Guid>(requiredArtifacts.Length);
            for (int i = 0; i < requiredArtifacts.Length; i++)
            {
                Guid guid;
                if (Guid.TryParse(requiredArtifacts[i], out guid))
                {
                    requiredArtifactsGUID.Add(guid);
                }
            }
        }
    }

    void OnEnable()
    {
        if (museumMission)
        {
            for (int i = 0; i < requiredArtifactsGUID.Count; i++)
            {
                museumMission.AddFoundChangedCallback(requiredArtifactsGUID[i], OnFoundChanged);
            }
        }

    }

    private void OnDisable()
    {
    }

    void OnFoundChanged(Guid guid, bool bFound, bool bPreviouslyCompleted)
    {
        if (bFound)
        {
        }
    }

    public void DoUnlockCheck(MissionMuseumData museumData, bool bAlreadyUnlocked)
    {
        // The artifact check is skipped only when the caller reports an earlier unlock and this
        // instance already holds bUnlocked; a null museumData also skips it and unlocks.
        if (!bAlreadyUnlocked || !bUnlocked)
        {
            //Found complete check if unlocked
            if (museumData != null)
            {
                for (int i = 0; i < requiredArtifactsGUID.Count; i++)
                {
                    if (!museumData.HasFound(requiredArtifactsGUID[i]))
                    {
                        return;
                    }
                }
            }
        }

        bUnlocked = true;

        // A fresh unlock (bAlreadyUnlocked false) waits Delay and plays the cutscene and sound; an
        // already-unlocked collection goes straight to rewards and the achievement.
        StartCoroutine(Unlock(!bAlreadyUnlocked, bAlreadyUnlocked));
    }

    IEnumerator Unlock(bool bUseDelay, bool bAlreadyUnlocked)
    {
        if(!bAlreadyUnlocked)
        {
            if(bUseDelay)
            {
                yield return new WaitForSeconds(Delay);
            }

            //Get first serverMuseumDeposit
            var serverMuseumDeposit = FindObjectOfType<ServerMuseumArtifactDeposit>();
            if (serverMuseumDeposit)
            {
                // Players within 100 units of the first deposit found take part in the cutscene.
                var controllersInRange = UnitySingleton<GameInstance>.Instance.GetPlayerControllersWithinRadius(serverMuseumDeposit.transform.position, 100, true);

                // Players are handled one at a time: the loop waits frame by frame until a
                // player's current cutscene ends, then starts this one for that player; a player
                // destroyed meanwhile is skipped.
                for (int i = 0; i < controllersInRange.Count; i++)
                {
                    //Cutscene Check
                    while (controllersInRange[i] && UnitySingleton<WorldMissionManager>.Instance.IsPlayingCutscene(controllersInRange[i]))
                    {
                        yield return null;
                    }

                    if (controllersInRange[i])
                    {
                        UnitySingleton<WorldMissionManager>.Instance.StartCutscene(this, controllersInRange[i], false, false);
                    }
                }

                if (completionDialog)
                {
                    // The dialog plays to the whole in-range list, and the cutscenes are stopped
                    // only after it finishes.
                    yield return completionDialog.PlayDialogLocally(controllersInRange);
                }

                for (int j = 0; j < controllersInRange.Count; j++)
                {
                    if (controllersInRange[j])
                    {
                        UnitySingleton<WorldMissionManager>.Instance.StopCutscene(this, controllersInRange[j]);
                    }
                }
            }

            if (!string.IsNullOrEmpty(completeSound))
            {
                RuntimeManager.PlayOneShot(completeSound);
            }
        }

        // Rewards and the achievement go to local players, whether or not they were in range of
        // the deposit.
        var localPlayerControllers = UnitySingleton<GameInstance>.Instance.GetLocalPlayerControllers();

        //Give out rewards
        if (rewards != null)
        {
            for (int i = 0; i < rewards.Length; i++)
            {
                // Null entries and rewards without IRewardLocal are skipped.
                if (rewards[i] && rewards[i] is IRewardLocal reward)
                {
                    for (int j = 0; j < localPlayerControllers.Count; j++)
                    {
                        reward.RewardLocal(localPlayerControllers[j]);
                    }
                }
            }
        }

        for (int i = 0; i < localPlayerControllers.Count; i++)
        {
            if (localPlayerControllers[i])
            {
                AchievementManager.Instance.UnlockAchievement(WobblyAchievement.COMPLETE_FIRST_MUSEUM_COLLECTION, localPlayerControllers[i]);
            }
        }
    }

    public void PromptCounter(PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        var playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            // Example: three required artifacts with two found give a prompt of 2 out of 3.
            var collectedCount = GetCollectedCount();
            var total = GetCount();

            playerControllerUnlocker.PromptCounter(counterDisplayData, collectedCount, total);
        }
    }

    public void LockCounter(object handle, PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }


        var playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            playerControllerUnlocker.LockPromptCounter(handle);
        }
    }

    public void UnlockCounter(object handle, PlayerController playerController)
    {
        if (!playerController || !playerController.IsLocal())
        {
            return;
        }

        var playerControllerUnlocker = playerController.GetPlayerControllerUnlocker();
        if (playerControllerUnlocker)
        {
            playerControllerUnlocker.UnlockPromptCounter(handle);
        }
    }

    public bool IsUnlocked()
    {
        return bUnlocked;
    }

    public int GetCollectedCount()
    {
        int collected = 0;

        // Asks the museum mission about each parsed GUID; this needs Awake to have found
        // museumMission.
        for (int i = 0; i < requiredArtifactsGUID.Count; i++)
        {
            if (museumMission.HasFound(requiredArtifactsGUID[i]))
            {
                collected++;
            }
        }

        return collected;
    }

    public int GetCount()
    {
        // Counts the serialized strings, so an entry that failed to parse still adds to the total,
        // while GetCollectedCount never counts it.
        return requiredArtifacts.Length;
    }

    public bool IsArtifactInCollection(Guid artifactGUID)
    {
        // Init makes sure the parsed list exists even when this is called before Awake.
        Init();
        return requiredArtifactsGUID.Contains(artifactGUID);
    }
}
