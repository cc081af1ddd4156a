/*
 * Synchronizes networked transforms from the server to clients. On the server, a fixed-step update
 * of the interpolation buffer leads to ServerSendWorldBuffer. That method walks the high, medium
 * and low priority lists round-robin, gathers up to 40 changed objects, and SendAndApply sends one
 * or more interpolated world snapshots per tick. Each snapshot carries a rising ushort id and is
 * drawn from a small message pool that serialization callbacks refill. On the client, incoming
 * snapshots are deserialized into pooled messages and checked against the expected id, gaps of up
 * to 10 are filled with reconstructed snapshots, and the rest queue in the interpolation buffer,
 * whose OnClientSnapshot callback applies them. A newly connected client first waits for scenes
 * and network objects, then requests a reliable catch-up of every object moved since startup.
 */
using HawkNetworking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

/// <summary>
/// Per-channel sync flags; IsValid is true when at least one of position, rotation or scale is
/// enabled.
/// </summary>
[Serializable]
public struct TransformSettings
{
    public bool bSyncPosition,bSyncRotation,bSyncScale;

    public bool IsValid()
    {
        return bSyncPosition || bSyncRotation || bSyncScale;
    }
}

/// <summary>
/// Pairs a Transform with its sync flags; rigidbody and bHasRigidbody are NonSerialized, so Unity
/// serialization does not save them and they start null and false on load.
/// </summary>
[Serializable]
public class ExtTransformSyncSetting
{
    public Transform transform;
    [NonSerialized]
    public Rigidbody rigidbody;
    [NonSerialized]
    public bool bHasRigidbody = false;
    public TransformSyncSetting syncSettings = new TransformSyncSetting();
}

[Serializable]
public class TransformSyncSetting
{
    public TransformSettings settings;
}

/// <summary>
/// Plain-object handle kept in the priority lists; bDontSync makes the server scan skip the entry,
/// and bDestroyed marks it for removal by the Unassign_Performance sweep.
/// </summary>
public class HawkTransformSyncNonUnity
{
    public bool bDestroyed;
    public bool bDontSync;
    public HawkTransformSync transformSync;

    public HawkTransformSyncNonUnity(HawkTransformSync transformSync)
    {
        this.transformSync = transformSync;
    }
}

public class HawkMasterTransformSync : MonoBehaviour
{
    /// <summary>
    /// Passed to the interpolation buffer as its send-rate tick.
    /// </summary>
    public const uint NetMovementSendRateTick = 1;
    /// <summary>
    /// Cap on per-object TransformsSyncMessage entries in one world packet, used both by the
    /// per-tick scan and by catch-up batches.
    /// </summary>
    private const int MaxTransformSendInSinglePacket = 40;
    /// <summary>
    /// Used as the number of entries per priority list that the Unassign_Performance sweep checks
    /// each frame.
    /// </summary>
    private const int MaxPredicted = 10;

    /// <summary>
    /// Serves three roles: the initial capacity of the message lists, the scan count after which
    /// HasChangedSinceLastUpdate is called with true, and the Monitor.Wait timeout in milliseconds
    /// in ServerSendWorldBuffer.
    /// </summary>
    private const int MaxTransformSyncCheckPerFrameLocal = 100;
    /// <summary>
    /// Number of receive-side messages created up front in Start.
    /// </summary>
    private const int WorldSyncCacheSize = 60;
    /// <summary>
    /// Number of pooled send messages created in Start; SendAndApply also treats step
    /// CacheMessageQueueSize-1 (that is, step 1) as the step that sends the optimized list.
    /// </summary>
    private const int CacheMessageQueueSize = 2;

    /// <summary>
    /// Largest id gap the client fills by reconstruction; any larger gap resyncs the expected id
    /// and drops the packet.
    /// </summary>
    private const uint MaxReconstructPackets = 10;

    /// <summary>
    /// Message id for the unreliable per-tick world snapshots.
    /// </summary>
    private const byte WorldTransformSyncMessageId = 101;
    /// <summary>
    /// Used both for the client's empty reliable request and for the server's reliable catch-up
    /// reply.
    /// </summary>
    private const byte ClientInitWorldRequestId = 102;

