/*
 * Replicates the local position, rotation and scale of this object's transform and of a list of
 * extra transforms. HasChangedSinceLastUpdate compares each transform against newSyncMessage
 * within small tolerances and copies changed values in; on the server, NetworkStart also registers
 * a wrapper with a shared master sync under the object's world chunk. On a client, OnSnapshot
 * moves the stored current values into the previous snapshot and stores the received ones, then a
 * coroutine interpolates between the two over one fixed timestep. Setup must run before either
 * path, because it builds the parallel lists where index i names the same transform everywhere.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[RequireComponent(typeof(HawkNetworkBehaviour))]
[DisallowMultipleComponent]
public class HawkTransformSync : HawkNetworkSubBehaviour
{
    /// <summary>
    /// Copied into currentSyncMessage and optimizedPhysicsSyncMessage by Setup only, so changing it
    /// after Setup has no effect on those messages.
    /// </summary>
    [Header("Settings")]
    [SerializeField]
    private NetworkCrusherCompression rotationCompression = NetworkCrusherCompression.BITS_9;

    /// <summary>
    /// When true, only the message for this object's own transform gets bIsParent; when false,
    /// every message gets it.
    /// </summary>
    [SerializeField]
    private bool bUseChildTransformPositionCompression = true;

    [SerializeField]
    private NetworkPriory networkPriory = NetworkPriory.Low;

    [Header("Sync")]
    [SerializeField]
    private TransformSyncSetting mainTransformSyncSetting = new();

    [SerializeField]
    private ExtTransformSyncSetting[] externalTransformsToSync = Array.Empty<ExtTransformSyncSetting>();

    /// <summary>
    /// Position and scale are compared as squared distances, so the squared forms below are used
    /// for them, while rotation is compared directly against Quaternion.Angle in degrees; 0.0005
    /// squared is 2.5e-7.
    /// </summary>
    public const float NetMovementPositionTolerance = 0.0005f;
    public const float NetMovementRotationTolerance = 0.0005f;
    public const float NetMovementScaleTolerance = 0.0005f;
    public const float NetMovementPositionToleranceSqr = NetMovementPositionTolerance * NetMovementPositionTolerance;
    public const float NetMovementScaleToleranceSqr = NetMovementScaleTolerance * NetMovementScaleTolerance;

    /// <summary>
    /// A PlayerVehicle or PlayerCharacter on the object overrides the inspector priority with High
    /// whenever the inspector validates.
    /// </summary>
    protected override void OnValidate()
    {
        base.OnValidate();

        if (GetComponent<PlayerVehicle>())
        {
            SetNetworkPriory(NetworkPriory.High);
        }
        else if (GetComponent<PlayerCharacter>())
        {
            SetNetworkPriory(NetworkPriory.High);
        }
    }

    /// <summary>
    /// Built by Setup; entry i matches transformsMessages[i] in every message and snapshot, with
    /// the main transform first when its settings are valid.
    /// </summary>
    private List<ExtTransformSyncSetting> transformSyncSettings;

    private bool bSyncEnabled = true;

    public Action onRecievedInitial;


    private TransformsSyncMessage currentSnapshot;
    private TransformsSyncMessage previousSnapshot;

    /// <summary>
    /// Interpolation factor between previousSnapshot and currentSnapshot; any value above 1 ends
    /// the coroutine loop, and 1.1 is used to snap straight to the current snapshot.
    /// </summary>
    private float lerpDelta = 1.0f;

    private TransformsSyncMessage newSyncMessage = new();
    private TransformsSyncMessage currentSyncMessage = new();
    private TransformsSyncMessage previousSyncMessage = new();
    private TransformsSyncMessage optimizedPhysicsSyncMessage = new();
    /// <summary>
    /// Shared by every instance and fetched only by the first NetworkStart that runs, guarded by
    /// the static bMasterTransformSyncInit.
    /// </summary>
    private static HawkMasterTransformSync masterTransformSync;

    /// <summary>
    /// Runs at most once per instance, guarded by bSetup, and is called lazily from OnSnapshot,
    /// HasChangedSinceLastUpdate and TempDefaultSetup.
    /// </summary>
    private void Setup()
    {
        if (bSetup)
        {
            return;
        }
        bSetup = true;

        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();

        if (worldDynamicObject is not null)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

        // One extra slot for the main transform.
        transformSyncSettings = new List<ExtTransformSyncSetting>(externalTransformsToSync.Length + 1);

        currentSyncMessage.transformsMessages.Clear();
        currentSyncMessage.transformsMessages.Capacity = externalTransformsToSync.Length + 1;

        currentSyncMessage.rotationCompression = rotationCompression;

        optimizedPhysicsSyncMessage.rotationCompression = rotationCompression;

        // If the main settings are invalid, index 0 belongs to the first valid external transform
        // instead.
        if (mainTransformSyncSetting.settings.IsValid())
        {
            ExtTransformSyncSetting mainTransformSetting = new()
            {
                syncSettings =
                {
                    settings = mainTransformSyncSetting.settings
                },
                transform = transform,
            };
            transformSyncSettings.Add(mainTransformSetting);
        }

        foreach (ExtTransformSyncSetting transformsToSync in externalTransformsToSync)
        {
            // Entries with invalid settings or no transform are dropped, so indices here need not
            // match externalTransformsToSync.
            if (transformsToSync.syncSettings.settings.IsValid() && transformsToSync.transform)
            {
                transformSyncSettings.Add(transformsToSync);
            }
        }

        foreach (ExtTransformSyncSetting transformSyncSetting in transformSyncSettings)
        {
            // Seeded from the current local pose, so the first change check measures movement from
            // the pose at Setup time.
            TransformMessage newMessage = new()
            {
                bSyncPosition = transformSyncSetting.syncSettings.settings.bSyncPosition,
                bSyncRotation = transformSyncSetting.syncSettings.settings.bSyncRotation,
                bSyncScale = transformSyncSetting.syncSettings.settings.bSyncScale,
                position = transformSyncSetting.transform.localPosition,
                rotation = transformSyncSetting.transform.localRotation,
                scale = transformSyncSetting.transform.localScale,
                parent = currentSyncMessage,
                bIsParent = transformSyncSetting.transform == transform || !bUseChildTransformPositionCompression
            };
            transformSyncSetting.rigidbody = transformSyncSetting.transform.GetComponent<Rigidbody>();
            // Caches the Unity null check as a bool so later checks only read a flag.
            transformSyncSetting.bHasRigidbody = transformSyncSetting.rigidbody;

            currentSyncMessage.transformsMessages.Add(newMessage);
            newSyncMessage.transformsMessages.Add(newMessage);
            previousSyncMessage.transformsMessages.Add(newMessage);

            optimizedPhysicsSyncMessage.transformsMessages.Add(newMessage);
        }

        // Snapshots are seeded from the current pose only when none arrived yet; OnReplacement may
        // already have copied them in and set bHasRecievedInitial.
        if (!bHasRecievedInitial)
        {
            currentSnapshot = (TransformsSyncMessage)currentSyncMessage.Clone();
            previousSnapshot = (TransformsSyncMessage)currentSyncMessage.Clone();
        }

        // On a client, interpolation is turned off on every child Rigidbody so that only
        // ClientLerp moves them; the static list avoids allocating a new list on each call.
        if (!HawkNetworkManager.DefaultInstance.IsServer())
        {
            RigidbodiesCache.Clear();
            GetComponentsInChildren(RigidbodiesCache);

            foreach (Rigidbody childRigidbody in RigidbodiesCache)
            {
                childRigidbody.interpolation = RigidbodyInterpolation.None;
            }
        }
    }

    /// <summary>
    /// Editor defaults: position and rotation synced, scale not.
    /// </summary>
    private void Reset()
    {
        mainTransformSyncSetting.settings.bSyncPosition = true;
        mainTransformSyncSetting.settings.bSyncRotation = true;
        mainTransformSyncSetting.settings.bSyncScale = false;
    }

    /// <summary>
    /// If Setup already ran, the messages keep the bSync flags they copied then, so these new flags
    /// do not change them.
    /// </summary>
    public void TempDefaultSetup()
    {
        mainTransformSyncSetting.settings.bSyncPosition = true;
        mainTransformSyncSetting.settings.bSyncRotation = true;
        mainTransformSyncSetting.settings.bSyncScale = false;

        if (!bSetup)
        {
            Setup();
        }
    }


    /// <summary>
    /// nonUnity only exists on the server after NetworkStart, hence the null checks here and in
    /// OnEnable and OnDisable.
    /// </summary>
    private void OnDestroy()
    {
        if (nonUnity != null)
        {
            nonUnity.bDestroyed = true;
        }
    }

    private void OnEnable()
    {
        if (nonUnity != null)
        {
            nonUnity.bDontSync = false;
        }
    }

    /// <summary>
    /// The next snapshot will snap instead of interpolating; the handle is cleared because Unity
    /// stops a GameObject's coroutines when it is deactivated, which lets OnSnapshot start a new
    /// one later.
    /// </summary>
    private void OnDisable()
    {
        if (nonUnity != null)
        {
            nonUnity.bDontSync = true;
        }

        HardSnapNextUpdate();
        clientUpdateCoroutine = null;
    }

    /// <summary>
    /// Stamps the network ID onto all four messages; on the server, the wrapper is registered once,
    /// and a second call only logs an error.
    /// </summary>
    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        uint id = networkObject.GetNetworkID();

        newSyncMessage.networkObjectid = id;
        previousSyncMessage.networkObjectid = id;
        currentSyncMessage.networkObjectid = id;
        optimizedPhysicsSyncMessage.networkObjectid = id;

        if (!bMasterTransformSyncInit)
        {
            bMasterTransformSyncInit = true;
            masterTransformSync = WobblyNetworkManager.Instance.GetHawkMasterTransformSync();
        }

        if (networkObject.IsServer())
        {
            if (!bAssigned)
            {
                bAssigned = true;
                nonUnity = new HawkTransformSyncNonUnity(this);
                nonUnity.bDontSync = !gameObject.activeInHierarchy;
                // The chunk is worked out from the world position at this moment and kept in
                // currentChunkAssigned.
                masterTransformSync.Assign(nonUnity, currentChunkAssigned = WorldManager.WorldToChunkSpace(transform.position));
            }
            else
            {
                Debug.LogError("Something has gone wrong: " + gameObject.name, gameObject);
            }
        }
    }


    private Coroutine clientUpdateCoroutine;

    /// <summary>
    /// Each frame sets lerpDelta to the time since the last send tick over one fixed timestep; with
    /// fixedDeltaTime 0.02 and 0.01 s elapsed, it is 0.5. The last pass sees a value above 1, which
    /// Lerp and Slerp clamp to the current snapshot.
    /// </summary>
    private IEnumerator ClientLerp()
    {
        while (lerpDelta <= 1)
        {
            yield return null;
            lerpDelta = (Time.time - lastFixedDeltaTimeTick) / (Time.fixedDeltaTime * 1);
            ClientLerp(lerpDelta);
        }
        clientUpdateCoroutine = null;
    }

    /// <summary>
    /// Indexes transformSyncSettings with the message count, which relies on Setup having filled
    /// both with the same number of entries.
    /// </summary>
    private void ClientLerp(float lerpDelta)
    {
        if (currentSnapshot == null)
        {
            return;
        }

        for (int i = 0; i < newSyncMessage.transformsMessages.Count; i++)
        {
            ExtTransformSyncSetting transformSyncSetting;
            TransformSyncSetting transformsToSync;
            transformSyncSetting = transformSyncSettings[i];

            if (transformSyncSetting == null)
            {
                continue;
            }

            transformsToSync = transformSyncSetting.syncSettings;

            if (transformsToSync == null || !transformsToSync.settings.IsValid())
            {
                continue;
            }

            if (transformsToSync.settings.bSyncPosition)
            {
                transformSyncSetting.transform.localPosition =
                    Vector3.Lerp(
                        previousSnapshot.transformsMessages[i].position,
                        currentSnapshot.transformsMessages[i].position,
                        lerpDelta);
            }

            if (transformsToSync.settings.bSyncRotation)
            {
                transformSyncSetting.transform.localRotation =
                    Quaternion.Slerp(
                        previousSnapshot.transformsMessages[i].rotation,
                        currentSnapshot.transformsMessages[i].rotation,
                        lerpDelta);
            }

            if (transformsToSync.settings.bSyncScale)
            {
                transformSyncSetting.transform.localScale =
                    Vector3.Lerp(
                        previousSnapshot.transformsMessages[i].scale,
                        currentSnapshot.transformsMessages[i].scale,
                        lerpDelta);
            }
        }
    }

    /// <summary>
    /// When the snapshot's count matches, previous takes the old current values, or the transform's
    /// present pose while skipping, so a burst of skipped snapshots starts from where the object
    /// really is. A snapshot with a different count is ignored, but the lerp below still runs.
    /// </summary>
    public void OnSnapshot(TransformsSyncMessage snapshot, float lastFixedDeltaTimeTick, bool bSkipping)
    {
        this.lastFixedDeltaTimeTick = lastFixedDeltaTimeTick;
        if (!bSetup)
        {
            Setup();
        }

        if (currentSnapshot != null)
        {
            if (snapshot.transformsMessages.Count == newSyncMessage.transformsMessages.Count)
            {
                for (int i = 0; i < newSyncMessage.transformsMessages.Count; i++)
                {
                    TransformMessage newTransformsMessage = snapshot.transformsMessages[i];

                    TransformMessage previousTransformsMessage = previousSnapshot.transformsMessages[i];
                    TransformMessage currentTransformsMessage = currentSnapshot.transformsMessages[i];

                    if (!bSkipping)
                    {
                        previousTransformsMessage.position = currentTransformsMessage.position;
                        previousTransformsMessage.rotation = currentTransformsMessage.rotation;
                        previousTransformsMessage.scale = currentTransformsMessage.scale;
                    }
                    else
                    {
                        ExtTransformSyncSetting transformSyncSetting = transformSyncSettings[i];

                        if (transformSyncSetting != null)
                        {
                            previousTransformsMessage.position = transformSyncSetting.transform.localPosition;
                            previousTransformsMessage.rotation = transformSyncSetting.transform.localRotation;
                            previousTransformsMessage.scale = transformSyncSetting.transform.localScale;
                        }
                    }

                    currentTransformsMessage.position = newTransformsMessage.position;
                    currentTransformsMessage.rotation = newTransformsMessage.rotation;
                    currentTransformsMessage.scale = newTransformsMessage.scale;

                    previousSnapshot.transformsMessages[i] = previousTransformsMessage;
                    currentSnapshot.transformsMessages[i] = currentTransformsMessage;
                }
            }
        }

        // The first snapshot, or the first after HardSnapNextUpdate, snaps with 1.1, records when
        // it arrived and raises onRecievedInitial.
        if (!bHasRecievedInitial)
        {
            lerpDelta = 1.1f;
            ClientLerp(lerpDelta);
            bHasRecievedInitial = true;
            initialReceivedTime = Time.time;
            onRecievedInitial?.Invoke();
            return;
        }

        // An inactive object cannot run coroutines, so it snaps instead; if a coroutine is already
        // running, it carries on and picks up the reset lerpDelta.
        if (gameObject.activeInHierarchy)
        {
            lerpDelta = 0.0f;

            if (clientUpdateCoroutine == null)
            {
                clientUpdateCoroutine = StartCoroutine(ClientLerp());
            }
        }
        else
        {
            lerpDelta = 1.1f;
            ClientLerp(lerpDelta);
        }
    }


    /// <summary>
    /// Gives the replacement object's HawkTransformSync copies of both snapshots under its own ID
    /// and marks it as having received an initial snapshot, so its Setup will not reseed them from
    /// its own pose.
    /// </summary>
    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        if (replacementObject == null && bSetup)
        {
            return;
        }

        HawkNetworkBehaviour hawkNetworkBehaviour = replacementObject.GetNetworkBehaviour();

        if (hawkNetworkBehaviour && currentSnapshot != null && previousSnapshot != null)
        {
            HawkTransformSync transformSync = hawkNetworkBehaviour.GetComponent<HawkTransformSync>();

            if (transformSync)
            {
                transformSync.currentSnapshot = (TransformsSyncMessage)currentSnapshot.Clone();
                transformSync.previousSnapshot = (TransformsSyncMessage)previousSnapshot.Clone();

                transformSync.currentSnapshot.networkObjectid = replacementObject.GetNetworkID();
                transformSync.previousSnapshot.networkObjectid = replacementObject.GetNetworkID();

                transformSync.bHasRecievedInitial = true;
            }
        }
    }


    private static List<Rigidbody> RigidbodiesCache = new();

    /// <summary>
    /// Returns false when sync is disabled. With bUseLastFrame, every transform is refreshed only
    /// if bLastFrame was set. Otherwise, once one transform has changed, the rest are copied
    /// without a tolerance check; with three transforms where only the second moved, index 0 is
    /// left alone, index 1 passes the check and index 2 goes through ApplyChange. bLastFrame ends
    /// up reflecting the last index.
    /// </summary>
    public bool HasChangedSinceLastUpdate(bool bUseLastFrame = false)
    {
        if (!bSyncEnabled)
        {
            return false;
        }
        if (!bSetup)
        {
            Setup();
        }

        bool ret = bUseLastFrame && bLastFrame;

        int length = transformSyncSettings.Count;
        for (int i = 0; i < length; i++)
        {
            ExtTransformSyncSetting transformSyncSetting = transformSyncSettings[i];
            TransformMessage message = newSyncMessage.transformsMessages[i];

            if (ret)
            {
                ret = bHasChangedSinceStartup = true;
                bLastFrame = true;
                ApplyChange(transformSyncSetting, ref message);
                newSyncMessage.transformsMessages[i] = message;
            }
            else if (!bUseLastFrame && HasChangedSincePreviousUpdate(transformSyncSetting, ref message))
            {
                ret = bHasChangedSinceStartup = true;
                bLastFrame = true;
                newSyncMessage.transformsMessages[i] = message;
            }
            else
            {
                bLastFrame = false;
            }
        }

        return ret;
    }

    /// <summary>
    /// A kinematic Rigidbody counts as changed whenever it is awake, with no tolerance check.
    /// Otherwise the check stops at the first synced part over tolerance. The message is updated
    /// only on a change, so small steps add up against the last stored value: two steps of 0.0003
    /// give a squared distance of 3.6e-7, which is at least 2.5e-7.
    /// </summary>
    private bool HasChangedSincePreviousUpdate(ExtTransformSyncSetting transformSyncSetting,
        ref TransformMessage message)
    {
        bool bChanged = false;
        Vector3 tempPosition = new();
        Quaternion tempRotation = new();
        Vector3 tempScale = new();

        if (message.bSyncPosition)
        {
            tempPosition = transformSyncSetting.transform.localPosition;
        }

        if (message.bSyncRotation)
        {
            tempRotation = transformSyncSetting.transform.localRotation;
        }

        if (message.bSyncScale)
        {
            tempScale = transformSyncSetting.transform.localScale;
        }

        if (transformSyncSetting.bHasRigidbody && transformSyncSetting.rigidbody.isKinematic)
        {
            bChanged = !transformSyncSetting.rigidbody.IsSleeping();
        }
        else
        {
            if (!bChanged && transformSyncSetting.syncSettings.settings.bSyncPosition)
            {
                bChanged |= (tempPosition - message.position).sqrMagnitude >= NetMovementPositionToleranceSqr;
            }

            if (!bChanged && transformSyncSetting.syncSettings.settings.bSyncRotation)
            {
                float angle = Quaternion.Angle(tempRotation, message.rotation);
                bChanged |= angle >= NetMovementRotationTolerance;
            }

            if (!bChanged && transformSyncSetting.syncSettings.settings.bSyncScale)
            {
                bChanged |= (tempScale - message.scale).sqrMagnitude >= NetMovementScaleToleranceSqr;
            }
        }

        if (bChanged)
        {
            if (message.bSyncPosition)
            {
                message.position = tempPosition;
            }

            if (message.bSyncRotation)
            {
                message.rotation = tempRotation;
            }

            if (message.bSyncScale)
            {
                message.scale = tempScale;
            }
        }

        return bChanged;
    }

    /// <summary>
    /// Copies the synced parts with no tolerance check.
    /// </summary>
    private void ApplyChange(ExtTransformSyncSetting transformSyncSetting,
        ref TransformMessage messsage)
    {
        if (messsage.bSyncPosition)
        {
            messsage.position = transformSyncSetting.transform.localPosition;
        }

        if (messsage.bSyncRotation)
        {
            messsage.rotation = transformSyncSetting.transform.localRotation;
        }

        if (messsage.bSyncScale)
        {
            messsage.scale = transformSyncSetting.transform.localScale;
        }
    }


    /// <summary>
    /// Makes the next HasChangedSinceLastUpdate(true) refresh every transform.
    /// </summary>
    public void MarkDirty()
    {
        bLastFrame = true;
    }

    /// <summary>
    /// The next OnSnapshot is then handled as an initial one and snaps.
    /// </summary>
    public void HardSnapNextUpdate()
    {
        bHasRecievedInitial = false;
    }

    public NetworkPriory GetNetworkPriory()
    {
        return networkPriory;
    }

    public TransformsSyncMessage GetNewMessage()
    {
        return newSyncMessage;
    }

    public TransformsSyncMessage GetPreviousMessage()
    {
        return previousSyncMessage;
    }

    public TransformsSyncMessage GetOptimizedPhysicsMessage()
    {
        return optimizedPhysicsSyncMessage;
    }

    public TransformsSyncMessage GetCurrentMessage()
    {
        return currentSyncMessage;
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    /// <summary>
    /// The server counts as having received the initial snapshot.
    /// </summary>
    public bool HasRecievedInitial()
    {
        return bHasRecievedInitial || (networkObject != null && networkObject.IsServer());
    }

    /// <summary>
    /// On a client, true only once 0.1 s has passed since the initial snapshot.
    /// </summary>
    public bool HasRecievedInitialWithDelay()
    {
        return (bHasRecievedInitial && Time.time - initialReceivedTime >= 0.1f) ||
               (networkObject != null && networkObject.IsServer());
    }

    public bool HasChangedSinceStartup()
    {
        return bHasChangedSinceStartup;
    }


    public void SetNetworkPriory(NetworkPriory networkPriory)
    {
        this.networkPriory = networkPriory;
    }

    public void SetSyncEnabled(bool bSyncEnabled)
    {
        this.bSyncEnabled = bSyncEnabled;
    }

    private bool bHasRecievedInitial = false;
    private float initialReceivedTime;


    /// <summary>
    /// Time.fixedTime of the send tick that delivered the last snapshot; the lerp coroutine
    /// measures elapsed time from it.
    /// </summary>
    private float lastFixedDeltaTimeTick;

    private static bool bMasterTransformSyncInit = false;
    private bool bHasChangedSinceStartup;

    private Vector2Int currentChunkAssigned;

    /// <summary>
    /// Set by MarkDirty or by a detected change, and read only when HasChangedSinceLastUpdate is
    /// called with bUseLastFrame.
    /// </summary>
    private bool bLastFrame;

    private bool bSetup;
    private HawkTransformSyncNonUnity nonUnity;

    private bool bAssigned;
}
