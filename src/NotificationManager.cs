/*
 * Shows join and leave messages on every client, one at a time. On the server, connect and
 * disconnect events from WobblyNetworkManager build a rich-text message, and ServerQueuePrompt
 * sends it by RPC to all clients. Each client queues the text it receives. Every frame, Update
 * hands the next message to the notification canvas only when no prompt is showing, and asks the
 * canvas to hide it after PromptShowTime seconds. QueuePrompt adds text to the local queue with no
 * network send.
 */
using UnityEngine;
using HawkNetworking;
using System.Collections.Generic;

public class NotificationManagerInstance : UnitySingleton<NotificationManager>
{
}

[UnitySingleton(UnitySingletonAttribute.Type.Everytime)]
[DisallowMultipleComponent]
public class NotificationManager : StaticObject
{
    byte RPC_CLIENT_RECIEVE_PROMPT;


    const float PromptShowTime = 3;

    private Queue<string> promptsQueue = new Queue<string>();


    protected override void OnEnable()
    {
        base.OnEnable();

        if (WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected += OnServerPlayerConnected;
            WobblyNetworkManager.Instance.onServerPlayerDisconnected += OnServerPlayerDisconnected;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onServerPlayerConnected -= OnServerPlayerConnected;
            WobblyNetworkManager.Instance.onServerPlayerDisconnected -= OnServerPlayerDisconnected;
        }
    }

    void OnServerPlayerConnected(HawkConnection player)
    {
        ServerQueuePrompt("<b><color=yellow>" + player.Name + "</color></b> has joined!");
    }

    void OnServerPlayerDisconnected(HawkConnection player)
    {
        ServerQueuePrompt("<b><color=yellow>" + player.Name + "</color></b> has left!");
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_RECIEVE_PROMPT = networkObject.RegisterRPC(ClientRecievePrompt);
    }

    private void Update()
    {
        UpdatePromptQueue();
    }

    void UpdatePromptQueue()
    {
        if (promptsQueue.Count == 0) return;

        UINotificationCanvas notificationCanvas = UnitySingleton<UINotificationCanvas>.Instance;
        // If the canvas is missing or busy, the text stays queued and is tried again next frame,
        // so messages are shown in arrival order.
        if (notificationCanvas && !notificationCanvas.IsPromptShowing())
        {
            notificationCanvas.ShowPrompt(promptsQueue.Dequeue());
            notificationCanvas.HidePrompt(PromptShowTime);
        }
    }

    /// <summary>
    /// Only the server sends. Anywhere else the call returns without sending anything and without
    /// queuing the text locally.
    /// </summary>
    public void ServerQueuePrompt(string text)
    {
        if (networkObject == null) return;
        if (!networkObject.IsServer()) return;

        networkObject.SendRPC(RPC_CLIENT_RECIEVE_PROMPT, RPCRecievers.AllClients, text);
    }

    public void QueuePrompt(string text)
    {
        promptsQueue.Enqueue(text);
    }

    void ClientRecievePrompt(HawkNetReader reader, HawkRPCInfo info)
    {
        string text = reader.ReadString();
        QueuePrompt(text);
    }

}