    /// <summary>
    /// Raised on clients about once per second with the lost and received packet counts for that
    /// second.
    /// </summary>
    public Action<uint, uint> onClientPacketLostUpdated;
    /// <summary>
    /// Registered syncs are split by NetworkPriory and scanned high first, so the lower lists only
    /// fill the slots that the higher ones leave free in the 40-entry packet.
    /// </summary>
    private List<HawkTransformSyncNonUnity> highPriorityTransformsSyncs = new List<HawkTransformSyncNonUnity>(1000);
    private List<HawkTransformSyncNonUnity> mediumPriorityTransformsSyncs = new List<HawkTransformSyncNonUnity>(1000);
    private List<HawkTransformSyncNonUnity> lowPriorityTransformsSyncs = new List<HawkTransformSyncNonUnity>(1000);
    /// <summary>
    /// syncCount holds the entries in the latest send of a tick; iteratorCount holds the total
    /// number of registered entries at the last server scan.
    /// </summary>
    private int syncCount, iteratorCount;
    /// <summary>
    /// On the server, this is the id for the next outgoing snapshot; on the client, it is the id
    /// expected next.
    /// </summary>
    private ushort uniqueid;
    private int serverSentBytes;
    private uint packetsLostSec = 0;
    private float packetsLostTime = 0;
    private uint packetsRecieved = 0;
    /// <summary>
    /// Round-robin cursors, one per priority list, kept between ticks so each scan resumes where
    /// the last one stopped.
    /// </summary>
    private int transformSyncIndex_HI, transformSyncIndex_MID, transformSyncIndex_LOW;
    private WorldTransformsSyncMessage clientLastEnqueuedMessage = new WorldTransformsSyncMessage();
    private WorldTransformsSyncMessage clientLastSnapMessage = new WorldTransformsSyncMessage();
    private DynamicInterpolationBuffer<WorldTransformsSyncMessage> interpolationBuffer;
    private WorldManager worldManager;
    /// <summary>
    /// Receive-side pool: each incoming packet dequeues one message, and messages come back through
    /// OnClientSnapshot or when the buffer is flushed.
    /// </summary>
    private Queue<WorldTransformsSyncMessage> worldSyncCache = new Queue<WorldTransformsSyncMessage>(WorldSyncCacheSize);
    private HawkNetReader networkReader = new HawkNetReader();
    private HawkNetworkManager networkManager;
    /// <summary>
    /// Number of snapshots sent per fixed step, recomputed in FixedUpdate; SendAndApply dequeues
    /// this many pooled messages, so a send proceeds only when the pool holds at least that many.
    /// </summary>
    private int activeCachedMessagesMinRequired;
    /// <summary>
    /// Outgoing pool: each send dequeues one message and re-enqueues it after serialization, either
    /// inline or from the serializer callback.
    /// </summary>
    private Queue<WorldTransformsSyncMessage> cachedMessageQueue = new Queue<WorldTransformsSyncMessage>();

    /// <summary>
    /// Guards cachedMessageQueue between the main thread and serialization callbacks; it is also
    /// the monitor that ServerSendWorldBuffer waits on and that the async send pulses.
    /// </summary>
    private volatile object waitTillCachedMessageLock = new object();

    /// <summary>
    /// Created once in Awake, so every threaded deserialization reuses the same delegate instance.
    /// </summary>
    private OnThreadDeserialized deserializeWorldTransformSyncCallback;
    /// <summary>
    /// A single 0.1 second wait, reused by every poll in the load-waiting coroutine.
    /// </summary>
    private WaitForSeconds delay = new WaitForSeconds(0.1f);
    private int predictedCount;

    /// <summary>
    /// Four parallel lists filled together for each changed object, so index j refers to the same
    /// object in all of them: the target state, the interpolation start, the per-step output, and
    /// the copy sent on step 1.
    /// </summary>
    private HawkMessageList<TransformsSyncMessage> newMessages = new HawkMessageList<TransformsSyncMessage>(MaxTransformSyncCheckPerFrameLocal);
    private HawkMessageList<TransformsSyncMessage> previousMessages = new HawkMessageList<TransformsSyncMessage>(MaxTransformSyncCheckPerFrameLocal);
    private HawkMessageList<TransformsSyncMessage> currentMessages = new HawkMessageList<TransformsSyncMessage>(MaxTransformSyncCheckPerFrameLocal);
    private HawkMessageList<TransformsSyncMessage> optimizedPhysicsMessages = new HawkMessageList<TransformsSyncMessage>(MaxTransformSyncCheckPerFrameLocal);

    /// <summary>
    /// Scratch list for catch-up batches sent to one joining client.
    /// </summary>
    private HawkMessageList<TransformsSyncMessage> sendToTargetMessages = new HawkMessageList<TransformsSyncMessage>(MaxTransformSyncCheckPerFrameLocal);

    private void Awake()
    {
        deserializeWorldTransformSyncCallback = DeserializeWorldTransformSyncCallback;
    }

    private void Start()
    {
        // Registers ServerSendWorldBuffer and OnClientSnapshot as the buffer's callbacks; outside
        // the buffer, this class calls OnClientSnapshot directly only for the catch-up reply.
        interpolationBuffer = new DynamicInterpolationBuffer<WorldTransformsSyncMessage>(ServerSendWorldBuffer, OnClientSnapshot, NetMovementSendRateTick);

        networkManager = HawkNetworkManager.DefaultInstance;

        // Subscribes only when the singleton exists; OnDestroy removes both handlers.
        if (WobblyNetworkManager.Instance)
        {
            WobblyNetworkManager.Instance.onMessageRecieved += OnMessageRecieved;
            WobblyNetworkManager.Instance.onClientConnected += OnClientConnected;
        }

        // Both pools are prefilled so that steady traffic reuses messages instead of allocating
        // new ones.
        for (int i = 0; i < WorldSyncCacheSize; i++)
        {
            worldSyncCache.Enqueue(new WorldTransformsSyncMessage());
        }

        for (int i = 0; i < CacheMessageQueueSize; i++)
        {
            cachedMessageQueue.Enqueue(new WorldTransformsSyncMessage());
        }

        StartCoroutine(Unassign_Performance());
    }

