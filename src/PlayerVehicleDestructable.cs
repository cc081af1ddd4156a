using HawkNetworking;
using UnityEngine;

/// <summary>
/// A network sub behviour that manages the destruction of a player destruction
/// </summary>
public class PlayerVehicleDestructable : HawkNetworkSubBehaviour, IExplode
{
    /// <summary>
    /// The vehicleInitalHealth is the start of this vehicle's health
    /// </summary>
    [SerializeField] private short vehicleInitalHealth = 100;

    /// <summary>
    /// The damage multipiler for any vehicles to damage this 
    /// </summary>
    private const float DamageMul = 1.0f;

    /// <summary>
    /// The crash interval that this vehicle calculates what it will do for each crash
    /// </summary>
    private const float CrashInterval = 0.5f;

    /// <summary>
    /// The max amount of force this vehicle can take
    /// </summary>
    private const short MaxDamage = 10;

    /// <summary>
    /// The crash mask for the vehicle
    /// </summary>    
    private static int CrashMask;

    private byte RPC_CLIENT_UPDATE_HEALTH = 0;
    private byte RPC_CLIENT_RESET_VEHICLE = 0;

    // The health of this vehicle
    private short vehicleHealth;

    // The player vehicle of this script
    private PlayerVehicle vehicle;

    /// <summary>
    /// The time between crash calculations in the network
    /// </summary>
    private float damageTime;

    /// <summary>
    /// The crash interval timer
    /// </summary>
    private float crashTime;

    // Whether this vehicle is indestructable
    private bool bIsIndestructable = false;

    // The movement component on this vehicle
    private PlayerVehicleMovement movement;

    // The road destructable stage
    protected RoadDestructableStage currentDestructableStage = RoadDestructableStage.Fine;

    protected virtual void Awake ()
    {
        // Setup the vehicle health
        vehicleHealth = vehicleInitalHealth;

        // If the layer mask is unintialized
        if (CrashMask == 0)
        {
            // Static and shared by all instances: collisions with the Ragdoll and DynamicObject
            // layers cause no damage. It is computed once, when it is still zero.
            CrashMask = ~LayerMask.GetMask("Ragdoll", "DynamicObject");
        }
    }

    public override void RegisterRPCs(HawkNetworkObject networkObject)
    {
        base.RegisterRPCs(networkObject);

        RPC_CLIENT_UPDATE_HEALTH = networkObject.RegisterRPC(ClientUpdateHealth);
        RPC_CLIENT_RESET_VEHICLE = networkObject.RegisterRPC(ClientResetVehicle);
    }

    public override void NetworkStart(HawkNetworkObject networkObject)
    {
        base.NetworkStart(networkObject);

        // Cache the player vehicle properties
        vehicle = GetComponent<PlayerVehicle>();

        // Listen for the vehicle enabled changes
        vehicle.onVehicleEnabledChanged += OnVehicleEnabledChanged;

        // Listen for the is indestructable changes
        vehicle.onIndestructableChanged += OnIndestructableChanged;

        // Whether the vehicle is indestructable by default
        bIsIndestructable = vehicle.IsIndestructable();

        // Cache the movement vehicle only needed on clients
        movement = GetComponent<PlayerVehicleMovement>();

        // Attach a new listener for when the vehicle gets replaced
        WorldDynamicObject worldDynamicObject = GetComponent<WorldDynamicObject>();

        // If there is a world dynamic object
        if (worldDynamicObject)
        {
            worldDynamicObject.onReplacement += OnReplacement;
        }
    }

    /// <summary>
    /// Callback function that is called the vehicle when the object it's inherited from is replaced.
    /// It will then copy this object's destruction over to the latest
    /// </summary>
    /// <param name="replacementObject">The network object responsible for replacing the vehicle</param>
    private void OnReplacement(HawkNetworkObject replacementObject)
    {
        // Get the replacement object's destructable
        PlayerVehicleDestructable replacement = replacementObject.GetNetworkBehaviour().GetComponent<PlayerVehicleDestructable>();

        // If there is a replacement destructable script (should)
        if (replacement)
        {
            // Call the replacement template callback
            OnVehicleReplacement(replacement);

            // Replace this vehicle's health
            replacement.vehicleHealth = this.vehicleHealth;

            // Update everyone's on the replacements health
            replacement.ServerSendHealth();

            // Call the replacement object's OnHealthUpdated template
            replacement.OnHealthUpdated(this.vehicleHealth);
        }
    }

    /// <summary>
    /// Callback function for derived classes who wish to override the replacement callback
    /// </summary>
    /// <param name="replacement">The destructable of the the replacement vehicle</param>
    protected virtual void OnVehicleReplacement (PlayerVehicleDestructable replacement)
    {

    }

