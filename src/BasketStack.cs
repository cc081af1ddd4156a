/*
 * Lets a player pull a basket off a networked stack by grabbing it. A grab spawns a new basket one
 * unit above the stack and forces the grabbing hand onto the basket's Handle child. When a
 * replacement prefab is set, it also spawns a fresh stack at the same pose in the same scene and
 * switches off collisions between old and new colliders. The old stack then hides itself, the
 * server destroys it a second later, and an RPC tells other peers to hide it too, after the
 * replacement exists when there is one. A stack cannot be grabbed for its first two seconds.
 */
#region

using HawkNetworking;
using UnityEngine;
using UnityEngine.SceneManagement;

#endregion

[RequireComponent(typeof(MeshFilter))]
[RequireComponent(typeof(ToolChunkSorter))]
[DisallowMultipleComponent]
public class BasketStack : HawkNetworkBehaviour, IGrabInteract
{
    private byte RPC_CLIENT_REPLACE_BASKET_STACK;

    [SerializeField]
    private GameObject basketPrefab;

    [SerializeField]
    private BasketStack replaceStackPrefab;

    /// <summary>
    /// Time of Awake, used by IsGrabable for the two second delay.
    /// </summary>
    private float time;

    protected override void Awake()
    {
        base.Awake();

        time = Time.time;
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_REPLACE_BASKET_STACK = networkObject.RegisterRPC(ClientReplaceBasketStack);
    }

    public void OnPlayerArmGrab(PlayerCharacter character, RagdollHandJoint handJoint)
    {
        if (networkObject != null)
        {
            if (basketPrefab)
            {
                NetworkPrefab.SpawnNetworkPrefab(basketPrefab, basketObject =>
                {
                    if (basketObject)
                    {
                        // Looks up a direct child named Handle; without one the basket still
                        // spawns but is not placed in the hand.
                        var handle = basketObject.transform.Find("Handle");

                        if (handle)
                        {
                            handJoint.ForceGrab(basketObject.gameObject, handle.localPosition, true);
                        }
                    }
                }, transform.position + Vector3.up, Quaternion.identity, null, true, false, false);
            }

            if (replaceStackPrefab)
            {
                NetworkPrefab.SpawnNetworkPrefab(replaceStackPrefab.gameObject, replaceBasketBehaviour =>
                {
                    if (replaceBasketBehaviour)
                    {
                        // Puts the replacement in the old stack's scene.
                        SceneManager.MoveGameObjectToScene(replaceBasketBehaviour.gameObject, gameObject.scene);

                        var basketNetID = replaceBasketBehaviour.networkObject.GetNetworkID();

                        // Skips the collider pairing if this stack's object is already destroyed
                        // when the callback runs.
                        if (gameObject)
                        {
                            var colliderArray = gameObject.GetComponentsInChildren<Collider>();
                            var replaceBasketColliders =
                                replaceBasketBehaviour.GetComponentsInChildren<Collider>();

                            // Every pair of an old collider and a new collider is set to ignore
                            // each other, since both stacks overlap at the same pose; for example,
                            // 3 and 4 colliders give 12 calls.
                            for (int i = 0; i < colliderArray.Length; i++)
                            {
                                for (int j = 0; j < replaceBasketColliders.Length; j++)
                                {
                                    Physics.IgnoreCollision(colliderArray[i], replaceBasketColliders[j], true);
                                }
                            }
                        }

                        // Other peers receive true plus the replacement id; the local peer removes
                        // itself right after.
                        networkObject.SendRPC(RPC_CLIENT_REPLACE_BASKET_STACK, RPCRecievers.Others, true,
                            basketNetID);
                        OnBasketRemoved();
                    }
                }, transform.position, transform.rotation, null, false, true, false);
            }
            else
            {
                // Without a replacement prefab, peers get false and hide the stack at once.
                OnBasketRemoved();
                networkObject.SendRPC(RPC_CLIENT_REPLACE_BASKET_STACK, RPCRecievers.Others, false);
            }
        }
    }

    public void OnPlayerArmRelease(PlayerCharacter character, RagdollHandJoint handJoint)
    {
    }

    public bool IsGrabable()
    {
        // Example: a stack created at time 10 is grabbable from time 12 on.
        return Time.time - time >= 2f;
    }

    private void OnBasketRemoved()
    {
        if (networkObject == null)
        {
            return;
        }

        // Hides the stack immediately on every peer; only the server schedules the network
        // destroy.
        gameObject.SetActive(false);

        if (networkObject.IsServer())
        {
            networkObject.Destroy(1f);
        }
    }

    private void ClientReplaceBasketStack(HawkNetReader reader, HawkRPCInfo info)
    {
        if (reader.ReadBoolean())
        {
            var stackBasketNetID = reader.ReadUInt32();

            // Keeps the old stack visible until the replacement is known on this client, then
            // hides it.
            StartCoroutine(NetworkCoroutine.WaitUntillNetworkObjectAvaliable(stackBasketNetID, x => { OnBasketRemoved(); }));
        }
        else
        {
            OnBasketRemoved();
        }
    }
}