    /// <summary>
    /// Only clients request the world state; the server answers such requests in OnMessageRecieved.
    /// </summary>
    private void OnClientConnected()
    {
        if (!WobblyNetworkManager.Instance.IsServer())
        {
            StartCoroutine(ClientRequestWorldAfterLoad());
        }
    }

    IEnumerator ClientRequestWorldAfterLoad()
    {
        // Polls every 0.1 s until async scene loading has finished and network objects are
        // registered, then waits one more interval. It repeats if either condition turned false in
        // the meantime, because the reply is applied through FindNetworkObject.
        do
        {
            while (!HawkSceneManager.HasFinishedAllSceneAsyncLoading())
            {
                yield return delay;
            }

            while (!HawkNetworkManager.DefaultInstance.HasFinishedRegisteringNetworkObjects())
            {
                yield return delay;
            }

            yield return delay;
        } while (!HawkSceneManager.HasFinishedAllSceneAsyncLoading() || !HawkNetworkManager.DefaultInstance.HasFinishedRegisteringNetworkObjects());

            ClientRequestWorldInit();
    }

    private void OnDestroy()
    {
        if (WobblyNetworkManager.InstanceExists)
        {
            WobblyNetworkManager.Instance.onMessageRecieved -= OnMessageRecieved;
            WobblyNetworkManager.Instance.onClientConnected -= OnClientConnected;
        }
    }

    /// <summary>
    /// Files the handle into the list that matches its NetworkPriory; chunkPosition is not used,
    /// and a priority outside the three cases adds nothing.
    /// </summary>
    public void Assign(HawkTransformSyncNonUnity nonUnity,Vector2Int chunkPosition)
    {
        switch (nonUnity.transformSync.GetNetworkPriory())
        {
            case NetworkPriory.High:
                highPriorityTransformsSyncs.Add(nonUnity);
                break;
            case NetworkPriory.Medium:
                mediumPriorityTransformsSyncs.Add(nonUnity);
                break;
            case NetworkPriory.Low:
                lowPriorityTransformsSyncs.Add(nonUnity);
                break;
        }
    }

    /// <summary>
    /// This method changes no state; entries leave the priority lists only through the
    /// Unassign_Performance sweep, which removes those whose bDestroyed flag is set.
    /// </summary>
    public void Unassign(HawkTransformSyncNonUnity nonUnity,Vector2Int chunkPosition)
    {

    }


    /// <summary>
    /// Runs for the component's lifetime and sweeps each list once per frame, with a cursor per
    /// list kept across frames.
    /// </summary>
    private IEnumerator Unassign_Performance()
    {
        int highPriorityIndex = 0;
        int mediumPriorityIndex = 0;
        int lowPriorityIndex = 0;

        do
        {
            Unassign_Performance(ref highPriorityIndex, highPriorityTransformsSyncs);
            Unassign_Performance(ref mediumPriorityIndex, mediumPriorityTransformsSyncs);
            Unassign_Performance(ref lowPriorityIndex, lowPriorityTransformsSyncs);
            yield return null;
        } while (true);
    }

    /// <summary>
    /// Walks the list backwards from the saved index, checking 10 entries and removing destroyed
    /// ones. An out-of-range index wraps to the last element, so over successive frames the cursor
    /// cycles through the whole list. Walking downward means RemoveAt only shifts elements already
    /// visited in this pass. A list shorter than 10 is revisited within the same call.
    /// </summary>
    private void Unassign_Performance(ref int index, List<HawkTransformSyncNonUnity> transformSyncs)
    {
        int totalIterations = 0;

        if (transformSyncs.Count == 0)
        {
            return;
        }

        while (totalIterations <  MaxPredicted)
        {
            if (transformSyncs.Count == 0)
            {
                break;
            }

            if (index >= transformSyncs.Count || index < 0)
                index = transformSyncs.Count - 1;

            if (transformSyncs[index].bDestroyed == true)
            {
                transformSyncs.RemoveAt(index);
            }

            totalIterations++;
            index--;
        }
    }


    /// <summary>
    /// Runs only while connected, online and with players present; any exception from the buffer
    /// update is logged, so later fixed steps still run.
    /// </summary>
    private void FixedUpdate()
    {
        if (!networkManager || !networkManager.IsConnected())
            return;

        if (networkManager.IsOffline())
            return;

        if (networkManager.HasPlayersConnected() == false)
            return;

        try
        {
            // Equals (int)(60 * fixedDeltaTime), the whole number of 60 Hz sends per fixed step: a
            // step of 0.05 s gives 3, and 0.02 s gives 1.2, truncated to 1.
            int minimum = (int)(60f / (1.0f / Time.fixedDeltaTime));
            activeCachedMessagesMinRequired = minimum;
            interpolationBuffer.UpdateRecieveSendBufferFixed(networkManager.IsServer());
        }
        catch(Exception e)
        {
            Debug.LogError(e.ToString());
        }
    }

