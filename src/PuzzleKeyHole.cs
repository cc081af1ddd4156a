/*
 * Socket that locks a matching PuzzleKeyOrb in place with a FixedJoint. When an orb whose GUID
 * string equals keyGUID enters the trigger, it is ungrabbed, snapped to the trigger and jointed to
 * this body, and the attached events fire. Inside a chunk the joint becomes breakable after 1 s;
 * breaking it detaches the key and starts a cooldown. Outside a chunk the joint stays unbreakable
 * and the orb is moved into this scene. The server mirrors attach and detach state to clients by
 * RPC.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using HawkNetworking;
using FMODUnity;

[DisallowMultipleComponent]
[RequireComponent(typeof(Rigidbody))]
public class PuzzleKeyHole : HawkNetworkBehaviour
{
    /// <summary>
    /// Break force used once the joint has settled; the break interval is the cooldown in seconds
    /// before another key can attach.
    /// </summary>
    private const float BreakForce = 1000.0f;
    private const float BreakInterval = 2.0f;

    [SerializeField]
    [EventRef]
    private string keyAttachedSound = "event:/Objects/Objects_PuzzleJungleComplete";

    /// <summary>
    /// Compared as a string with the orb's GUID string.
    /// </summary>
    [SerializeField]
    private string keyGUID;

    [SerializeField]
    private ColliderTriggerEvent keyTrigger;

    [SerializeField]
    private bool bIsInChunk = true;

    [SerializeField]
    public UnityEvent onKeyAttached;

    [SerializeField]
    public UnityEvent onKeyDeattached;

    byte RPC_CLIENT_SET_KEY_ATTACHED;

    /// <summary>
    /// Non-null while a key is seated; it blocks other attachments until the joint breaks.
    /// </summary>
    private PuzzleKeyOrb puzzleKey;

    private float lastBreakTime;

    private FixedJoint joint;

    private bool bAttached;

    protected override void Awake()
    {
        base.Awake();
        if (keyTrigger)
        {
            keyTrigger.onTriggerEnter.AddListener(OnKeyTriggerEnter);
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_SET_KEY_ATTACHED = networkObject.RegisterRPC(ClientSetKeyAttached);
    }

    private void OnKeyTriggerEnter(ColliderTriggerEvent colliderTriggerEvent, Collider collider)
    {
        if(puzzleKey)
        {
            return;
        }

        WorldDynamicObject worldDynamicObject = UnityExtensions.GetComponentElseParent<WorldDynamicObject>(collider);
        // Outside a chunk, an original world object is only replaced and not attached on this
        // entry.
        if (worldDynamicObject && !bIsInChunk && worldDynamicObject.IsOrignalObject())
        {
            worldDynamicObject.ForceReplacement();
            return;
        }

        // Cooldown after a break: a joint broken at t=10 allows a new attachment from t=12.
        if (Time.time - lastBreakTime >= BreakInterval)
        {
            PuzzleKeyOrb puzzleKey = UnityExtensions.GetComponentElseParent<PuzzleKeyOrb>(collider);
            if (puzzleKey)
            {
                GUIDComponent guidComponent = puzzleKey.GetGUIDComponent();
                if (guidComponent && guidComponent.GetGUIDString() == keyGUID)
                {
                    this.puzzleKey = puzzleKey;

                    GrabStat grabStat = puzzleKey.GetComponent<GrabStat>();
                    if (grabStat)
                    {
                        // Releases players' grips before jointing, so hands do not pull against
                        // the joint.
                        grabStat.ForceUngrabAll();
                    }

                    Rigidbody rigidbody = puzzleKey.GetComponent<Rigidbody>();
                    if (rigidbody)
                    {
                        joint = gameObject.AddComponent<FixedJoint>();
                        if(joint)
                        {
                            // Sets both the rigidbody and the transform position so the key snaps
                            // at once, not on the next physics step.
                            rigidbody.position = keyTrigger.transform.position;
                            rigidbody.transform.position = keyTrigger.transform.position;
                            joint.connectedBody = rigidbody;
                            // Unbreakable at first, so the snap does not break the joint right
                            // away.
                            joint.breakForce = float.PositiveInfinity;
                            if (bIsInChunk)
                            {
                                StartCoroutine(ReduceBreakForce(joint));
                            }
                            else
                            {
                                if(worldDynamicObject)
                                {
                                    // Outside a chunk the joint stays unbreakable, and the object
                                    // is kept in this keyhole's scene instead of following chunk
                                    // changes.
                                    worldDynamicObject.SetAllowedSceneChanged(false);
                                    worldDynamicObject.SetMoveSceneOnChunkChanged(false);
                                    SceneManager.MoveGameObjectToScene(worldDynamicObject.gameObject, transform.gameObject.scene);
                                }
                            }
                        }
                        OnKeyAttached();
                    }
                }
            }
        }
    }

    private void OnKeyAttached()
    {
        bAttached = true;

        if (onKeyAttached != null)
        {
            onKeyAttached.Invoke();
        }

        RuntimeManager.PlayOneShot(keyAttachedSound, transform.position);
        if(networkObject != null && networkObject.IsServer())
        {
            // Only the server broadcasts; ClientSetKeyAttached returns early on the server.
            networkObject.SendRPC(RPC_CLIENT_SET_KEY_ATTACHED, true, RPCRecievers.ToClientsNetworkObjects, true);
        }
    }
    private void OnKeyDeattached()
    {
        bAttached = false;

        if (onKeyDeattached != null)
        {
            onKeyDeattached.Invoke();
        }

        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_KEY_ATTACHED, true, RPCRecievers.ToClientsNetworkObjects, false);
        }
    }

    private IEnumerator ReduceBreakForce(Joint joint)
    {
        yield return new WaitForSeconds(1.0f);
        if(joint)
        {
            joint.breakForce = BreakForce;
        }
    }

    /// <summary>
    /// Unity calls this when the joint on this object breaks, which can only happen after
    /// ReduceBreakForce has made it finite.
    /// </summary>
    private void OnJointBreak(float breakForce)
    {
        OnKeyDeattached();

        lastBreakTime = Time.time;
        // Clearing the key and stamping the time reopens the socket once the cooldown ends.
        puzzleKey = null;
    }

    void ClientSetKeyAttached(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        if (reader.ReadBoolean())
        {
            OnKeyAttached();
        }
        else
        {
            OnKeyDeattached();
        }
    }

    public bool IsKeyAttached()
    {
        return bAttached;
    }
};