    /// <summary>
    /// Callback function for when the state of the vehicle destructability is changed
    /// </summary>
    /// <param name="playerVehicle">The player vehicle that is the sender for this call back function</param>
    /// <param name="bIsIndestructable">Whether the vehicle is indestructable or not</param>
    private void OnIndestructableChanged (PlayerVehicle playerVehicle, bool bIsIndestructable)
    {
        // Cache the vehicle's indestructability
        this.bIsIndestructable = bIsIndestructable;

        // If the vehicle is now indestructable
        if (bIsIndestructable && networkObject != null && networkObject.IsServer())
        {
            // Force reset the vehicle if it is indestructable
            ServerResetVehicle();
        }
    }

    protected virtual void OnVehicleEnabledChanged(bool bVehicleEnabled)
    {

    }

    protected virtual void OnHealthUpdated(short health)
    {
        // Update the destruction stage
        UpdteDesturctionStage(health);
    }

    /// <summary>
    /// Server side:
    /// Resets the vehicle by the health back to initial values
    /// </summary>
    public void ServerResetVehicle()
    {
        // If there is no network object or the object is not server
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // Set the vehicle's health back to initial values
        vehicleHealth = vehicleInitalHealth;

        // Call the reset vehicle function
        ResetVehicle();

        // Call the reset vehicle RPC for any clients joining the game
        networkObject.SendRPC(RPC_CLIENT_RESET_VEHICLE, RPCRecievers.JoiningUsers);

        // Make all the clients reset the health
        networkObject.SendRPC(RPC_CLIENT_UPDATE_HEALTH, true, RPCRecievers.TargetAll, vehicleHealth);

        // Update it locally
        OnHealthUpdated(vehicleHealth);
    }

    /// <summary>
    /// Resets the vehicle health
    /// </summary>
    private void ResetVehicle()
    {
        // Update it locally
        OnResetVehicle();
    }

    protected virtual void OnResetVehicle()
    {

    }

    private void UpdteDesturctionStage(short health)
    {
        // If our health is greater than 75%
        if (health > 75)
        {
            // Flag that we are at the perfect shape, Mariachi!
            currentDestructableStage = RoadDestructableStage.Fine;
        }
        // If our health drops formally to 75%
        else if (health <= 75 && health > 50)
        {
            // We are a minor damaged overtop of a road
            currentDestructableStage = RoadDestructableStage.MinorDamaged;
        }
        // If our health drops formally to half health
        else if (health <= 50 && health > 30)
        {
            // We are now fully damaged
            currentDestructableStage = RoadDestructableStage.Damaged;
        }
        // If our health drops mallicously to 30%
        else if (health <= 30 && health > 0)
        {
            // We are severely damaged and about to become destroyed
            currentDestructableStage = RoadDestructableStage.VeryDamaged;
        }
        // Otherwise, we're totally destroyed
        else
        {
            // So thats it, we become destroyed (and no longer exist)
            currentDestructableStage = RoadDestructableStage.Destroyed;
        }   
    }

    public void Explode(ExplodeData data)
    {
         // Calculate the damage
        float damage = data.CalculateForce(transform);

        // Damage this vehicle
        ServerDamage((short)damage, false, true);
    }

    /// <summary>
    /// Server side: 
    /// Dents the vehicle's health
    /// </summary>
    /// <param name="damage">The damage to dent the vehicle's health. This is capped at 10 * DamageMul</param>
    /// <param name="bLimit">Must the damage be limited to 10 * DamageMul</param>
    public void ServerDamage(short damage, bool bLimit = true, bool bForceSend = false)
    {
        // If there is no network object or this is not the server
        if (networkObject == null || networkObject.IsServer() == false)
        {
            return;
        }

        // If this vehicle is indestructable
        if (bIsIndestructable)
        {
            return;
        }

        // If the damage is greater than 0
        if (damage > 0)
        {
            // If we must limit the damage to 10 * DamageMul
            if (bLimit)
            {
                // Clamp the damage
                damage = (short)Mathf.Clamp(damage, 0, MaxDamage);
            }

            // If it has been crash interval since the last damage / forced to send
            if (bForceSend || Time.time - damageTime >= CrashInterval)
            {
                // Update the damage time
                damageTime = Time.time;

                // Add the damage mul
                damage = (short)(damage * DamageMul);

                // Remove the health
                vehicleHealth -= damage;

                // Force the vehicle's health to be above 0. 
                vehicleHealth = (short)Mathf.Clamp(vehicleHealth, 0, short.MaxValue);

                // Update it locally
                OnHealthUpdated(vehicleHealth);

                // USE MY DAMAGE, LIKE A SHAMAN \o/ 
                ServerSendHealth();
            }
        }
    }

