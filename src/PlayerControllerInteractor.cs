/*
 * Handles the owning player's per-frame gameplay buttons and the enter and exit interaction with
 * nearby IActionEnterExitInteract objects. Awake caches Rewired action ids and subscribes to the
 * controller, the input manager and the death and destroy callbacks; Update does nothing until
 * both the network object and the Rewired player are known. Every UpdateInterval seconds
 * InteractorUpdate scans a sphere around the player for the best available interactable and shows
 * or hides a prompt, while UpdateActions turns each interact press into an enter or exit request.
 * A request stays pending until OnEnteredAction, OnExitedAction or OnFailedActionRequest clears
 * it, or until RequestEnterExitTimeout passes.
 */
using HawkNetworking;
using Rewired;
using System.Collections.Generic;
using UnityEngine;

[DisallowMultipleComponent]
public class PlayerControllerInteractor : MonoBehaviour
{
    /// <summary>
    /// Static, so every interactor shares it. When false, InteractorUpdate still scans, but only
    /// hides the prompt.
    /// </summary>
    public static bool PlayerInteractVisible = true;

    public delegate void ControllerActionEnterExitCallback(PlayerController playerController, IActionEnterExitInteract actionEnterExit);

    /// <summary>
    /// Invoked from OnEnteredAction and OnExitedAction with this interactor's PlayerController and
    /// the action involved.
    /// </summary>
    public ControllerActionEnterExitCallback onEnteredAction;
    public ControllerActionEnterExitCallback onExitedAction;

    /// <summary>
    /// Radius of the overlap sphere, in world units, around the player transform.
    /// </summary>
    const float ActionSphereColliderRadius = 1;
    /// <summary>
    /// Seconds between scans; at 0.1, scans run at most about ten times a second whatever the frame
    /// rate.
    /// </summary>
    const float UpdateInterval = .1f;

    /// <summary>
    /// Seconds a pending request may wait for a response before UpdateActions drops it and clears
    /// the entered action.
    /// </summary>
    const float RequestEnterExitTimeout = 2.0f;

    /// <summary>
    /// Resolved to the interact action id, and also passed to the prompt as the key to display.
    /// </summary>
    const string ActionEnterExitInteractKey = "ActionEnterExitInteract";
    /// <summary>
    /// Resolved to the emote wheel action id, and also looked up in the input hint to decide
    /// whether the wheel may show.
    /// </summary>
    const string EmoteWheelKey = "EmoteWheel";

    float currentTime;

    PlayerController playerController;
    PlayerControllerInputManager playerControllerInputManager;
    PlayerControllerInputHint playerControllerInputHint;
    Player player;

    bool bRequestEnterExit;
    float requestEnterExitTime;

    IActionEnterExitInteract nearbyAction;
    IActionEnterExitInteract enteredAction;

    LayerMask interactionMask;
    bool bInteratorInputEnabled = true;

    /// <summary>
    /// Fixed buffer for OverlapSphereNonAlloc; with 100 slots, colliders past the hundredth in one
    /// query are not seen.
    /// </summary>
    Collider[] sphereOverlapNonAlloc = new Collider[100];

    /// <summary>
    /// While any lock handle exists, SetInteratorInputEnabled ignores calls, freezing the current
    /// enabled state.
    /// </summary>
    List<object> inputLockHandles = new List<object>();

    int rewired_actionPauseMenu_id;
    int rewired_devMenu_id;
    int rewired_devMenuCombo_0_id;
    int rewired_devMenuCombo_1_id;
    int rewired_freeCameraSelect_id;
    int rewired_actionEnterExitInteract_id;
    int rewired_map_id;
    int rewired_EmoteWheel_id;

    /// <summary>
    /// Reused list that GetComponentsInParent fills for each collider, so no new list is made per
    /// collider.
    /// </summary>
    List<IActionEnterExitInteract> interactCache = new List<IActionEnterExitInteract>();

    protected HawkNetworkObject networkObject;

    protected PlayerBasedUI playerBasedUI;


