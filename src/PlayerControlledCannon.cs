/*
 * Server-driven cannon. On each physics step on the server, it takes the driver's latest aim
 * input, or an empty input when nobody drives, turns the yaw and pitch rigidbodies toward the
 * target angles and may fire. Firing spawns a networked projectile at the fire point, gives it the
 * cannon's velocity, schedules its destruction, credits the driver as last grabber and tells every
 * peer to play the fire sound. Network start and RPC registration arrive through the
 * HawkNetworkBehaviour hooked in Awake, so nothing is simulated until networkObject is set.
 */
using UnityEngine;
using HawkNetworking;
using FMODUnity;
using FMOD.Studio;

[DisallowMultipleComponent]
[RequireComponent(typeof(ActionEnterExitInteract))]
[RequireComponent(typeof(PlayerControlledCannonInput))]
public class PlayerControlledCannon : MonoBehaviour
{
    /// <summary>
    /// Slerp rate per second: each step moves fixedDeltaTime * 10 of the way, e.g. 0.2 of the
    /// remaining angle with a 0.02 s step.
    /// </summary>
    private const float Slerp = 10f;
    private const float ShootInterval = 1f;
    private const float DestroyAfter = 5f;
    
    /// <summary>
    /// RPC id assigned in RegisterRPCs and used to broadcast the fire sound.
    /// </summary>
    private byte RPC_CLIENT_FIRE;
    
    public System.Action<HawkNetworkBehaviour> onCannonFired;
    
    [SerializeField]
    private GameObject prefabToFire;

    [SerializeField]
    private Transform prefabFirePoint;

    private new Rigidbody rigidbody;
    
    [SerializeField]
    private Rigidbody lookUpDownRigidbody;

    [SerializeField]
    private float minLookX = -16f;

    [SerializeField]
    private float maxLookX = 16f;
    
    [SerializeField]
    private Rigidbody lookLeftRightRigidbody;

    [SerializeField]
    [EventRef]
    private string fireSound = "event:/Objects/Objects_PaperCannon";

    private HawkNetworkBehaviour networkBehaviour;
    private HawkNetworkObject networkObject;
    
    private PlayerControlledCannonInput cannonInput;
    private ActionEnterExitInteract actionEnterExitInteract;
    
    private float lastShootTime;
    
    private void Awake()
    {
        networkBehaviour = gameObject.GetComponentElseParent<HawkNetworkBehaviour>();
        if (networkBehaviour)
        {
            networkBehaviour.networkStart.AddCallback(NetworkStart);
            networkBehaviour.registerRPCs.AddCallback(RegisterRPCs);
        }

        rigidbody = gameObject.GetComponentElseParent<Rigidbody>();
        cannonInput = GetComponent<PlayerControlledCannonInput>();
        actionEnterExitInteract = GetComponent<ActionEnterExitInteract>();

        if (networkBehaviour)
        {
            // Turns off collisions between every pair of colliders under the network object, so
            // the cannon's parts do not collide with each other.
            Collider[] colliders = networkBehaviour.GetComponentsInChildren<Collider>();
            foreach (Collider colA in colliders)
            {
                foreach (Collider colB in colliders)
                {
                    Physics.IgnoreCollision(colA, colB);
                }
            }
        }
    }

    private void NetworkStart(HawkNetworkObject networkObject)
    {
        this.networkObject = networkObject;
    }

    private void RegisterRPCs(HawkNetworkObject networkObject)
    {
        RPC_CLIENT_FIRE = networkObject.RegisterRPC(ClientOnFire);
    }

    private void FixedUpdate()
    {
        if (networkObject == null)
        {
            return;
        }

        // Only the server simulates; on clients this method does nothing.
        if (networkObject.IsServer())
        {
            if (actionEnterExitInteract && actionEnterExitInteract.GetDriverController())
            {
                if (cannonInput)
                {
                    ControlledCannonInput input = cannonInput.GetLatestInput();
                    SimulateInput(input);
                }
            }
            else
            {
                // With no driver, a default input (both angles 0, fire off) swings the cannon back
                // toward yaw 0 and pitch 0 and never fires.
                ControlledCannonInput emptyInput = new ControlledCannonInput();
                SimulateInput(emptyInput);
            }
        }
    }

    private void SimulateInput(ControlledCannonInput input)
    {
        if (lookLeftRightRigidbody)
        {
            // Keeps the current x and z angles and replaces only the yaw.
            Vector3 localEuler = lookLeftRightRigidbody.rotation.eulerAngles;
            localEuler.y = input.cameraY;
            Quaternion rotation = Quaternion.Euler(localEuler);
            lookLeftRightRigidbody.MoveRotation(Quaternion.Slerp(lookLeftRightRigidbody.rotation, rotation, Time.fixedDeltaTime * Slerp));
        }
        
        if (lookUpDownRigidbody)
        {
            // Camera pitch is negated, then clamped: cameraX 30 becomes -30, then -16 with the
            // default limits.
            float lookX = Mathf.Clamp(input.cameraX * -1f, minLookX, maxLookX);
            Vector3 localEuler = lookUpDownRigidbody.rotation.eulerAngles;
            localEuler.x = lookX;
            Quaternion rotation = Quaternion.Euler(localEuler);
            lookUpDownRigidbody.MoveRotation(Quaternion.Slerp(lookUpDownRigidbody.rotation, rotation, Time.fixedDeltaTime * Slerp));
        }

        if (input.bFire)
        {
            // Fires at most once per ShootInterval of game time; lastShootTime is set in Fire,
            // after its null checks pass.
            if (Time.time - lastShootTime >= ShootInterval)
            {
                Fire();
            }
        }
    }

    private void Fire()
    {
        if (!prefabFirePoint || !prefabToFire || !actionEnterExitInteract)
        {
            return;
        }
        
        lastShootTime = Time.time;
        // The setup callback receives the spawned behaviour; the fire sound RPC goes out only if
        // both the projectile and the cannon have a rigidbody.
        NetworkPrefab
            .SpawnNetworkPrefab(
                prefabToFire, 
                networkBehaviour =>
                {
                    if (networkBehaviour && rigidbody)
                    {
                        Rigidbody childRigidbody = networkBehaviour.GetComponent<Rigidbody>();
                        if (childRigidbody)
                        {
                            if (networkBehaviour.networkObject != null)
                            {
                                // Spawned projectiles are destroyed DestroyAfter seconds after
                                // firing.
                                networkBehaviour.networkObject.Destroy(DestroyAfter);
                            }

                            // Copies the cannon body's current velocity; no launch force is added
                            // here.
                            childRigidbody.velocity = rigidbody.velocity;

                            onCannonFired?.Invoke(networkBehaviour);
                            DynamicObject dynamicObject = networkBehaviour as DynamicObject;
                            if (dynamicObject)
                            {
                                // Credits the current driver as the projectile's last grabber.
                                dynamicObject.SetLastGrabber(actionEnterExitInteract.GetDriverController());
                            }
                            
                            networkObject.SendRPC(RPC_CLIENT_FIRE, RPCRecievers.Everyone);
                        }
                    }
                },
                prefabFirePoint.transform.position,
                prefabFirePoint.transform.rotation);
    }

    private void ClientOnFire(HawkNetReader reader, HawkRPCInfo info)
    {
        RuntimeManager.PlayOneShotAttached(fireSound, gameObject);
    }

    public ActionEnterExitInteract GetActionInteract()
    {
        return actionEnterExitInteract;
    }
}
