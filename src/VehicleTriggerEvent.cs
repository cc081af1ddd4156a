/// <summary>
/// Tracks PlayerVehicles overlapping this trigger and raises first-entered, entered, exited and
/// last-exited callbacks. It counts colliders per vehicle so that each vehicle enters and exits
/// once. Colliders on the Wheel or Tunnel layers are ignored, as is any vehicle this trigger sits
/// under. With bOnlyWithDrivers unset, a vehicle enters as soon as its first collider overlaps;
/// with it set, CheckDrivers admits only overlapping vehicles that have a driver, and removes them
/// again when the driver or the vehicle leaves. Destruction or a change in movement lock also makes
/// a vehicle leave, through callbacks added on entry and removed on exit.
/// </summary>
[UnityEngine.DisallowMultipleComponent]
[UnityEngine.RequireComponent(typeof(UnityEngine.Collider))]
public class VehicleTriggerEvent : UnityEngine.MonoBehaviour
{
    public System.Action<PlayerVehicle> onFirstVehicleEntered;
    public System.Action<PlayerVehicle> onLastVehicleExited;

    public System.Action<PlayerVehicle> onVehicleEntered;
    public System.Action<PlayerVehicle> onVehicleExited;

    [UnityEngine.SerializeField]
    private bool bOnlyWithDrivers;

    /// <summary>
    /// Filled in Awake; the trigger callbacks test collider layers against it.
    /// </summary>
    private UnityEngine.LayerMask avoidMask;

    /// <summary>
    /// Vehicles whose entered event has been raised; GetVehicles returns this live list.
    /// </summary>
    protected System.Collections.Generic.List<PlayerVehicle> enteredVehicles = new System.Collections.Generic.List<PlayerVehicle>();

    /// <summary>
    /// Raw overlap counts per vehicle, kept whether or not a vehicle has a driver.
    /// </summary>
    private System.Collections.Generic.Dictionary<PlayerVehicle, int> vehicles = new System.Collections.Generic.Dictionary<PlayerVehicle, int>();
    /// <summary>
    /// Used only when bOnlyWithDrivers is set: the overlapping vehicles that currently have a
    /// driver.
    /// </summary>
    private System.Collections.Generic.List<PlayerVehicle> vehiclesWithDrivers = new System.Collections.Generic.List<PlayerVehicle>();

    private void Awake()
    {
        avoidMask = UnityEngine.LayerMask.GetMask("Wheel", "Tunnel");
    }

    protected virtual void OnFirstVehicleEntered(PlayerVehicle playerVehicle)
    {
        onFirstVehicleEntered?.Invoke(playerVehicle);
    }

    protected virtual void OnLastVehicleExited(PlayerVehicle playerVehicle)
    {
        onLastVehicleExited?.Invoke(playerVehicle);
    }

    protected virtual void OnVehicleEntered(PlayerVehicle playerVehicle)
    {
        // The list is maintained inside these virtual hooks, so an override that skips the base
        // call leaves GetVehicles out of step.
        enteredVehicles.Add(playerVehicle);
        onVehicleEntered?.Invoke(playerVehicle);
    }

    protected virtual void OnVehicleExited(PlayerVehicle playerVehicle)
    {
        enteredVehicles.Remove(playerVehicle);
        onVehicleExited?.Invoke(playerVehicle);
    }

    private void OnVehicleEnteredTrigger(PlayerVehicle playerVehicle)
    {
        // Each subscription made here is undone in OnVehicleExitedTrigger.
        playerVehicle.onDestroy.AddCallback(OnVehicleDestroyed);

        PlayerVehicleMovement playerVehicleMovement = playerVehicle.GetVehicleMovementBase();
        if (playerVehicleMovement)
        {
            playerVehicleMovement.onMovementLockedChanged += OnMovementLockedChanged;
        }

        if (bOnlyWithDrivers)
        {
            playerVehicle.onPlayerDriverChanged += OnVehicleDriverChanged;

            CheckDrivers();
        }
        else
        {
            // The vehicle is already in the dictionary when this runs, so a count of 1 means it is
            // the only one; first-entered fires before entered.
            if (vehicles.Count == 1)
            {
                OnFirstVehicleEntered(playerVehicle);
            }

            OnVehicleEntered(playerVehicle);
        }
    }

    private void OnVehicleDestroyed(HawkNetworking.HawkNetworkBehaviour networkBehaviour)
    {
        PlayerVehicle playerVehicle = networkBehaviour as PlayerVehicle;
        // Remove returns false if the vehicle was already dropped, which prevents a second exit.
        // Destruction drops a vehicle whatever its collider count.
        if (vehicles.Remove(playerVehicle))
        {
            OnVehicleExitedTrigger(playerVehicle);
        }
    }

