using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A trigger volume that drives the camera of each local player whose character is inside it.
/// GameplayCamera keeps the rooms in entry order and lets the first one drive.
/// </summary>
public abstract class CameraRoom : MonoBehaviour
{
    /// <summary>
    /// How many of each camera's player colliders are inside; a character enters with several.
    /// </summary>
    private Dictionary<GameplayCamera, int> insideCameras = new Dictionary<GameplayCamera, int>();

    /// <summary>
    /// Called every frame this room drives the camera, to place it.
    /// </summary>
    public abstract void UpdateCamera(GameplayCamera gameplayCamera);

    /// <summary>
    /// Called when this room starts driving the camera.
    /// </summary>
    public virtual void SetupRoom(GameplayCamera gameplayCamera)
    { }

    /// <summary>
    /// Called when this room stops driving the camera.
    /// </summary>
    public virtual void UnsetupRoom(GameplayCamera gameplayCamera)
    { }

    private void OnTriggerEnter(Collider other)
    {
        GameplayCamera gameplayCamera = GetLocalGameplayCamera(other);
        if (!gameplayCamera)
        { return; }

        insideCameras.TryGetValue(gameplayCamera, out int count);
        insideCameras[gameplayCamera] = count + 1;

        if (count == 0)
        { gameplayCamera.AddRoom(this); }
    }

    private void OnTriggerExit(Collider other)
    {
        GameplayCamera gameplayCamera = GetLocalGameplayCamera(other);
        if (!gameplayCamera || !insideCameras.TryGetValue(gameplayCamera, out int count))
        { return; }

        if (count > 1)
        {
            insideCameras[gameplayCamera] = count - 1;
        }
        else
        {
            insideCameras.Remove(gameplayCamera);
            gameplayCamera.RemoveRoom(this);
        }
    }

    private void OnDisable()
    {
        foreach (GameplayCamera gameplayCamera in insideCameras.Keys)
        {
            if (gameplayCamera)
            { gameplayCamera.RemoveRoom(this); }
        }

        insideCameras.Clear();
    }

    private static GameplayCamera GetLocalGameplayCamera(Collider other)
    {
        PlayerCharacter playerCharacter = other.GetComponentInParent<PlayerCharacter>();
        if (!playerCharacter)
        { return null; }

        PlayerController playerController = playerCharacter.GetPlayerController();
        if (!playerController || !playerController.IsLocal())
        { return null; }

        return playerController.GetGameplayCamera();
    }
}