    private void Update()
    {
        if (!networkManager || !networkManager.IsConnected())
            return;

        if (networkManager.HasPlayersConnected() == false)
            return;

        if (!networkManager.IsServer())
        {
            // Client-only report, about once per second, of lost and received packets; both
            // counters then restart at zero.
            if (Time.time - packetsLostTime >= 1.0f)
            {
                packetsLostTime = Time.time;

                onClientPacketLostUpdated?.Invoke(packetsLostSec, packetsRecieved);
                packetsLostSec = 0;
                packetsRecieved = 0;
            }
        }  //Packet stats

        // WorldManager is looked up lazily each frame until found, and OnWorldManagerInitalize
        // runs when it is first obtained.
        if (!worldManager && UnitySingleton<WorldManager>.InstanceExists)
        {
            worldManager = UnitySingleton<WorldManager>.Instance;

            if (worldManager)
            {
                OnWorldManagerInitalize(worldManager);
            }
        }  //Validate and initalize worldmanager
    }





    private void OnWorldManagerInitalize(WorldManager worldManager)
    {

    }


    /// <summary>
    /// Entry point after threaded deserialization of a snapshot packet; it forwards the message to
    /// OnClientReceive.
    /// </summary>
    private void DeserializeWorldTransformSyncCallback(IHawkMessage data)
    {
        OnClientReceive(data as WorldTransformsSyncMessage);

    }

    private void OnMessageRecieved(HawkConnection sender,int messageid,ArraySegment<byte> data)
    {
        // Tops up the receive pool with a new message if it is empty, so the Dequeue calls below
        // always find an item.
        if (worldSyncCache.Count == 0)
        {
            worldSyncCache.Enqueue(new WorldTransformsSyncMessage());
        }


        if (messageid == WorldTransformSyncMessageId)
        {
            WorldTransformsSyncMessage worldTransformSyncMessage = worldSyncCache.Dequeue();
            // The pooled message is filled through the threaded deserialization path, and the
            // cached delegate then routes it to OnClientReceive.
            data.DeserializeThread(worldTransformSyncMessage, deserializeWorldTransformSyncCallback, true);
        }  //Sync
        else if (messageid == ClientInitWorldRequestId)
        {
            if (networkManager.IsServer() == false)
            {
                // Client side: the catch-up reply is decoded synchronously from a private copy of
                // the bytes and applied at once, bypassing the interpolation buffer.
                WorldTransformsSyncMessage nextWorldSnapshot = worldSyncCache.Dequeue();

                byte[] initBytes = new byte[data.Count];
                Array.Copy(data.Array, data.Offset, initBytes, 0, data.Count);
                networkReader.Replace(initBytes, data.Count);
                nextWorldSnapshot.Deserialize(networkReader);
                // The next expected id becomes one past the reply's id; for example, a reply with
                // id 41 makes 42 the next in-order snapshot.
                uniqueid = (ushort)(nextWorldSnapshot.uniqueid + 1);

                OnClientSnapshot(nextWorldSnapshot, false);
            }
            else
            {
                // Server side: an init request from another connection is answered with every
                // object moved since startup.
                if (!sender.Me)
                {
                    SyncInitMovedObjectsSendTarget(sender);
                }
            }
        }  //Init

    }

    /// <summary>
    /// Server send tick. If the pool holds fewer messages than this tick's sends need, it waits up
    /// to 100 ms for a serializer callback to return one and pulse; Monitor.Wait releases the lock
    /// during that wait. The count is checked again under a fresh lock, and the whole tick is
    /// skipped if the pool is still short.
    /// </summary>
    private void ServerSendWorldBuffer()
    {

        if(networkManager.IsServer())
        {
            lock (waitTillCachedMessageLock)
            {
                if (activeCachedMessagesMinRequired > cachedMessageQueue.Count)
                {
                    Debug.LogWarning(GetType().Name + " Cached message is empty this shouldn't happen, waiting on thread");

                    System.Threading.Monitor.Wait(waitTillCachedMessageLock, MaxTransformSyncCheckPerFrameLocal);
                }
            }
            lock (waitTillCachedMessageLock)
            {
                if (activeCachedMessagesMinRequired <= cachedMessageQueue.Count)
                {
                    SyncMovedObjects();
                }
            }
        }
    }

    private void SyncMovedObjects()
    {
        // Clears the four parallel lists, fills them from the three priority lists in order, then
        // sends.
        syncCount = 0;
        iteratorCount = highPriorityTransformsSyncs.Count + mediumPriorityTransformsSyncs.Count + lowPriorityTransformsSyncs.Count;
        newMessages.Clear();
        previousMessages.Clear();
        currentMessages.Clear();
        optimizedPhysicsMessages.Clear();

        SyncMovedObjects(highPriorityTransformsSyncs, ref transformSyncIndex_HI);
        SyncMovedObjects(mediumPriorityTransformsSyncs, ref transformSyncIndex_MID);
        SyncMovedObjects(lowPriorityTransformsSyncs, ref transformSyncIndex_LOW);

        SendAndApply();
    }

