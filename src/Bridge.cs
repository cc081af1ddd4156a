using HawkNetworking;
using UnityEngine;

/// <summary>
/// A drawbridge: its decks lift for a while to let boats through and then lower again. The server
/// runs the cycle and copies it to clients. Road traffic may cross only while it is fully closed.
/// </summary>
[DisallowMultipleComponent]
public class Bridge : HawkNetworkBehaviour
{
    private byte RPC_CLIENT_SET_OPEN;

    [SerializeField, Tooltip("Each deck lifts about its own local x axis")]
    private Transform[] decks = new Transform[0];

    [SerializeField]
    private float openAngle = 70f;

    [SerializeField, Tooltip("Degrees per second")]
    private float deckSpeed = 10f;

    [SerializeField]
    private float closedDuration = 120f;

    [SerializeField]
    private float openDuration = 30f;

    private Quaternion[] closedRotations;
    private bool bOpen;
    private float angle;
    private float stateTime;

    protected override void Awake()
    {
        base.Awake();

        closedRotations = new Quaternion[decks.Length];
        for (int i = 0; i < decks.Length; i++)
        {
            if (decks[i])
            {
                closedRotations[i] = decks[i].localRotation;
            }
        }
    }

    protected override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_SET_OPEN = networkObject.RegisterRPC(ClientSetOpen);
    }

    protected override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        stateTime = Time.time;
    }

    private void Update()
    {
        if (networkObject != null && networkObject.IsServer() &&
            Time.time - stateTime >= (bOpen ? openDuration : closedDuration))
        {
            SetOpen(!bOpen);
        }

        float targetAngle = bOpen ? openAngle : 0f;
        if (angle != targetAngle)
        {
            angle = Mathf.MoveTowards(angle, targetAngle, deckSpeed * Time.deltaTime);
            for (int i = 0; i < decks.Length; i++)
            {
                if (decks[i])
                {
                    decks[i].localRotation = closedRotations[i] * Quaternion.AngleAxis(angle, Vector3.right);
                }
            }
        }
    }

    private void SetOpen(bool bOpen)
    {
        this.bOpen = bOpen;
        stateTime = Time.time;

        // Buffered, so a player who joins later sees the bridge as it is.
        if (networkObject != null && networkObject.IsServer())
        {
            networkObject.SendRPC(RPC_CLIENT_SET_OPEN, true, RPCRecievers.EveryoneElse, bOpen);
        }
    }

    private void ClientSetOpen(HawkNetReader reader, HawkRPCInfo info)
    {
        if (networkObject.IsServer())
        {
            return;
        }

        SetOpen(reader.ReadBoolean());
    }

    /// <summary>
    /// True only while the decks are fully down; a bridge still lowering is not closed yet.
    /// </summary>
    public bool IsBridgeClosed()
    {
        return !bOpen && angle <= 0f;
    }
}