    protected virtual void Awake()
    {
        // The inverted mask makes the overlap query hit every layer except these four.
        interactionMask = ~LayerMask.GetMask(new string[] { "Audio", "Ragdoll", "OnlyRagdoll", "Tunnel" });

        playerController = GetComponent<PlayerController>();
        if (playerController)
        {
            playerController.networkStart.AddCallback(NetworkStart);
            playerController.onPlayerBasedUIAssigned += OnPlayerBasedUIAssigned;
            playerController.onServerPlayerDied += OnServerPlayerDied;
            playerController.onServerPlayerDestroyed += OnServerPlayedDestroyed;
        }

        playerControllerInputManager = GetComponent<PlayerControllerInputManager>();
        if (playerControllerInputManager)
        {
            playerControllerInputManager.onRewiredPlayerAssigned += OnRewiredPlayerAssigned;
        }

        playerControllerInputHint = GetComponent<PlayerControllerInputHint>();

        // Action names are resolved to ids once, so Update can poll buttons by integer id.
        rewired_actionPauseMenu_id = Rewired.ReInput.mapping.GetActionId("ActionPauseMenu");
        rewired_devMenu_id = Rewired.ReInput.mapping.GetActionId("DevMenu");
        rewired_devMenuCombo_0_id = Rewired.ReInput.mapping.GetActionId("DevMenuCombo_0");
        rewired_devMenuCombo_1_id = Rewired.ReInput.mapping.GetActionId("DevMenuCombo_1");
        rewired_freeCameraSelect_id = Rewired.ReInput.mapping.GetActionId("FreeCameraSelect");
        rewired_actionEnterExitInteract_id = Rewired.ReInput.mapping.GetActionId(ActionEnterExitInteractKey);
        rewired_map_id = Rewired.ReInput.mapping.GetActionId("Map");
        rewired_EmoteWheel_id = Rewired.ReInput.mapping.GetActionId(EmoteWheelKey);
    }

    protected virtual void OnPlayerBasedUIAssigned(PlayerBasedUI playerBasedUI)
    {
        this.playerBasedUI = playerBasedUI;
    }

    void OnRewiredPlayerAssigned(Player player)
    {
        this.player = player;
    }

    protected virtual void Start()
    {
    }

