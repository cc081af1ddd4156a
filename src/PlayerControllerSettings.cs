/*
 * Keeps the owner's easy-grab setting in step with the server. The owner reads it from the
 * settings of its selected save slot when settings are applied or the slot changes, stores it and
 * sends it to the server, which accepts it only from the owner.
 */
using HawkNetworking;
using UnityEngine;

public class PlayerControllerSettings : HawkNetworkSubBehaviour
{
    byte RPC_SERVER_SET_EASY_GRAB_ENABLED;

    PlayerController playerController;

    SavePlayerSettingsData playerSettingsData;

    bool bEasyGrabEnabled;
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_SERVER_SET_EASY_GRAB_ENABLED = networkObject.RegisterRPC(ServerSetEasyGrabEnabled);
    }
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        playerController = GetComponent<PlayerController>();
        // Applies the current slot's settings immediately, then subscribes for later slot changes.
        OnLocalPlayerSaveSelectedSlotChanged(playerController, playerController.GetPlayerSaveSelectedSlot());

        playerController.onLocalPlayerSaveSelectedSlotChanged += OnLocalPlayerSaveSelectedSlotChanged;
    }

    private void OnEnable()
    {
        SaveGameManager.onApplySettings += SettingsUpdated;
    }
    private void OnDisable()
    {
        SaveGameManager.onApplySettings -= SettingsUpdated;
    }


    private void OnLocalPlayerSaveSelectedSlotChanged(PlayerController controller, int saveSlotIndex)
    {
        SettingsUpdated();
    }
    void SettingsUpdated()
    {
        // Only the owner reads settings and sends them; other copies keep the value the server
        // received.
        if (playerController == null || !networkObject.IsOwner())
            return;

        playerSettingsData = SaveGameManager.Instance.GetPlayerSettingsData(playerController.GetPlayerSaveSelectedSlot());
        OnEasyGrabUpdated(playerSettingsData.bUseEasyGrab);
        networkObject.SendRPC(RPC_SERVER_SET_EASY_GRAB_ENABLED, RPCRecievers.Server, playerSettingsData.bUseEasyGrab);
    }

    void OnEasyGrabUpdated(bool bEasyGrabEnabled)
    {
        this.bEasyGrabEnabled = bEasyGrabEnabled;
    }
    void ServerSetEasyGrabEnabled(HawkNetReader reader, HawkRPCInfo info)
    {
        // Ignores the value unless it came from this object's owner.
        if (info.sender != networkObject.GetOwner())
            return;

        OnEasyGrabUpdated(reader.ReadBoolean());
    }

    public bool IsEasyGrabEnabled()
    {
        return bEasyGrabEnabled;
    }


}