    /// <summary>
    /// Scans at most the whole list once, starting at the saved cursor and wrapping at the end. An
    /// object is added when it is neither skipped nor destroyed and reports a change, and the scan
    /// stops once the shared packet holds 40 entries.
    /// </summary>
    private void SyncMovedObjects(List<HawkTransformSyncNonUnity> hawkTransforms ,ref int transformSyncIndex)
    {
        if (newMessages.Count >= MaxTransformSendInSinglePacket)
            return;

        int iterations = 0,count = hawkTransforms.Count,oldTransformSyncIndex = -1;
        bool bCloseThresholdRan = false;
        HawkTransformSyncNonUnity nonUnity;
        HawkTransformSync hawkTransform;

        for (int i = 0; i < count; i++)
        {
            if (transformSyncIndex >= count)
            {
                transformSyncIndex = 0;
            }

            nonUnity = hawkTransforms[transformSyncIndex];
            hawkTransform = nonUnity.transformSync;

            // After 100 entries have been checked in this call, later entries are tested with
            // HasChangedSinceLastUpdate(true), and oldTransformSyncIndex stays at the first entry
            // tested that way.
            if (!bCloseThresholdRan)
            {
                bCloseThresholdRan = iterations >= MaxTransformSyncCheckPerFrameLocal;
                oldTransformSyncIndex = transformSyncIndex;
            }

            if (nonUnity.bDontSync == false && nonUnity.bDestroyed == false && hawkTransform.HasChangedSinceLastUpdate(bCloseThresholdRan))
            {
                //Transform has moved, change current state

                newMessages.Add(hawkTransform.GetNewMessage());
                previousMessages.Add(hawkTransform.GetPreviousMessage());
                currentMessages.Add(hawkTransform.GetCurrentMessage());
                optimizedPhysicsMessages.Add(hawkTransform.GetOptimizedPhysicsMessage());
            }

            iterations++;

            // The break comes before the increment, so the entry that filled the packet is the
            // first one checked next tick.
            if (newMessages.Count >= MaxTransformSendInSinglePacket) //New count in packet
                break;

            transformSyncIndex++;
        }

        // When the scan passed 100 entries, the next tick resumes at the first entry tested with
        // true, not where the loop stopped.
        if (bCloseThresholdRan) //Set back to last normal index
            transformSyncIndex = oldTransformSyncIndex;
    }

    /// <summary>
    /// Sends activeCachedMessagesMinRequired snapshots and moves each object's current state from
    /// previous toward new by (i+1)/N on each step; with N=3 it sends the states at 1/3, 2/3 and
    /// the full target.
    /// </summary>
    private void SendAndApply()
    {
        for (int i = 0; i < activeCachedMessagesMinRequired; i++)
        {
            syncCount = 0;
            float lerp = (float)(i + 1) / activeCachedMessagesMinRequired;

            for (int j = 0; j < previousMessages.Count; j++)
            {
                TransformsSyncMessage newtransformsSyncMessage = newMessages[j]; //New + Current
                TransformsSyncMessage previoustransformsSyncMessage = previousMessages[j];  //Previous
                TransformsSyncMessage currenttransformsSyncMessage = currentMessages[j]; //final result
                TransformsSyncMessage optimizedCurrentMessage = optimizedPhysicsMessages[j]; //Physics
                

                for (int k = 0; k < previoustransformsSyncMessage.transformsMessages.Count; k++)
                {
                    TransformMessage newTransformMessage = newtransformsSyncMessage.transformsMessages[k];
                    TransformMessage previousTransformMessage = previoustransformsSyncMessage.transformsMessages[k];
                    TransformMessage currentTransformMessage = currenttransformsSyncMessage.transformsMessages[k];
                    TransformMessage optimizedCurrentTransformMessage = currenttransformsSyncMessage.transformsMessages[k];

                    //Is interpolation an upcoming spot, position = position + ((newPosition-position)/activeCachedMessagesMinRequired)
                    currentTransformMessage.position = Vector3.Lerp(previousTransformMessage.position, newTransformMessage.position, lerp);
                    currentTransformMessage.rotation = Quaternion.Slerp(previousTransformMessage.rotation, newTransformMessage.rotation, lerp);
                    currentTransformMessage.scale = Vector3.Lerp(previousTransformMessage.scale, newTransformMessage.scale, lerp);

                    // Stores each element back into its list; if TransformMessage is a value type,
                    // only this assignment keeps the changes.
                    newtransformsSyncMessage.transformsMessages[k] = newTransformMessage;
                    previoustransformsSyncMessage.transformsMessages[k] = previousTransformMessage;
                    currenttransformsSyncMessage.transformsMessages[k] = currentTransformMessage;

                    // On step 1 the interpolated state is also copied into the optimized list,
                    // which is what that step sends.
                    if (i == 1)
                    {
                        optimizedCurrentTransformMessage.position = currentTransformMessage.position;
                        optimizedCurrentTransformMessage.rotation = currentTransformMessage.rotation;
                        optimizedCurrentTransformMessage.scale = currentTransformMessage.scale;
                        optimizedCurrentMessage.transformsMessages[k] = optimizedCurrentTransformMessage;
                    }
                }
            }

            // Each send consumes one id, so N sends advance uniqueid by N.
            ushort thislocaluniqueid = uniqueid++;
            // Steps other than 1 send currentMessages. They serialize inline so the bytes are
            // taken before the next step rewrites that shared list, unless N is 1, where the
            // single send is async. Step 1 sends the optimized list asynchronously.
            if (i != CacheMessageQueueSize-1)
            {
                SendTransformSyncMessagesAll(currentMessages, thislocaluniqueid, cachedMessageQueue.Dequeue(),activeCachedMessagesMinRequired == CacheMessageQueueSize-1);
            }
            else
            {
                SendTransformSyncMessagesAll(optimizedPhysicsMessages, thislocaluniqueid, cachedMessageQueue.Dequeue(), true);
            }
        }

        // Copies each target into previous, so the next tick interpolates from this tick's end
        // state.
        for (int j = 0; j < previousMessages.Count; j++)
        {
            //New > Previous > Current
            TransformsSyncMessage newtransformsSyncMessage = newMessages[j];
            TransformsSyncMessage previoustransformsSyncMessage = previousMessages[j];
            TransformsSyncMessage currenttransformsSyncMessage = currentMessages[j];

            for (int k = 0; k < previoustransformsSyncMessage.transformsMessages.Count; k++)
            {
                TransformMessage newTransformMessage = newtransformsSyncMessage.transformsMessages[k];
                TransformMessage previousTransformMessage = previoustransformsSyncMessage.transformsMessages[k];
                TransformMessage currentTransformMessage = currenttransformsSyncMessage.transformsMessages[k];
                previousTransformMessage.position = newTransformMessage.position;
                previousTransformMessage.rotation = newTransformMessage.rotation;
                previousTransformMessage.scale = newTransformMessage.scale;

                //Is everything back to normal for the new interpolation
                newtransformsSyncMessage.transformsMessages[k] = newTransformMessage;
                previoustransformsSyncMessage.transformsMessages[k] = previousTransformMessage;
                currenttransformsSyncMessage.transformsMessages[k] = currentTransformMessage;
            }
        }

    }