    protected virtual void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
        // The destroy callback lets the server force the player out of an entered action.
        networkObject.onDestroy.AddCallback(OnNetworkDestory);
    }

    private void OnDestroy()
    {
    }

    protected virtual void OnNetworkDestory(HawkNetworkObject networkObject)
    {
        if (networkObject.IsServer())
        {
            ForceRequestExit();
        }
    }

    void Update()
    {
        if (networkObject == null || player == null)
        {
            return;
        }
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uiGameplayCanvas = playerBasedUI.GetUIGameplayCanvas();

            if (networkObject.IsOwner() && uiGameplayCanvas)
            {
                // The pause button is read outside the bInteratorInputEnabled check, so it still
                // works while interactor input is off.
                if (player.GetButtonDown(rewired_actionPauseMenu_id))
                {
                    UnitySingleton<UIPauseMenuCanvas>.Instance?.TogglePauseMenu(playerController);
                }

                bool bEmoteWheelDown = false;

                if (bInteratorInputEnabled)
                {
                    if (player.GetButtonDown(rewired_map_id))
                    {
                        ToggleMap();
                    }

                    // Held state, not a press: the wheel stays up for every frame the button is
                    // held.
                    bEmoteWheelDown = player.GetButton(rewired_EmoteWheel_id);

                    if (player.GetButtonDown(rewired_freeCameraSelect_id))
                    {
                        playerController.ClientFreeCameraSelectPressed();
                    }

                    // In free camera, scanning and interact button handling stop and the prompt is
                    // hidden.
                    if (!playerController.IsInFreeCam())
                    {
                        // Example: last scan at 3.00; a frame at 3.07 skips, a frame at 3.10 scans
                        // and stores 3.10.
                        if (Time.time - currentTime >= UpdateInterval)
                        {
                            currentTime = Time.time;
                            InteractorUpdate(playerBasedUI);
                        }

                        UpdateActions(playerBasedUI);
                    }
                    else
                    {
                        HideInteractNotification(this);
                    }
                }
                else
                {
                    HideInteractNotification(this);
                }

                // The wheel is hidden when the input hint contains the emote wheel action. It is
                // also hidden whenever interactor input is off, since bEmoteWheelDown then stays
                // false.
                if (bEmoteWheelDown && !playerControllerInputHint.ContainsAction(EmoteWheelKey))
                {
                    playerBasedUI.GetUIGameplayCanvas().GetGameCanvas().ShowEmoteWheel();
                }
                else
                {
                    playerBasedUI.GetUIGameplayCanvas().GetGameCanvas().HideEmoteWheel();
                }
            }
        }

        // This check sits outside the owner and UI branch, so it runs for every instance that has
        // a player and network object.
        if (!playerControllerInputManager.IsGameplayInputEnabled())
        {
            HideInteractNotification(this);
        }
    }

    void ToggleMap()
    {
        if (playerBasedUI)
        {
            UIPlayerBasedMapCanvas uIPlayerBasedMapCanvas = playerBasedUI.GetMapCanvas();
            if (uIPlayerBasedMapCanvas)
            {
                uIPlayerBasedMapCanvas.Toggle();
            }
        }
    }

    void UpdateActions(PlayerBasedUI playerBasedUI)
    {
        if (!playerBasedUI)
        {
            return;
        }

        bool bActionDown;
        // The assignment keeps the press result for the prompt hide below, even when a pending
        // request makes this press do nothing else. With no entered action, a press enters the
        // action found by the last scan; with one, it exits it.
        if ((bActionDown = player.GetButtonDown(rewired_actionEnterExitInteract_id)) && !bRequestEnterExit)
        {
            if (!HasEnteredAction())
            {
                if (IsActionEnterExitNear())
                {
                    RequestEnter(nearbyAction);
                }
            }
            else
            {
                RequestExit(enteredAction);
            }
        }

        // Example: a request at 10.0 gets no response; at 12.0 the difference reaches 2.0, so the
        // request is dropped and enteredAction cleared, and the next press may try to enter again.
        if (bRequestEnterExit && Time.time - requestEnterExitTime >= RequestEnterExitTimeout)
        {
            bRequestEnterExit = false;

            enteredAction = null;
        }

        if (bActionDown)
        {
            HideInteractNotification(this);
        }
    }

    void InteractorUpdate(PlayerBasedUI playerBasedUI)
    {
        if (!playerBasedUI)
        {
            return;
        }

        // No scan while inside an action or waiting on a request, so the prompt is left as it was.
        if (!HasEnteredAction() && !bRequestEnterExit)
        {
            IActionEnterExitInteract actionEnterExit;
            if (ActionInteratorUpdate(out actionEnterExit) && PlayerInteractVisible && playerControllerInputManager.IsGameplayInputEnabled())
            {
                // The key is passed only when the action asks for it to be displayed; otherwise
                // null goes through with the text.
                ShowInteractNotification(this, actionEnterExit.IsInteractKeyDisplayed(playerController) ? ActionEnterExitInteractKey : null, actionEnterExit.GetInteractString(playerController), false);
            }
            else
            {
                HideInteractNotification(this);
            }
        }
    }

    /// <summary>
    /// Forwards to the game canvas under the gameplay canvas and does nothing if any link in that
    /// chain is missing.
    /// </summary>
    public void ShowInteractNotification(object handle, string actionid, string text, bool bTextGlypth = false)
    {
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uiGamplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uiGamplayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gamplayCanvas = uiGamplayCanvas.GetGameCanvas();

                if (gamplayCanvas)
                {
                    gamplayCanvas.ShowInteractNotification(handle, actionid, text, bTextGlypth);
                }
            }
        }
    }

    public void HideInteractNotification(object handle)
    {
        if (playerBasedUI)
        {
            UIPlayerBasedGameplayCanvas uiGamplayCanvas = playerBasedUI.GetUIGameplayCanvas();
            if (uiGamplayCanvas)
            {
                UIPlayerBasedGameplayGameCanvas gamplayCanvas = uiGamplayCanvas.GetGameCanvas();

                if (gamplayCanvas)
                {
                    gamplayCanvas.HideInteractNotification(handle);
                }
            }
        }
    }

    /// <returns>True if nearby interactable was found.</returns>
    bool ActionInteratorUpdate(out IActionEnterExitInteract nearbyAction)
    {
        nearbyAction = null;

        if (playerController)
        {
            Transform playerTransform = playerController.GetPlayerTransform();

            if (playerTransform)
            {
                // Trigger colliders are included in the query.
                int numNearbyObjects = Physics.OverlapSphereNonAlloc(playerTransform.position, ActionSphereColliderRadius, sphereOverlapNonAlloc, interactionMask, QueryTriggerInteraction.Collide);

                IActionEnterExitInteract closestInteract = null;
                float closestDist = float.MaxValue;
                int closestOrderID = int.MaxValue;

                for (int i = 0; i < numNearbyObjects; i++)
                {
                    Collider c = sphereOverlapNonAlloc[i];

                    // Passing false leaves out inactive components. Every interactable on the
                    // collider and its parents is gathered, so an object reached through several
                    // colliders is compared more than once.
                    c.GetComponentsInParent(false, interactCache);

                    for (int o = 0; o < interactCache.Count; o++)
                    {
                        IActionEnterExitInteract action = interactCache[o];
                        // The lowest order id wins first; among equal order ids the smallest
                        // squared distance wins, and ties go to the later candidate. Example: A
                        // with order 1 at distance squared 4, then B with order 0 at 9; B wins
                        // because 0 < 1.
                        if (action.GetOrderID() <= closestOrderID && action != null && action.IsAvaliableToEnter(playerController))
                        {
                            float dist = Vector3.SqrMagnitude(playerTransform.position - action.GetGameObject().transform.position);

                            if (action.GetOrderID() < closestOrderID || dist <= closestDist)
                            {
                                closestOrderID = action.GetOrderID();
                                closestInteract = action;
                                closestDist = dist;
                            }
                        }
                    }
                }

                if (closestInteract != null)
                {
                    IActionEnterExitInteract interact = closestInteract;
                    if (interact.IsAvaliableToEnter(playerController))
                    {
                        nearbyAction = interact;
                    }
                }
                else
                {
                    nearbyAction = null;
                }
            }
        }

        // The result is also kept in the field, which IsActionEnterExitNear and the next interact
        // press use between scans.
        this.nearbyAction = nearbyAction;

        return nearbyAction != null;
    }

    /// <summary>
    /// Exits whatever action is entered. With none entered, it still marks a request pending, which
    /// a response or the timeout clears.
    /// </summary>
    public void ForceRequestExit()
    {
        RequestExit(enteredAction);
    }

    void RequestEnter(IActionEnterExitInteract action)
    {
        // The cast applies Unity's null check, so a destroyed action counts as null and no request
        // starts.
        if ((UnityEngine.Object)action != null)
        {
            bRequestEnterExit = true;
            requestEnterExitTime = Time.time;

            action.RequestEnter(playerController);
        }
    }

    void RequestExit(IActionEnterExitInteract action)
    {
        // Unlike RequestEnter, the pending flag and time are set even when there is no action to
        // exit.
        bRequestEnterExit = true;
        requestEnterExitTime = Time.time;

        if ((UnityEngine.Object)action != null)
        {
            action.RequestExit(playerController);
        }
    }

    /// <summary>
    /// Repeated calls for the same action are ignored, so onEnteredAction fires once per entry and
    /// the pending request clears.
    /// </summary>
    public void OnEnteredAction(IActionEnterExitInteract action)
    {
        if (enteredAction == action)
        {
            return;
        }

        enteredAction = action;

        bRequestEnterExit = false;

        HideInteractNotification(this);

        onEnteredAction?.Invoke(playerController, action);
    }

    /// <summary>
    /// State is cleared only if an action was entered; the passed action is only handed on to the
    /// event.
    /// </summary>
    public void OnExitedAction(IActionEnterExitInteract action)
    {
        if (enteredAction == null)
        {
            return;
        }

        enteredAction = null;
        bRequestEnterExit = false;

        onExitedAction?.Invoke(playerController, action);
    }

    /// <summary>
    /// A failed request only ends the pending state; enteredAction keeps its value.
    /// </summary>
    public void OnFailedActionRequest(IActionEnterExitInteract action)
    {
        bRequestEnterExit = false;
    }

    /// <summary>
    /// Player death on the server forces an exit from the entered action; OnServerPlayedDestroyed
    /// does the same on destroy.
    /// </summary>
    void OnServerPlayerDied(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter)
        {
            return;
        }

        RequestExit(enteredAction);
    }

    void OnServerPlayedDestroyed(PlayerController playerController, PlayerCharacter playerCharacter)
    {
        if (!playerController || !playerCharacter)
        {
            return;
        }

        RequestExit(enteredAction);
    }

    public bool HasEnteredAction()
    {
        return (UnityEngine.Object)enteredAction != null;
    }

    public bool IsActionEnterExitNear()
    {
        return (UnityEngine.Object)nearbyAction != null;
    }

    /// <summary>
    /// The stored flag gates map, emote wheel, free camera and interaction handling in Update.
    /// </summary>
    public void SetInteratorInputEnabled(bool bInteratorInputEnabled)
    {
        if (inputLockHandles.Count != 0)
        {
            return;
        }

        this.bInteratorInputEnabled = bInteratorInputEnabled;
    }

    /// <summary>
    /// Lock handles are not deduplicated, and Remove takes out one entry, so each LockInputEnabled
    /// needs its own UnlockInputEnabled.
    /// </summary>
    public void LockInputEnabled(object handle)
    {
        inputLockHandles.Add(handle);
    }
    public void UnlockInputEnabled(object handle)
    {
        inputLockHandles.Remove(handle);
    }

    public IActionEnterExitInteract GetEnteredAction()
    {
        return enteredAction;
    }

    public bool IsInteractorEnabled()
    {
        return bInteratorInputEnabled;
    }
}