    private void OnMovementLockedChanged(PlayerVehicle playerVehicle, bool bMovementLocked)
    {
        // Locking and unlocking both drop the vehicle. Colliders still overlapping are then
        // ignored on exit, and the vehicle is added again only when a collider enters anew.
        if (vehicles.Remove(playerVehicle))
        {
            OnVehicleExitedTrigger(playerVehicle);
        }
    }

    private void OnVehicleExitedTrigger(PlayerVehicle playerVehicle)
    {
        playerVehicle.onDestroy.RemoveCallback(OnVehicleDestroyed);

        PlayerVehicleMovement playerVehicleMovement = playerVehicle.GetVehicleMovementBase();
        if (playerVehicleMovement)
        {
            playerVehicleMovement.onMovementLockedChanged -= OnMovementLockedChanged;
        }

        if (bOnlyWithDrivers)
        {
            playerVehicle.onPlayerDriverChanged -= OnVehicleDriverChanged;

            CheckDrivers();
        }
        else
        {
            // The vehicle has already been removed, so a count of 0 means none remain; last-exited
            // fires before exited.
            if (vehicles.Count == 0)
            {
                OnLastVehicleExited(playerVehicle);
            }

            OnVehicleExited(playerVehicle);
        }
    }

    private void OnVehicleDriverChanged(ActionEnterExitInteract actionInteract, PlayerController previousDriver, PlayerController currentDriver)
    {
        CheckDrivers();
    }

    private void CheckDrivers()
    {
        // Check if any vehicles should be exited
        for (int i = 0; i < vehiclesWithDrivers.Count; i++)
        {
            PlayerVehicle vehicle = vehiclesWithDrivers[i];
            if (vehicle)
            {
                if (!vehicle.GetDriverPlayerController() || !vehicles.ContainsKey(vehicle))
                {
                    vehiclesWithDrivers.Remove(vehicle);
                    if (vehiclesWithDrivers.Count == 0)
                    {
                        OnLastVehicleExited(vehicle);
                    }

                    OnVehicleExited(vehicle);
                }
            }
        }

        // Check if any vehicles have entered
        foreach (System.Collections.Generic.KeyValuePair<PlayerVehicle, int> keyValuePair in vehicles)
        {
            PlayerVehicle vehicle = keyValuePair.Key;
            if (vehicle && vehicle.GetDriverPlayerController() && !vehiclesWithDrivers.Contains(vehicle))
            {
                vehiclesWithDrivers.Add(vehicle);

                if (vehiclesWithDrivers.Count == 1)
                {
                    OnFirstVehicleEntered(vehicle);
                }

                OnVehicleEntered(vehicle);
            }
        }
    }

    private void OnTriggerEnter(UnityEngine.Collider other)
    {
        // Layer bit test: a collider on layer 8 gives 1 << 8 = 256, and a nonzero result against
        // the mask means Wheel or Tunnel.
        if (((1 << other.gameObject.layer) & avoidMask) != 0)
        {
            return;
        }

        PlayerVehicle playerVehicle = other.GetComponentElseParent<PlayerVehicle>();
        if (playerVehicle)
        {
            // IsChildOf is also true for the vehicle's own transform, so a trigger mounted on a
            // vehicle never reports that vehicle.
            if (transform.IsChildOf(playerVehicle.transform))
            {
                return;
            }

            if (!vehicles.ContainsKey(playerVehicle))
            {
                // Starts the count at 1 before OnVehicleEnteredTrigger runs, which relies on the
                // entry already being present.
                vehicles.Add(playerVehicle, 1);
                OnVehicleEnteredTrigger(playerVehicle);
            }
            else
            {
                vehicles[playerVehicle]++;
            }
        }
    }

    private void OnTriggerExit(UnityEngine.Collider other)
    {
        if (((1 << other.gameObject.layer) & avoidMask) != 0)
        {
            return;
        }

        PlayerVehicle playerVehicle = other.GetComponentElseParent<PlayerVehicle>();
        if (playerVehicle)
        {
            if (transform.IsChildOf(playerVehicle.transform))
            {
                return;
            }

            if (vehicles.ContainsKey(playerVehicle))
            {
                // Exit handling runs only once the vehicle's last overlapping collider has left.
                if (--vehicles[playerVehicle] <= 0)
                {
                    vehicles.Remove(playerVehicle);
                    OnVehicleExitedTrigger(playerVehicle);
                }
            }
        }
    }

    public System.Collections.Generic.List<PlayerVehicle> GetVehicles()
    {
        return enteredVehicles;
    }
}
