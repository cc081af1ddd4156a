/*
 * Gives each dynamic object a randomly chosen pair of move and impact sounds that every peer
 * agrees on. The server picks the index in NetworkStart and sends it to the other clients, which
 * apply it through the same setter. When the object is replaced, the index is copied onto the
 * replacement's component so it keeps sounding the same.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(DynamicObject))]
[RequireComponent(typeof(PlaySoundOnMove))]
public class DynamicObjectImpactMovementSound : HawkNetworkSubBehaviour
{
    // NetworkBehaviour
    private byte RPC_CLIENT_SET_SELECTED_SOUND_INDEX;

    // Serialized Fields
    [SerializeField] private ImpactMovementSoundData[] sounds;

    // Variables
    private byte selectedSoundIndex;

    #region NetworkBehaviour Methods
    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_SELECTED_SOUND_INDEX = networkObject.RegisterRPC(ClientSetSelectedSoundIndex);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        if (networkObject.IsServer() && sounds != null)
        {
            // With an empty array the index is 0, which fails the bounds check in
            // SetSelectedSoundIndex, so no sounds are set.
            SetSelectedSoundIndex((byte)Random.Range(0, sounds.Length));
        }

        var worldDynamicObject = GetComponent<WorldDynamicObject>();
        worldDynamicObject.onReplacement += OnReplacement;
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        var dynamicObjectImpactMovementSound = replacementObject.GetNetworkBehaviour().GetComponent<DynamicObjectImpactMovementSound>();
        if (dynamicObjectImpactMovementSound)
        {
            // On the server, this call also pushes the copied index to clients of the replacement.
            dynamicObjectImpactMovementSound.SetSelectedSoundIndex(selectedSoundIndex);
        }
    }
    #endregion NetworkBehaviour Methods

    #region Instance Methods
    private void SetSelectedSoundIndex(byte selectedSoundIndex)
    {
        this.selectedSoundIndex = selectedSoundIndex;

        // Only the server forwards the index; clients reach here from the RPC and just apply it.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_SELECTED_SOUND_INDEX, true, RPCRecievers.ClientsExcludingLocal, selectedSoundIndex);
        }

        if (sounds != null && sounds.Length > selectedSoundIndex)
        {
            PlaySoundOnMove playSoundOnMove = GetComponent<PlaySoundOnMove>();
            if (playSoundOnMove)
            {
                playSoundOnMove.SetSound(sounds[selectedSoundIndex].moveSound);
            }

            DynamicObject dynamicObject = GetComponent<DynamicObject>();
            if (dynamicObject)
            {
                dynamicObject.SetImpactSound(sounds[selectedSoundIndex].impactSound);
            }
        }
    }
    #endregion Instance Methods

    #region RPC Callbacks
    private void ClientSetSelectedSoundIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server holds the source value and ignores this RPC.
        if (networkObject.IsServer())
            return;

        SetSelectedSoundIndex(reader.ReadByte());
    }
    #endregion RPC Callbacks
}
