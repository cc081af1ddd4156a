using HawkNetworking;
using UnityEngine;

/// <summary>
/// Walks between nodes of a NodeNavigationArea; the server picks nodes and clients are told the
/// index to follow.
/// </summary>
public class AnimalNavigationNodeAi : AnimalAi
{
    [SerializeField]
    private float nextNodeIntervalMin = 2.0f;
    [SerializeField]
    private float nextNodeIntervalMax = 5.0f;
    [SerializeField]
    private bool bServerMovementOnly;

    private float lastNodePickTime;
    private float nextNodeInterval;
    private Food foodNode;

    protected override void Awake()
    {
        base.Awake();

        this.nextNodeInterval = UnityEngine.Random.Range(this.nextNodeIntervalMin, this.nextNodeIntervalMax);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        this.RPC_CLIENT_SET_NODE = networkObject.RegisterRPC(this.ClientSetNode);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Disable NavMeshAgent on clients if we're server movement only.
        if (!networkObject.IsServer() && this.agent)
        {
            // Clients keep their agent only when they steer locally from the node index sent by
            // RPC.
            this.agent.enabled = !this.bServerMovementOnly;
        }
    }

    protected override void Update()
    {
        base.Update();

        if (this.networkObject == null)
        {
            return;
        }

        if (this.networkObject.IsServer())
        {
            // Only the server picks nodes, so all players share one schedule.
            if ((Time.time - this.lastNodePickTime) >= this.nextNodeInterval)
            {
                this.lastNodePickTime = Time.time;
                this.NextNode();
            }
        }

        // Try to eat food if our next node has food.
        if (this.foodNode && this.agent.remainingDistance <= this.foodNode.GetEatRadius())
        {
            // A speed of 0.5 or less counts as arrived, so the eat animation does not play while
            // still walking.
            if (this.agent.velocity.magnitude <= 0.5f)
            {
                // For animations to work properly, we also check if our NavMeshAgent is
                // stopped and assume that we're eating.
                this.EatFood(foodNode);
                return;
            }
        }

        this.EatFood(null);
    }

    private void NextNode()
    {
        if (this.networkObject == null || !this.networkObject.IsServer())
        {
            return;
        }

        NodeNavigationArea navigationArea = this.navigationArea as NodeNavigationArea;

        // Tell everyone where our new node position is.
        if (navigationArea)
        {
            // Give us some extra time to go to our next node.
            this.nextNodeInterval = UnityEngine.Random.Range(this.nextNodeIntervalMin, this.nextNodeIntervalMax);

            // Without bServerMovementOnly, the server moves through the RPC handler like everyone
            // else.
            int nextNodeIndex = navigationArea.GetRandomNodeIndex(this.gameObject);

            if (!this.bServerMovementOnly)
            {
                // Tell everyone.
                this.networkObject.SendRPC(this.RPC_CLIENT_SET_NODE, RPCRecievers.All, (ushort)nextNodeIndex);
            }
        }
    }

    private byte RPC_CLIENT_SET_NODE;

    private void ClientSetNode(HawkNetReader reader, HawkRPCInfo info)
    {
        int nextNodeIndex = reader.ReadUInt16();

        NodeNavigationArea navigationArea = this.navigationArea as NodeNavigationArea;

        if (navigationArea)
        {
            // Reset our food node.
            this.foodNode = null;

            Transform nextNodeTransform = navigationArea.GetNodeByIndex(this.gameObject, nextNodeIndex);

            if (nextNodeTransform)
            {
                // Setting a destination can throw, and the error is logged so food lookup still
                // runs.
                try
                {
                    // Navigate to node.
                    if (this.agent && this.agent.isOnNavMesh)
                    {
                        this.agent.destination = nextNodeTransform.position;
                    }
                }
                catch (System.Exception exception)
                {
                    Debug.LogError(exception.ToString(), this.gameObject);
                }

                // Child foods are not cached so keep GetComponent here.
                // Save us some milliseconds.
                if (this.animal.IsAllowedToEat())
                {
                    this.foodNode = nextNodeTransform.GetComponent<Food>();
                }
            }
        }
    }
}
