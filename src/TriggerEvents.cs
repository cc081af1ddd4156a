/*
 * Runs on the server and, when a player character's collider enters the trigger, sends an RPC to
 * that player's owning client, once per controller. The client unlocks the configured achievement
 * only if the controller it resolves is local. The file also declares a serializable UnityEvent
 * type carrying a trigger detector and a collider.
 */
using HawkNetworking;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class AchievementUnlockPlayerTrigger : HawkNetworkBehaviour
{
    [SerializeField]
    private WobblyAchievement achievement;

    /// <summary>
    /// Controllers already sent the unlock. Destroyed entries are pruned on each entry check.
    /// </summary>
    private List<PlayerController> unlockedControllers = new List<PlayerController>();

    private byte RPC_CLIENT_PLAYER_UNLOCK;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PLAYER_UNLOCK = networkObject.RegisterRPC(ClientPlayerUnlock);
    }

    /// <summary>
    /// Puts the object on the OnlyRagdoll layer when the component is added or reset in the editor.
    /// </summary>
    private void Reset()
    {
        base.gameObject.layer = LayerMask.NameToLayer("OnlyRagdoll");
    }

    private void OnTriggerEnter(Collider other)
    {
        PlayerCharacter character = other.GetComponentInParent<PlayerCharacter>();
        if (character)
        {
            PlayerController controller = character.GetPlayerController();
            if (character && this.networkObject != null && this.networkObject.IsServer())
            {
                this.unlockedControllers.RemoveAll((x) => { return !x; });
                if (!this.unlockedControllers.Contains(controller))
                {
                    this.unlockedControllers.Add(controller);
                    // Sent only to the controller's owner with its network ID. ClientPlayerUnlock
                    // reads the ID back as a UInt32.
                    this.networkObject.SendRPC(this.RPC_CLIENT_PLAYER_UNLOCK, controller.networkObject.GetOwner(), new object[] { controller.networkObject.GetNetworkID() });
                }
            }
        }
    }
    private void ClientPlayerUnlock(HawkNetReader reader, HawkRPCInfo info)
    {
        PlayerController controller = UnitySingleton<GameInstance>.Instance.GetPlayerControllerByNetworkID(reader.ReadUInt32());
        if (controller && controller.IsLocal())
        {
            AchievementManager.Instance.UnlockAchievement(achievement, controller);
        }
    }
}

[System.Serializable]
public class ColliderTriggerDetectionUnityEvent : UnityEvent<ColliderTriggerDetection, Collider>
{

}
