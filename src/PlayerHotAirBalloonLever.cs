/*
 * Lets players drive the hot air balloon by grabbing its lever. Hand grabs are counted per
 * character, so a player joins on the first hand and leaves on the last. Joining players are
 * queued and the first in the queue is the balloon's driver; releasing hands control to the next.
 * Grabbing moves the player's camera to the lever's focus, and releasing restores the character's
 * own.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayerHotAirBalloonLever : GrabInteract
{
    [SerializeField]
    private CameraFocus focusCamera;

    private PlayerHotAirBalloon airBalloon;

    /// <summary>
    /// Number of hands each character has on the lever; an entry exists only while at least one
    /// hand holds it.
    /// </summary>
    private Dictionary<PlayerCharacter, int> playerGrabs = new Dictionary<PlayerCharacter, int>();

    /// <summary>
    /// Controllers in grab order; index 0 is the driver.
    /// </summary>
    private List<PlayerController> controllersDriving = new List<PlayerController>();

    private void Awake()
    {
        airBalloon = GetComponentInParent<PlayerHotAirBalloon>();
    }

    protected void OnPlayerCharacterGrab(PlayerCharacter playerCharacter)
    {
        PlayerController playerController = playerCharacter.GetPlayerController();

        if (playerController && focusCamera)
        {
            playerController.SetOwnerCameraFocus(focusCamera, true);
        }

        controllersDriving.Add(playerController);

        // Only the first grabber becomes driver, and later grabbers wait in the list.
        if(controllersDriving.Count == 1)
        {
            airBalloon.SetBalloonDriver(playerController);
        }
    }

    protected void OnPlayerCharacterRelease(PlayerCharacter playerCharacter)
    {
        PlayerController playerController = playerCharacter.GetPlayerController();

        if(playerController)
        {
            playerController.SetOwnerCameraFocus(playerCharacter.GetCameraFocus(), true);
        }

        controllersDriving.Remove(playerController);
        // Also drops controllers destroyed in the meantime, so the next driver picked is a live
        // one.
        controllersDriving.RemoveAll((x) => !x);

        if(controllersDriving.Count > 0)
        {
            airBalloon.SetBalloonDriver(controllersDriving[0]);
        }
        else
        {
            airBalloon.SetBalloonDriver(null);
        }
    }

    public override void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmGrab(character, handJoint);

        WorldDynamicObject worldDynamicObject = GetComponentInParent<WorldDynamicObject>();
        // Grabbing the original world object swaps in a replacement and drops the grab without
        // counting it.
        if(worldDynamicObject && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();

            handJoint.ForceUngrab();

            return;
        }

        int nGrabsForPlayer;
        if (playerGrabs.TryGetValue(character, out nGrabsForPlayer))
        {
            playerGrabs[character]++;
        }
        else
        {
            playerGrabs.Add(character, 1);

            OnPlayerCharacterGrab(character);
        }
    }

    public override void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        base.OnPlayerArmRelease(character, handJoint);

        int nGrabsForPlayer;
        if(playerGrabs.TryGetValue(character, out nGrabsForPlayer))
        {
            // Releases from characters with no recorded grab are ignored, and the last hand's
            // release removes the entry.
            if(--playerGrabs[character] <= 0)
            {
                playerGrabs.Remove(character);
                OnPlayerCharacterRelease(character);
            }
        }
    }
}
