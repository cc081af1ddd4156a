/*
 * Key orb for PuzzleKeyHole. It exposes its GUIDComponent for matching and plays a looping sound
 * attached to its rigidbody from Awake until it is destroyed. When its WorldDynamicObject is
 * replaced, it copies its GUID onto the replacement so the new object still matches the same
 * keyhole.
 */
using FMODUnity;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(GUIDComponent))]
[RequireComponent(typeof(WorldDynamicObject))]
[RequireComponent(typeof(GrabStat))]
[RequireComponent(typeof(Rigidbody))]
public class PuzzleKeyOrb : MonoBehaviour
{
    [SerializeField]
    [EventRef]
    private string keyLoopSound = "event:/Objects/Objects_PuzzleBall";

    private GUIDComponent guidComponent;

    private WorldDynamicObject worldDynamicObject;

    private FMOD.Studio.EventInstance eventInstance;

    private void Awake()
    {
        worldDynamicObject = GetComponent<WorldDynamicObject>();
        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }

        guidComponent = GetComponent<GUIDComponent>();

        eventInstance = RuntimeManager.CreateInstance(keyLoopSound);
        if (eventInstance.isValid())
        {
            // Attaching to the rigidbody makes the loop follow the orb as it moves.
            RuntimeManager.AttachInstanceToGameObject(eventInstance, transform, GetComponent<Rigidbody>());
            eventInstance.start();
        }
    }

    private void Start() 
    {
        Rigidbody rigidBody = GetComponent<Rigidbody>();
        if (rigidBody)
        {
            // Wakes the body so it settles under physics right after spawning.
            rigidBody.WakeUp();
        }
    }

    private void OnDestroy()
    {
        if (eventInstance.isValid())
        {
            eventInstance.stop(FMOD.Studio.STOP_MODE.IMMEDIATE);
        }
    }

    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        HawkNetworkBehaviour replacementNetworkBehaviour = replacementObject.GetNetworkBehaviour();
        if (replacementNetworkBehaviour)
        {
            GUIDComponent replacementGUIDComponent = replacementNetworkBehaviour.GetComponent<GUIDComponent>();
            if (replacementGUIDComponent && guidComponent)
            {
                // Without this copy a replacement would carry a different GUID and fail the
                // keyhole's string match.
                replacementGUIDComponent.SetGUID(guidComponent.GetGUID());
            }
        }
    }

    public GUIDComponent GetGUIDComponent()
    {
        return guidComponent;
    }
};