    /// <summary>
    /// Adds every object whose HasChangedSinceStartup is true and sends a reliable batch to the
    /// target each time 40 entries accumulate; the batches carry the uniqueid field.
    /// </summary>
    private void SyncMovedObjectsSinceStart(HawkConnection target,uint unqiueid,List<HawkTransformSyncNonUnity> hawkTransforms , HawkMessageList<TransformsSyncMessage> message)
    {
        for (int i = 0; i < hawkTransforms.Count; i++)
        {
            HawkTransformSync hawkTransform = hawkTransforms[i].transformSync;
            if (hawkTransform.HasChangedSinceStartup())
            {
                message.Add(hawkTransform.GetCurrentMessage());
            }
            if (message.Count >= MaxTransformSendInSinglePacket)
            {
                SendTransformSyncMessagesTarget(target, message, uniqueid);
                message.Clear();
            }
        }
    }

    private void SyncInitMovedObjectsSendTarget(HawkConnection player)
    {
        // After all three lists are walked, the leftover partial batch is sent; if nothing is
        // left, nothing is sent.
        sendToTargetMessages.Clear();
        SyncMovedObjectsSinceStart(player,uniqueid, highPriorityTransformsSyncs, sendToTargetMessages);
        SyncMovedObjectsSinceStart(player,uniqueid, mediumPriorityTransformsSyncs, sendToTargetMessages);
        SyncMovedObjectsSinceStart(player,uniqueid, lowPriorityTransformsSyncs, sendToTargetMessages);
        SendTransformSyncMessagesTarget(player, sendToTargetMessages, uniqueid);
    }

