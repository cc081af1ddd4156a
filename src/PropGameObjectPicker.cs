/*
 * Shows one of a serialized list of GameObjects, chosen by a byte index that the server steps
 * through and replicates. Next and Previous wrap the index around the list and pass it to
 * SetGameObjectIndex. That call only acts on the server: it sends the index to clients and then
 * applies it locally. Applying plays the change sound at this position, activates the matching
 * object and deactivates the rest.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;
using UnityEngine.Serialization;

[DisallowMultipleComponent]
public class PropGameObjectPicker : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_GAMEOBJECT_INDEX;
    [SerializeField]
    private GameObject[] gameObjects;

    [SerializeField]
    [EventRef]
    private string changeSound;
    
    [SerializeField]
    private byte gameObjectIndex;

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_GAMEOBJECT_INDEX = networkObject.RegisterRPC(ClientSetGameObjectIndex);
    }
    
    private void ClientSetGameObjectIndex(HawkNetReader reader, HawkRPCInfo info)
    {
        // The server already applied the index before sending, and ServerPlus delivers the RPC to
        // the server too.
        if (networkObject.IsServer())
        {
            return;
        }

        SetGameObjectIndex_Internal(reader.ReadByte());
    }

    public void NextGameObject()
    {
        // Wraps past the end: with 3 objects, index 2 becomes 3 and then 0.
        gameObjectIndex++;

        if (gameObjectIndex >= gameObjects.Length)
        {
            gameObjectIndex = 0;
        }
        
        SetGameObjectIndex(gameObjectIndex);
    }

    public void PreviousGameObject()
    {
        if (gameObjectIndex == 0)
        {
            // Wraps below zero: with 3 objects, index 0 becomes 2.
            gameObjectIndex = (byte)(gameObjects.Length - 1);
        }
        else
        {
            gameObjectIndex--;
        }
        
        SetGameObjectIndex(gameObjectIndex);
    }
    
    public void SetGameObjectIndex(byte gameObjectIndex)
    {
        if (networkObject == null || !networkObject.IsServer())
            return;
        
        networkObject.SendRPC(RPC_CLIENT_SET_GAMEOBJECT_INDEX, true, RPCRecievers.ServerPlus, gameObjectIndex);
        
        SetGameObjectIndex_Internal(gameObjectIndex);
    }
    
    private void SetGameObjectIndex_Internal(byte gameObjectIndex)
    {
        if (!string.IsNullOrEmpty(changeSound))
        {
            RuntimeManager.PlayOneShot(changeSound, transform.position);
        }
        
        // The sound has already played, but an out-of-range index leaves the active objects as
        // they were.
        if (gameObjectIndex >= 0 && gameObjectIndex < gameObjects.Length)
        {
            for (int i = 0; i < gameObjects.Length; i++)
            {
                gameObjects[i].SetActive(i == gameObjectIndex);
            }
        }
    }
}
