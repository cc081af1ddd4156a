/*
 * Routes per-player UI requests to the PlayerBasedUI assigned to the PlayerController: job info
 * sheets, prompts and the gameplay counter. Job sheets are created through Addressables, and only
 * one is tracked at a time: showing a new one first hides the previous one, and each instance is
 * released once its hide completes. Subscriptions made in NetworkStart keep the UI reference
 * current and hide the sheet when the local player respawns. The counter methods look up the
 * canvas chain on every call and do nothing when any link is missing.
 */
using HawkNetworking;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class PlayerControllerUI : HawkNetworkSubBehaviour
{
    PlayerController playerController;
    PlayerBasedUI playerBasedUI;
    /// <summary>
    /// The one job sheet currently tracked; cleared in HideJobInfo.
    /// </summary>
    UIJobInfoElement activeJobInfoElement;

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerController = GetComponent<PlayerController>();
        // The UI may already be assigned before the subscription below, so it is taken now and
        // later assignments arrive through the event.
        if(playerController.GetPlayerBasedUI())
        {
            OnPlayerBakedUIAssigned(playerController.GetPlayerBasedUI());
        }
        playerController.onPlayerBasedUIAssigned += OnPlayerBakedUIAssigned;
        playerController.onPlayerSpawned += OnPlayerSpawned;
    }

    void OnPlayerBakedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
    }

    public void ShowJobInfo(JobDispensorBehaviour jobDispensorBehaviour, AssetReference prefab, Action<PlayerController> acceptJobAction, Action<PlayerController> declineJobAction)
    {
        if (playerBasedUI)
        {
            UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas)
            {
                UIJobInfo uiJobInfo = jobCanvas.GetUIJobInfo();
                if (uiJobInfo)
                {
                    uiJobInfo.CreateAddressable(prefab, (x) =>
                    {
                        // Hides any earlier sheet before tracking the new instance, so only one
                        // sheet is tracked at a time.
                        HideJobInfo();
                        activeJobInfoElement = x as UIJobInfoElement;
                        if (activeJobInfoElement != null)
                        {
                            // A local copy, so the release handler keeps its own element even
                            // after the field points to a later sheet.
                            UIJobInfoElement element = activeJobInfoElement;
                            //Release the instance once it has been fully hidden
                            activeJobInfoElement.onHide += () =>
                            {
                                Addressables.ReleaseInstance(element.gameObject);
                            };

                            activeJobInfoElement.Show(jobDispensorBehaviour, acceptJobAction, declineJobAction);
                        }
                        else
                        {
                            // An instance of the wrong type is logged and released right away
                            // rather than tracked.
                            Debug.LogError("This " + x.gameObject.name + " isn't of type " + typeof(UIJobInfoElement));
                            Addressables.ReleaseInstance(x.gameObject);
                        }
                    });
                }
            }
        }
    }

    /// <summary>
    /// Respawning the local player closes any open job sheet.
    /// </summary>
    void OnPlayerSpawned(PlayerController controller, PlayerCharacter character)
    {
        if (controller && controller.IsLocal())
        {
            HideJobInfo();
        }
    }
    public void HideJobInfo()
    {
        if(activeJobInfoElement)
        {
            activeJobInfoElement.Hide();
            // Destruction is scheduled 5 seconds later rather than at once, and the field is
            // cleared immediately so a new sheet can be tracked.
            Destroy(activeJobInfoElement.gameObject, 5.0f);
            activeJobInfoElement = null;
        }
        if (playerBasedUI)
        {
            UIPlayerBasedJobCanvas jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas)
            {
                jobCanvas.HideJobInfoUI();
            }
        }
    }

    /// <summary>
    /// Does nothing if the UI or its prompt canvas is missing.
    /// </summary>
    public void Prompt(string title, string description, params PromptButtonAction[] actions)
    {
        if(playerBasedUI)
        {
            UIPlayerBasedPromptCanvas prompt = playerBasedUI.GetUIPromptCanvas();
            if(prompt)
            {
                prompt.ShowPrompt(title, description, actions);
            }
        }
    }
    /// <summary>
    /// outof defaults to -1 and is passed through unchanged; this uses the controller's current UI
    /// rather than the cached field.
    /// </summary>
    public void PromptCounter(GameplayCounterPromptDisplayData displayData, int current, int outof = -1)
    {
        if(playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();
            if(playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if(gameplayCanvas)
                {
                    var gameplayGenericCanvas = gameplayCanvas.GetGenericCanvas();
                    if(gameplayGenericCanvas)
                    {
                        gameplayGenericCanvas.PromptCounter(displayData, current, outof);
                    }
                }
            }
        }
    }
    /// <summary>
    /// False when any link in the chain from controller to counter is missing.
    /// </summary>
    public bool IsPromptCounterShowing()
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (gameplayCanvas)
                {
                    var gameplayGenericCanvas = gameplayCanvas.GetGenericCanvas();
                    if (gameplayGenericCanvas)
                    {
                        var counter = gameplayGenericCanvas.GetCounter();
                        if (counter)
                        {
                            return counter.IsShowing();
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// The handle is passed to the counter's Lock; UnlockPromptCounter passes the same kind of
    /// handle to Unlock.
    /// </summary>
    public void LockPromptCounter(object handle)
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (gameplayCanvas)
                {
                    var gameplayGenericCanvas = gameplayCanvas.GetGenericCanvas();
                    if (gameplayGenericCanvas)
                    {
                        var counter = gameplayGenericCanvas.GetCounter();
                        if (counter)
                        {
                            counter.Lock(handle);
                        }
                    }
                }
            }
        }
    }
    public void UnlockPromptCounter(object handle)
    {
        if (playerController)
        {
            var playerBasedUI = playerController.GetPlayerBasedUI();
            if (playerBasedUI)
            {
                var gameplayCanvas = playerBasedUI.GetUIGameplayCanvas();
                if (gameplayCanvas)
                {
                    var gameplayGenericCanvas = gameplayCanvas.GetGenericCanvas();
                    if (gameplayGenericCanvas)
                    {
                        var counter = gameplayGenericCanvas.GetCounter();
                        if (counter)
                        {
                            counter.Unlock(handle);
                        }
                    }
                }
            }
        }
    }

    public PlayerBasedUI GetPlayerBasedUI()
    {
        return playerBasedUI;
    }

    /// <summary>
    /// Relies on Unity's implicit bool conversion: true when GetActiveJobInfo returns a live
    /// element.
    /// </summary>
    public bool IsShowingJobSheet()
    {
        return GetActiveJobInfo();
    }
    /// <summary>
    /// Prefers the sheet tracked here and otherwise falls back to the job canvas's own active
    /// sheet.
    /// </summary>
    public UIJobInfoElement GetActiveJobInfo()
    {
        if (activeJobInfoElement)
            return activeJobInfoElement;

        if (playerBasedUI)
        {
            var jobCanvas = playerBasedUI.GetUIJobCanvas();
            if (jobCanvas)
            {
                if (jobCanvas.GetUIJobInfo())
                {
                    return jobCanvas.GetUIJobInfo().GetActiveJobInfo();
                }
            }
        }
        return null;
    }
}