    /// <summary>
    /// Stamps a pooled message with the list and id, and adds its entry count to syncCount.
    /// </summary>
    private void SendTransformSyncMessagesAll(HawkMessageList<TransformsSyncMessage> transformMessages,ushort uniqueid, WorldTransformsSyncMessage message,bool bAsync)
    {
        WorldTransformsSyncMessage localMessage = message;
        localMessage.transformMessages = transformMessages;
        localMessage.uniqueid = uniqueid;
        syncCount += localMessage.transformMessages.Count;

        if (bAsync)
        {
            // The serialization callback may run off the main thread. Under the lock it returns
            // the message to the pool and pulses any waiting ServerSendWorldBuffer, then it queues
            // the broadcast for the main thread in PreUpdate.
            localMessage.SerializeThread((ArraySegment<byte> data) =>
            {
                lock (waitTillCachedMessageLock)
                {
                    cachedMessageQueue.Enqueue(localMessage);
                    Monitor.Pulse(waitTillCachedMessageLock);
                    }

                    MainThreadManager.Run(() =>
                    {
                        // The server role is checked again because the send runs after a hop to
                        // the main thread.
                        if (networkManager.IsServer())
                        {
                            serverSentBytes = data.Count;

                            if (data.Count > 0)
                            {
                                networkManager.HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, WorldTransformSyncMessageId, data);
                            }
                        }
                    }, UpdateMode.PreUpdate,false);
            },false);
        }
        else
        {
            // Inline path: serialize, return the message to the pool, then broadcast unreliably at
            // once; an empty payload is not sent.
            ArraySegment<byte> data = localMessage.SerializeNonAlloc();

            lock (waitTillCachedMessageLock)
            {
                cachedMessageQueue.Enqueue(localMessage);
            }

            serverSentBytes = data.Count;

            if (data.Count > 0)
            {
                networkManager.HawkSendMessageOthers(HawkDeliveryMethod.Unreliable, WorldTransformSyncMessageId, data);
            }
        }
    }

    /// <summary>
    /// Catch-up batches use a fresh message instead of the pool and go reliably to one connection
    /// under ClientInitWorldRequestId; an empty list or payload sends nothing.
    /// </summary>
    private void SendTransformSyncMessagesTarget(HawkConnection target,HawkMessageList<TransformsSyncMessage> transformMessages, ushort uniqueid)
    {
        if (transformMessages.Count > 0)
        {
            ArraySegment<byte> data = new WorldTransformsSyncMessage()
            {
                transformMessages = transformMessages,
                uniqueid = uniqueid
            }.SerializeNonAlloc();

            if (data.Count > 0)
            {
                networkManager.HawkSendMessage(HawkDeliveryMethod.Reliable, ClientInitWorldRequestId,data, target);
            }
        }
    }

    /// <summary>
    /// The request carries no payload; the message id alone asks the server for a catch-up.
    /// </summary>
    private void ClientRequestWorldInit()
    {
        if(networkManager && !networkManager.IsServer())
            networkManager.HawkSendMessageServer(HawkDeliveryMethod.Reliable, ClientInitWorldRequestId, new ArraySegment<byte>());
    }

    /// <summary>
    /// Client-only ordering step; it compares the received id with the expected id held in
    /// uniqueid.
    /// </summary>
    private void OnClientReceive(WorldTransformsSyncMessage nextSnapshot)
    {
        if (networkManager.IsServer())
            return;

        ushort localUniqueid = uniqueid;
        ushort newUniqueid = nextSnapshot.uniqueid;
        packetsRecieved += 1;

        // The ushort subtraction wraps: with 5 expected, receiving 7 gives 2, while receiving 4
        // (an older packet) gives 65535.
        ushort packetsMissed = (ushort)(newUniqueid - localUniqueid);
        if (packetsMissed > 0)
        {
            // Gaps of 1 to 10 are counted as lost. Larger gaps, including stale packets, adopt the
            // received id as expected and return without buffering the packet.
            if (packetsMissed <= MaxReconstructPackets)
                packetsLostSec += packetsMissed;
            else
            {
                uniqueid = newUniqueid;
                return;
            }
        }

        // Only a gap of exactly 10 reaches this point: the buffered snapshots return to the pool,
        // and the packet is then handled as in order.
        if(packetsMissed >= MaxReconstructPackets)
        {
            int bufferedCount = interpolationBuffer.Count;

            for (int i = 0; i < bufferedCount; i++)
            {
                worldSyncCache.Enqueue(interpolationBuffer.Dequeue());
            }

            localUniqueid = newUniqueid;
            packetsMissed = 0;
        }  //If missed a lot of packets, then clear interplation buffer

        // From here on, the next expected id is one past this packet's id.
        predictedCount = 0;
        uniqueid = (ushort)(newUniqueid + 1);
        if (newUniqueid == localUniqueid)
        { //Packet is normal, continue on
            interpolationBuffer.Enqueue(nextSnapshot);
            clientLastEnqueuedMessage = nextSnapshot;
            return;
        }
        else if(packetsMissed > 0 && newUniqueid > localUniqueid)
        { //Packet lost, reconstruct the packet

            // Reconstruction starts from the newest buffered snapshot, or from the last enqueued
            // one if the buffer is empty.
            WorldTransformsSyncMessage lastEnqueued = interpolationBuffer.Count > 0 ? interpolationBuffer.PeekEnd() : clientLastEnqueuedMessage;


            if (lastEnqueued != null)
            {
                // Fills each missing id with a state i/(gap+1) of the way between the two
                // snapshots; with last id 4 and received id 7 (gap 2), it creates ids 5 and 6 at
                // 1/3 and 2/3.
                for (uint i = 1; i <= packetsMissed; i++)
                {
                    float lerp = (float)i / (packetsMissed+1);
                    WorldTransformsSyncMessage worldSnapshotMessage = RecreateLostSnapshot(lastEnqueued,nextSnapshot, lerp, (ushort)(lastEnqueued.uniqueid + i));
                    interpolationBuffer.Enqueue(worldSnapshotMessage);
                }

            }

            interpolationBuffer.Enqueue(nextSnapshot);
            clientLastEnqueuedMessage = nextSnapshot;
            return;
        }
    }

    /// <summary>
    /// Builds a new, unpooled snapshot holding only objects present in both snapshots, matched by
    /// networkObjectid through a linear search for each object.
    /// </summary>
    WorldTransformsSyncMessage RecreateLostSnapshot(WorldTransformsSyncMessage previousSnapshot,WorldTransformsSyncMessage nextSnapshot,float packetLossLerp,ushort uniqueid)
    {
        WorldTransformsSyncMessage nextWorldSnapshot = new WorldTransformsSyncMessage();
        nextWorldSnapshot.uniqueid = uniqueid;

        for (int i = 0; i < nextSnapshot.transformMessages.Count; i++)
        {
            TransformsSyncMessage nextTransformSnapshot = nextSnapshot.transformMessages[i];
            TransformsSyncMessage previousMessage = null;

            for (int j = 0; j < previousSnapshot.transformMessages.Count; j++)
            {
                if(previousSnapshot.transformMessages[j].networkObjectid == nextTransformSnapshot.networkObjectid)
                {
                    previousMessage = previousSnapshot.transformMessages[j];
                    break;
                }
            }

            if (previousMessage != null)
            {
                nextWorldSnapshot.transformMessages.Add(ReconstructLostSnapshot(previousMessage, nextTransformSnapshot, packetLossLerp));
            }
        }

        return nextWorldSnapshot;
    }

    /// <summary>
    /// Interpolates one object's transforms. If the two messages list different numbers of
    /// transforms, the result keeps the object id but has no transform entries.
    /// </summary>
    public TransformsSyncMessage ReconstructLostSnapshot(TransformsSyncMessage lastEnqueueSnapshot, TransformsSyncMessage newSnapshot, float packetLossLerp)
    {
        // Uses unclamped interpolation and the newer message's flags; channels not flagged keep
        // their default values.
        TransformMessage ReconstructLerpSnap(TransformMessage previousMessage, TransformMessage currentMessage, float lerpAmount)
        {
            TransformMessage lerpedMessage = new TransformMessage();
            lerpedMessage.bSyncPosition = currentMessage.bSyncPosition;
            lerpedMessage.bSyncRotation = currentMessage.bSyncRotation;
            lerpedMessage.bSyncScale = currentMessage.bSyncScale;

            if (currentMessage.bSyncPosition)
            {
                lerpedMessage.position = Vector3.LerpUnclamped(previousMessage.position, currentMessage.position, lerpAmount);
            }

            if (currentMessage.bSyncRotation)
            {
                lerpedMessage.rotation = Quaternion.SlerpUnclamped(previousMessage.rotation, currentMessage.rotation, lerpAmount);
            }

            if (currentMessage.bSyncScale)
            {
                lerpedMessage.scale = Vector3.LerpUnclamped(previousMessage.scale, currentMessage.scale, lerpAmount);
            }

            return lerpedMessage;
        }

        TransformsSyncMessage returnMessage = new TransformsSyncMessage();
        returnMessage.networkObjectid = newSnapshot.networkObjectid;

        if (lastEnqueueSnapshot.transformsMessages.Count == newSnapshot.transformsMessages.Count)
        {
            for (int i = 0; i < newSnapshot.transformsMessages.Count; i++)
            {
                returnMessage.transformsMessages.Add(ReconstructLerpSnap(lastEnqueueSnapshot.transformsMessages[i], newSnapshot.transformsMessages[i],packetLossLerp));
            }
        }

        return returnMessage;
    }

    /// <summary>
    /// Applies each object entry through the HawkTransformSync found via its network object,
    /// skipping ids that resolve to nothing or lack that component.
    /// </summary>
    private void OnClientSnapshot(WorldTransformsSyncMessage worldSnapshot,bool bSkipping)
    {
        foreach (TransformsSyncMessage transformSyncMessage in worldSnapshot.transformMessages)
        {
            HawkNetworkObject networkObject = HawkNetworkManager.DefaultInstance.FindNetworkObject(transformSyncMessage.networkObjectid);
            if (networkObject != null)
            {
                HawkNetworkBehaviour networkBehaviour = networkObject.GetNetworkBehaviour();

                if (networkBehaviour)
                {
                    HawkTransformSync hawkTransformSync = networkBehaviour.GetComponent<HawkTransformSync>();

                    if (hawkTransformSync)
                    {
                        hawkTransformSync.OnSnapshot(transformSyncMessage, interpolationBuffer.GetLastFixedDeltaTimeTick(),bSkipping);
                    }
                }
            }
        }

        // Returned to the receive pool here, so a later packet may refill this same object.
        worldSyncCache.Enqueue(worldSnapshot);
        clientLastSnapMessage = worldSnapshot;
    }


    /// <summary>
    /// Total registered entries counted at the last server scan.
    /// </summary>
    public int GetIteratorCount()
    {
        return iteratorCount;
    }

    /// <summary>
    /// Entries in the most recent send only, since SendAndApply resets the count before each step.
    /// </summary>
    public int GetSyncCount()
    {
        return syncCount;
    }

    /// <summary>
    /// Byte size of the last serialized broadcast; for async sends it is set later, on the main
    /// thread.
    /// </summary>
    public int GetServerSentBytes()
    {
        return serverSentBytes;
    }

    /// <summary>
    /// Exposes the buffer through its InterpolationBuffer base type.
    /// </summary>
    public InterpolationBuffer<WorldTransformsSyncMessage> GetInterpolationBuffer()
    {
        return interpolationBuffer;
    }

    private void OnDrawGizmos()
    {
    }
}
