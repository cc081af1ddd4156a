/*
 * Food that animals eat down on the server until it is gone, with the result broadcast to every
 * client. Animals call Eat with a bite strength, and only the server subtracts it from a shared
 * health pool. When the pool drops to zero or below, the server sends one RPC to all clients with
 * the eating animal's network ID, then destroys the network object. Each client hides the food and
 * passes the resolved animal to OnFoodEaten, which subclasses override. onFoodDestroyed fires when
 * Unity destroys the component.
 */
using HawkNetworking;
using System;
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HawkNetworkBehaviour))]
public class Food : MonoBehaviour
{
    private byte RPC_CLIENT_ON_EATEN;

    public Action<Food> onFoodDestroyed;

    private HawkNetworkBehaviour networkBehaviour;

    private HawkNetworkObject networkObject;

    private float eatHealth = 100.0f;

    private float radius;

    private void Awake()
    {
        networkBehaviour = GetComponent<HawkNetworkBehaviour>();
        networkBehaviour.networkStart.AddCallback(NetworkStart);
        networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);

        MeshRenderer meshRenderer = GetComponent<MeshRenderer>();
        if (meshRenderer)
        {
            Vector3 extents = meshRenderer.bounds.extents;
            extents.y = 0;

            // Eat radius is the horizontal half-diagonal of the mesh bounds plus a margin.
            // Example: extents (1, 5, 1) become (1, 0, 1), magnitude 1.414, radius 1.714. Without
            // a MeshRenderer the radius stays 0.
            radius = extents.magnitude + 0.3f;
        }
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_ON_EATEN = networkObject.RegisterRPC(ClientOnEaten);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    public void Eat(float eatPower, Animal animal)
    {
        // Clients, missing animals and already-finished food return early, so the eaten RPC and
        // Destroy run at most once per food.
        if (networkObject == null || !networkObject.IsServer() || !animal || eatHealth <= 0)
        {
            return;
        }

        // Example: with 100 health and eatPower 30, health goes 70, 40, 10, then -20, so the
        // fourth bite finishes it.
        eatHealth -= eatPower;
        if (eatHealth <= 0)
        {
            networkObject.SendRPC(RPC_CLIENT_ON_EATEN, RPCRecievers.All, animal.networkObject.GetNetworkID());
            networkObject.Destroy(2);
        }
    }

    protected virtual void OnFoodEaten(Animal animal)
    {
    }

    private void OnDestroy()
    {
        onFoodDestroyed?.Invoke(this);
    }

    private void ClientOnEaten(HawkNetReader reader, HawkRPCInfo info)
    {
        gameObject.SetActive(false);

        // The ID from the server is looked up locally. If it doesn't resolve to an Animal, the
        // food stays hidden but OnFoodEaten is skipped.
        Animal animal = HawkNetworkManager.DefaultInstance.FindNetworkBehaviour(reader.ReadUInt32()) as Animal;
        if (animal)
        {
            OnFoodEaten(animal);
        }
    }

    public HawkNetworkObject GetNetworkObject()
    {
        return networkObject;
    }

    public float GetEatRadius()
    {
        return radius;
    }
}
