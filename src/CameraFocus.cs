using System;
using HawkNetworking;
using UnityEngine;

/// <summary>
/// This class handles the updating of the camera.
/// This basically handles the 'mode' of the camera, meaning if you're racing, it handles the racing logic.
/// </summary>
public abstract class CameraFocus : HawkNetworkSubBehaviour
{
    // LOCAL VARIABLES

    /// <summary>
    /// Called whenever this camera focus is started.
    /// </summary>
    public Action<PlayerController> onFocusCamera;
    
    /// <summary>
    /// Called whenever this camera focus is ended.
    /// </summary>
    public Action<PlayerController> onUnfocusCamera;

    // The player controller that this camera is following.
    protected PlayerController playerController;
    /// <summary>
    /// Set only on the instance that took the local player, never on copies; OnDestroy uses it to
    /// call OnUnfocus.
    /// </summary>
    protected GameplayCamera gameplayCamera;

    protected PlayerController localPlayer;

    [SerializeField]
    private bool bUseCharacterCutoff = true;

    /// <summary>
    /// True only for instances made by CopyComponent in FocusCamera; such copies destroy themselves
    /// in UnfocusCamera.
    /// </summary>
    protected bool bIsACopy;

    protected const float RotationSpeed = 5.0f;

    /// <summary>
    /// Called every frame that this camera focus is being used to update the camera position and rotation.
    /// </summary>
    /// <param name="camera"></param>
    public abstract void UpdateCamera(GameplayCamera camera);

    protected virtual void Awake()
    { }

    protected virtual void OnDestroy()
    {
        // Destroying a focus still attached tears it down, so listeners of onUnfocusCamera hear
        // about it even without an explicit unfocus.
        if (gameplayCamera != null)
        { OnUnfocus(gameplayCamera); }

        if (playerController != null)
        { OnUnfocusCamera(playerController); }
    }

    /// <summary>
    /// This is called when this camera focus is starting to be used to control the game camera.
    /// </summary>
    /// <param name="playerController">The player controller that is owned by the client.</param>
    /// <param name="bFocusGameplayCamera">Whether or not this focus should switch the gameplay camera's camera focus at the same time as this focus is active.</param>
    public void FocusCamera(PlayerController playerController, bool bFocusGameplayCamera = true)
    {
        // A null or destroyed controller is ignored, leaving the current state untouched.
        if (!playerController)
        { return; }

        // If we already have a local player, just copy this and send the copy.
        if (localPlayer)
        { 
            // One instance serves one local player; a second player gets its own copy so both do
            // not share playerController and gameplayCamera.
            CameraFocus copy = this.CopyComponent(gameObject);
            if (copy)
            {
                copy.bIsACopy = true;
                // The copy is handed over with bFocusGameplayCamera false, which means the copy
                // runs FocusCamera without a local player and takes the else branch.
                playerController.SetOwnerCameraFocus(copy, false);
            }
        }
        // Otherwise, let's set this as the local player
        else
        {
            // This instance is now claimed, so the next caller of FocusCamera receives a copy
            // instead.
            localPlayer = playerController;
            this.playerController = playerController;
            this.gameplayCamera = playerController.GetGameplayCamera();
            if (gameplayCamera && bFocusGameplayCamera)
            { gameplayCamera.SetCameraFocus(this); }
            OnFocusCamera(playerController);
        }
    }

    /// <summary>
    /// Called whenever a camera focus is used by a playerController.
    /// </summary>
    /// <param name="playerController"></param>
    protected virtual void OnFocusCamera(PlayerController playerController)
    {
        onFocusCamera?.Invoke(playerController);
    }

    /// <summary>
    /// This is called before the camera focus ends to uninitialize any additional properties.
    /// This doesn't remove the focus from the gameplay camera
    /// </summary>
    /// <param name="playerController"></param>
    public void UnfocusCamera(PlayerController playerController)
    {
        // Only the owning player frees the slot; unfocusing with any other controller keeps this
        // instance claimed.
        if(playerController == localPlayer)
        { localPlayer = null; }

        // Destroy is deferred to the end of the frame, so OnUnfocusCamera below still runs on this
        // copy.
        if (bIsACopy)
        {
            this.playerController = null;
            gameplayCamera = null;
            Destroy(this);
        }

        OnUnfocusCamera(playerController);
    }

    protected virtual void OnUnfocusCamera(PlayerController playerController)
    {
        onUnfocusCamera?.Invoke(playerController);
    }

    /// <summary>
    /// Called when this camera focus is put on the gameplay camera.
    /// </summary>
    public virtual void OnFocus(GameplayCamera gameplayCamera)
    { }

    /// <summary>
    /// Called when this camera focus is removed from the gameplay camera.
    /// </summary>
    /// <param name="gameplayCamera"></param>
    public virtual void OnUnfocus(GameplayCamera gameplayCamera)
    { }
    
    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    public GameObject GetGameObject()
    {
        return gameObject;
    }

    public bool IsUsingCharacterCutoff()
    {
        return bUseCharacterCutoff;
    }

    public virtual bool IsFOVChangeAllowed()
    {
        return true;
    }

    public void SetUsingCharacterCutoff(bool bUseCharacterCutoff)
    {
        this.bUseCharacterCutoff = bUseCharacterCutoff;
    }


    /// <summary>
    /// Handles the check for camera collisions.
    /// Derived classes can choose to override this if they use a different camera collision method, such as RTS.
    /// </summary>
    protected virtual bool HandleCollision(GameplayCamera camera, Vector3 targetPosition, out float distance, ref Vector3 targetCamPosition, bool bIgnoreGameObjectLayer = false)
    {
        int layerMask = (int)camera.GetCollisionLayerMask();

        if (bIgnoreGameObjectLayer)
        { layerMask &= ~(1 << gameObject.layer); }

        RaycastHit hit;
        // Casts from the focus point outward; the first hit pulls the camera in front of the
        // surface.
        if (Physics.Linecast(targetPosition, targetCamPosition, out hit, layerMask, QueryTriggerInteraction.Ignore))
        {
            // 0.51 because this is actually the near plane distance, which cuts off objects prematurely, required for point lights
            Vector3 offset = hit.normal * 0.51f;
            Vector3 newCamPosition = hit.point + offset;

            // Distance is from targetPosition to the hit point, not to the offset camera position.
            distance = hit.distance;
            targetCamPosition = newCamPosition;

            return true;
        }


        // On no hit, distance is zero and targetCamPosition is left unchanged.
        distance = 0.0f;
        return false;
    }
}
