/*
 * Syncs a free camera's transform across the network. It hooks the FreeCamera callbacks on the
 * same object, so it needs that component to be present. On the owner, each FixedUpdate copies the
 * player's gameplay camera pose and sends it to other players unreliably, at most every 0.1
 * seconds. On other machines, ClientUpdateMovement stores the latest received pose. FixedUpdate
 * then eases toward that pose, snapping to it only the first time.
 */
using HawkNetworking;
using UnityEngine;

[DisallowMultipleComponent]
public class FreeCameraMovement : MonoBehaviour
{
    /// <summary>
    /// Fraction rate for smoothing. Inside FixedUpdate, Time.deltaTime is the fixed step. At a 0.02
    /// s step, each tick closes 20% of the remaining gap.
    /// </summary>
    private const float ClientMovementLerp = 10;

    private const float SendMovementUpdateInterval = 0.1f;

    private byte RPC_CLIENT_UPDATE_MOVEMENT;

    private FreeCamera freeCamera;

    private HawkNetworkObject networkObject;

    private Vector3 clientPosition;

    private Quaternion clientRotation;

    /// <summary>
    /// Stays false until a pose arrives, which keeps remote copies from drifting toward the default
    /// zero pose.
    /// </summary>
    private bool bRecievedInitial = false;

    private float time;

    private void Awake()
    {
        freeCamera = GetComponent<FreeCamera>();
        freeCamera.networkStart.AddCallback(NetworkStart);
        freeCamera.registerRPCs.AddCallback(RegisterRPCs);
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_UPDATE_MOVEMENT = networkObject.RegisterRPC(ClientUpdateMovement);
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        UpdateMovement();
    }

    private void UpdateMovement()
    {
        if (networkObject.IsOwner())
        {
            GameplayCamera gameplayCamera = freeCamera.GetGameplayCamera();
            if (gameplayCamera)
            {
                transform.SetPositionAndRotation(gameplayCamera.transform.position, gameplayCamera.transform.rotation);

                // Throttles sends to roughly ten per second. Since time starts at 0, the first
                // send happens once Time.time reaches 0.1.
                if (Time.time - time >= SendMovementUpdateInterval)
                {
                    time = Time.time;
                    // The update goes to every other connected player.
                    networkObject.SendRPCUnreliable(RPC_CLIENT_UPDATE_MOVEMENT, RPCRecievers.Others, transform.position, transform.rotation);
                }
            }
        }
        else if (bRecievedInitial)
        {
            // Position and rotation ease toward the target at the same rate, so lost unreliable
            // packets just delay convergence.
            transform.position = Vector3.Lerp(transform.position, clientPosition, Time.deltaTime * ClientMovementLerp);
            transform.rotation = Quaternion.Slerp(transform.rotation, clientRotation, Time.deltaTime * ClientMovementLerp);
        }
    }

    private void ClientUpdateMovement(HawkNetReader reader, HawkRPCInfo info)
    {
        clientPosition = reader.ReadVector3();
        clientRotation = reader.ReadQuaternion();

        // The first pose is applied directly, so the camera doesn't visibly slide in from its
        // spawn position.
        if (!bRecievedInitial)
        {
            transform.SetPositionAndRotation(clientPosition, clientRotation);
        }

        bRecievedInitial = true;
    }
}