    /// <summary>
    /// Server side: 
    /// Send this boat's health to all clients
    /// </summary>
    private void ServerSendHealth()
    {
        // If there is no network object or the object is not server
        if (networkObject == null || networkObject.IsServer() == false)
        {
            // Do nothing (should never happen)
            return;
        }

        // Send the health to all clients
        networkObject.SendRPC(RPC_CLIENT_UPDATE_HEALTH, true, RPCRecievers.TargetAll, vehicleHealth);
    }

    protected virtual void OnCrashEvent(float impact)
    {

    }

    /// <summary>
    /// Called when this vehicle has hit something
    /// </summary>
    /// <param name="collision">The event that contains the collision</param>
    protected virtual void OnCollisionEnter(Collision collision)
    {
        // Get the boats relative speed
        float relativeSpeed = collision.relativeVelocity.magnitude;

        // If the collided object is not active in the hierarchy
        if (!collision.collider.gameObject.activeInHierarchy)
        {
            return;
        }

        int layerNumber = collision.gameObject.layer;

        if((CrashMask & (1 << layerNumber)) == 0)
        {
            return;
        }
        // If we have points of impact and it's not a child of this object
        if (collision.contactCount > 0 && !collision.collider.transform.IsChildOf(transform) && movement)
        {
            // Anything with a DynamicObject on it or a parent deals no damage.
            if(collision.collider.GetComponentElseParent<DynamicObject>())
            {
                // Can't collide with this object
                return;
            }
            // The speed cannot be less than 1
            if (relativeSpeed >= 1.0f)
            {
                // Get the relative speed normalized
                Vector3 relativeVelocityNormalized = collision.relativeVelocity.normalized;

                // Use the first contact point
                ContactPoint firstContactPoint = collision.GetContact(0);

                // If the relative speed direction is pointed at this point
                if (Vector3.Dot(relativeVelocityNormalized, firstContactPoint.normal) >= 0.5f)
                {
                    // If the crash timer interval has exceeded
                    if (Time.time - crashTime >= CrashInterval)
                    {
                        // Reset the interval
                        crashTime = Time.time;

                        // If the object is a vehicle
                        PlayerVehicleDestructable relativeDestructable = firstContactPoint.otherCollider.GetComponentElseParent<PlayerVehicleDestructable>();

                        if (relativeDestructable)
                        {
                            // Damage the relative vehicle with our relative speed
                            relativeDestructable.ServerDamage((short)relativeSpeed);

                            // Reduce our damage by 50% and damage dampening
                            ServerDamage((short)(relativeSpeed * 0.5f));
                        }
                        else
                        {
                            // Get the damage override
                            IVehicleDamageOverride damageOverride = collision.collider.GetComponentElseParent<IVehicleDamageOverride>();

                            // If there is an override
                            if (damageOverride != null)
                            {
                                // Send the damage with no limit
                                ServerDamage(damageOverride.GetVehicleDamageOverride(), false);
                            }
                            // Otherwise
                            else
                            {
                                // Send the damage with the limit
                                ServerDamage((short)relativeSpeed);
                            }
                        }

                        // Send the crash effect
                        OnCrashEvent(relativeSpeed);
                    }
                }
            }
        }
    }
    #region RPCs

    /// <summary>
    /// Client side:
    /// Resets this vehicle
    /// </summary>
    /// <param name="info">The sender of this rpc. Make sure it's the host</param>
    private void ClientResetVehicle(HawkNetReader reader, HawkRPCInfo info)
    {
        // If the endpoint is not the host
        if (!info.sender.IsHost)
        {
            // Ignore it
            return;
        }

        ResetVehicle();
    }

    /// <summary>
    /// Client side:
    /// Takes in a health from the server and updates our localized health
    /// </summary>
    /// <param name="reader">The stream to read from containing the health</param>
    /// <param name="info">The sender who is expected to be the host of the game</param>
    private void ClientUpdateHealth(HawkNetReader reader, HawkRPCInfo info)
    {
        // If the endpoint is not the host
        if (!info.sender.IsHost)
        {
            // Ignore it
            return;
        }

        // Update my health
        vehicleHealth = reader.ReadInt16();

        // Update locally
        OnHealthUpdated(vehicleHealth);
    }

    #endregion

    /// <summary>
    /// Get a health value of this vehicle
    /// </summary>
    public short GetHealth()
    {
        return vehicleHealth;
    }
}
