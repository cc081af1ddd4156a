/*
 * Runs a looping conveyor of props. The server picks a random idle prop at a fixed interval and
 * broadcasts its slot in props. Every peer, the server included, then places that prop at
 * startTransform and activates it. Each peer moves active props toward endTransform every frame
 * and returns them to the idle pool once they arrive.
 */
using System.Collections.Generic;
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class FakeRandomConveyorBelt : HawkNetworkBehaviour
{
    [SerializeField]
    private float pushAtInterval = 1f;

    [SerializeField]
    private GameObject[] props;

    [SerializeField]
    private ConveyorBeltPlatform conveyorBelt;

    [SerializeField]
    private Transform startTransform;

    [SerializeField]
    private Transform endTransform;

    [SerializeField]
    private bool bOverrideConveyorSpeed;

    [SerializeField]
    private float overrideConveyorSpeed;

    /// <summary>
    /// Props that are currently riding the belt; they are moved every frame in Update.
    /// </summary>
    private List<GameObject> activeProps = new List<GameObject>();

    /// <summary>
    /// Idle props that can be sent next; this is filled with every entry of props in NetworkStart.
    /// </summary>
    private List<GameObject> readyProps = new List<GameObject>();

    /// <summary>
    /// Time of the server's last send attempt, compared against pushAtInterval.
    /// </summary>
    private float time;

    private byte RPC_CLIENT_PUT_ON_CONVERYOR_BELT;

    protected override void Awake()
    {
        base.Awake();
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);
        readyProps.AddRange(props);
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);
        RPC_CLIENT_PUT_ON_CONVERYOR_BELT = networkObject.RegisterRPC(ClientPutOnConveryorBelt);
    }

    private void Update()
    {
        // The loop runs backwards so that RemoveAt(i) does not shift the elements not yet visited.
        for (int i = activeProps.Count - 1; i >= 0; i--)
        {
            // The offset is taken before the move, so arrival is judged on the distance at the
            // start of the frame.
            Vector3 toEnd = endTransform.position - activeProps[i].transform.position;
            if (bOverrideConveyorSpeed)
            {
                activeProps[i].transform.position += toEnd.normalized * overrideConveyorSpeed * Time.deltaTime;
            }
            else
            {
                activeProps[i].transform.position += toEnd.normalized * conveyorBelt.GetCurrentSpeed() * Time.deltaTime;
            }
            // A prop closer than 0.1 units to the end is hidden and returned to the ready pool.
            if (toEnd.magnitude < 0.1f)
            {
                activeProps[i].SetActive(value: false);
                readyProps.Add(activeProps[i]);
                activeProps.RemoveAt(i);
            }
        }
        if (networkObject == null || !networkObject.IsServer() || !(Time.time - time >= pushAtInterval))
        {
            return;
        }
        // The timer restarts even when no prop is ready, so the next attempt waits another full
        // interval.
        time = Time.time;
        if (readyProps.Count <= 0)
        {
            return;
        }
        int index = Random.Range(0, readyProps.Count);
        GameObject item = readyProps[index];
        // The RPC carries the prop's slot in the fixed props array, not its position in
        // readyProps, because readyProps is reordered as props come and go.
        int propIndex = 0;
        while (propIndex < props.Length && !(props[propIndex] == item))
        {
            propIndex++;
        }
        networkObject.SendRPC(RPC_CLIENT_PUT_ON_CONVERYOR_BELT, RPCRecievers.All, (byte)propIndex);
    }

    private void ClientPutOnConveryorBelt(HawkNetReader reader, HawkRPCInfo info)
    {
        byte propIndex = reader.ReadByte();
        GameObject prop = props[propIndex];
        if (prop && startTransform)
        {
            prop.transform.position = startTransform.position;
            prop.SetActive(value: true);
            activeProps.Add(prop);
            readyProps.Remove(prop);
        }
    }
}
